/*
 * Checks the spatial rules areas depend on: half-open intersection and containment for Vector and
 * Cuboid, then an Area whose two blocks get geometry from text and from raw 32-bit integers before
 * Area.AreaBlock.Combine merges them for lookup.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Xunit;

/// <summary>The rules the area engine rests on: vectors and cuboids, block loading and combining.</summary>
public class AreaRulesTests
{
    static Stream Text(string text)
    {
        return new MemoryStream(Encoding.ASCII.GetBytes(text));
    }

    [Fact]
    public void VectorsAndCuboidsIntersectAndContainAsHalfOpenRanges()
    {
        var span = new Vector(0, 2);
        Assert.True(span.IntersectsWith(new Vector(1, 5)));
        Assert.True(new Vector(-3, 4).IntersectsWith(span));
        // The second argument acts as a length: Vector(2, 1) starts on the excluded end 2, and
        // below, Vector(1, 2) runs from 1 to 3, past that end, so neither fits.
        Assert.False(span.IntersectsWith(new Vector(2, 1)));
        Assert.True(span.Contains(new Vector(0, 2)));
        Assert.False(span.Contains(new Vector(1, 2)));
        Assert.Equal(2, span.Target);

        var zone = new Cuboid(new Vector(1, 2), new Vector(1, 2), new Vector(0, 5));
        Assert.True(zone.IntersectsWith(new Cuboid(2, 2, 4)));
        // The zone's z range stops before 5, so a cell at z 5 misses it.
        Assert.False(zone.IntersectsWith(new Cuboid(2, 2, 5)));
        Assert.False(zone.IntersectsWith(new Cuboid(3, 1, 0)));
        Assert.True(zone.Contains(new Cuboid(1, 1, 0)));
        Assert.True(new Cuboid(1, 1, 0).Contains(zone));
        Assert.False(zone.Contains(new Cuboid(3, 1, 0)));

        var cell = new Cuboid(1, 1, 0);
        cell.Offset(2, 0, 5);
        Assert.Equal(new Cuboid(3, 1, 5), cell);
        Assert.NotEqual(new Cuboid(3, 1, 5).GetHashCode(), new Cuboid(1, 3, 5).GetHashCode());
    }

    [Fact]
    public void BlocksLoadTextAndBinaryGeometryAndCombineAcrossBlocks()
    {
        var area = new Area("RulesArea");
        area.LoadMaterial(Text("1,0,0,0,1,7\n2,0,0,0,1,1\n2,0,0,5,2,3\n"));
        area.LoadBlocks(Text("0,0,1,1,a\n2,0,3,1,b\n"));
        var blocks = area.GetBlocks();
        Assert.Equal(new[] { "a", "b" }, blocks.Select(b => b.Name));
        // Block corners are inclusive: "2,0,3,1" becomes a rectangle at (2, 0) two cells wide and
        // two high.
        Assert.Equal(new Rectangle(2, 0, 2, 2), blocks[1].GeometryBounds);

        blocks[0].LoadGeometry(Text("0,0,0,1\n1,1,0,2\n0,1,0,0\n"));
        var binary = new MemoryStream();
        // BitConverter writes each value as four bytes, so the eight values form two records of
        // four fields, like the text lines.
        foreach (int value in new[] { 3, 1, 0, 1, 2, 0, 0, 2 })
            binary.Write(BitConverter.GetBytes(value), 0, 4);
        blocks[1].LoadGeometry(new MemoryStream(binary.ToArray()));

        var combined = Area.AreaBlock.Combine(blocks.ToArray());
        Assert.Same(area, combined.Area);
        Assert.Equal(new Rectangle(0, 0, 4, 2), combined.GeometryBounds);
        Assert.Equal(7, combined.GetThere(0, 0, 0).Tex);
        Assert.Equal(1, combined.GetThere(1, 1, 0).Tex);
        Assert.Equal(2, combined.GetThere(1, 1, 5).C);
        Assert.Null(combined.GetThere(0, 1, 0));
        Assert.Equal(7, combined.GetThere(3, 1, 0).Tex);
        Assert.Equal(3, combined.GetThere(2, 0, 5).Tex);
        // A cell inside the combined bounds may give null or a value with C -1, while x 4 is past
        // the right edge at 0 + 4 and gives null.
        Assert.Equal(-1, combined.GetThere(3, 0, 0).C);
        Assert.Null(combined.GetThere(4, 0, 0));
        Assert.Null(combined.GetThere(0, 0, 5));

        blocks[0].Unload();
        Assert.False(blocks[0].IsLoaded);
        Assert.Null(blocks[0].GetThere(0, 0, 0));
    }
}
