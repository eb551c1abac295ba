/*
 * Each test runs a script that builds panels, labels, images and fills through the Window object,
 * traces their properties, sleeps 50 and then traces SpriteBatch.LastFrame. The assertion compares
 * every traced line in order, so each draw call must match its listed rectangle, source and colour
 * exactly.
 */
using Xunit;

/// <summary>Job 13: the StdWindow plug-in's panels, fills, labels and images, drawn through Visual.</summary>
public class WindowTests
{
    [Fact]
    public void LabelsAndImagesInEveryFormAreDrawnInsideTheirPanel()
    {
        // Trace puts nothing between its arguments unless a "" "" string is passed. The image
        // trace therefore packs its numbers: "323" is i3 with width 3, height 2 and source width
        // 3, and "61021" is i9 with width 6, source X 1, source Y 0, source width 2 and source
        // height 1.
        string boot = @"
Import
    Microsoft.Xna.Framework.Graphics
End Import

Procedure Main()
    LoadData(1, ""Texture"", ""Texture.ini"")
    LoadTexture([T_PIC])
    Dim panel = Window.CreatePanel(100, 50, 200, 120)
    Trace(panel.X, "" "", panel.Y, "" "", panel.Width, "" "", panel.Height, "" "", panel.ClientWidth, "" "", panel.ClientHeight, "" "", panel.Visible, "" "", panel.Parent = Nothing)
    Dim label = Window.CreateLabel(0, 0, 100, 40, 1, 2, [F_MAIN], -256, ""Hello"")
    Trace(label.LineAlignment, "" "", label.Alignment, "" "", label.Text, "" "", label.Font.Tag, "" "", label.Color)
    label.LineAlignment = 2
    label.Alignment = 0
    label.Text = ""Bye""
    label.Color = -1
    label.X = 4
    label.Width = 90
    panel.Add(label)
    Trace(label.Parent = panel, "" "", panel.Children.Count)
    Dim i3 = Window.CreateImage([T_PIC], 1, 2)
    Dim i5 = Window.CreateImage([T_PIC], 1, 2, 6, 8)
    Dim i7 = Window.CreateImage([T_PIC], 1, 2, 1, 0, 2, 1)
    Dim i9 = Window.CreateImage([T_PIC], 1, 2, 6, 8, 1, 0, 2, 1)
    Trace(i3.Width, i3.Height, i3.SrcWidth, "" "", i5.Width, i5.Height, i5.SrcWidth, "" "", i7.Width, i7.Height, i7.SrcX, i7.SrcWidth, "" "", i9.Width, i9.SrcX, i9.SrcY, i9.SrcWidth, i9.SrcHeight)
    i9.SrcX = 0
    i9.SrcHeight = 2
    panel.Add(i9)
    panel.SetClientBounds(10, 10, 180, 100)
    Trace(panel.ClientWidth, "" "", panel.ClientHeight)
    Sleep(50)
    Trace(SpriteBatch.LastFrame)
End Procedure
";
        // The ini file maps [T_PIC] to the bitmap written on the next line, which the script loads
        // with LoadData and LoadTexture.
        string game = RVIIRunner.MakeGame(boot, "Data/Slot01/Texture.ini", "[T_PIC]\nPath=\"Content/Pic.bmp\"\n");
        // The bitmap's size shows up as i3's traced width 3 and height 2. i9's drawn source
        // 0,0,2,2 follows from setting SrcX to 0 and SrcHeight to 2 on its 1,0,2,1 source.
        RVIIRunner.WriteImage(game, "Content/Pic.bmp", 3, 2);
        // After SetClientBounds(10, 10, 180, 100), the panel draws as a RenderTarget at 110,60:
        // its own 100,50 plus the 10,10 client offset, at the 180 by 100 client size.
        Assert.Equal(new[] { "100 50 200 120 200 120 True True", "1 2 Hello F_MAIN -256", "True 1", "323 683 2112 61021", "180 100",
            "Texture64x16 4,26,64,16 from 0,0,64,16 color 255,255,255,255",
            "Pic 1,2,6,8 from 0,0,2,2 color 255,255,255,255",
            "RenderTarget 110,60,180,100 from 0,0,180,100 color 255,255,255,255",
            "RenderTarget 0,0,640,480 from 0,0,640,480 color 255,255,255,255" },
            RVIIRunner.RunIn(game));
    }

    [Fact]
    public void FillsAndPanelColoursPaintTheirBoundsAndHiddenOrDisposedObjectsDrawNothing()
    {
        // CreatePanel() with no arguments is traced at the 640 by 480 screen size. Wrapping a fill
        // in CreatePanel moves the fill's 7,8 onto the panel and sets the child's X to 0, which
        // gives "7 8 0 9".
        string boot = @"
Import
    Microsoft.Xna.Framework.Graphics
End Import

Procedure Main()
    Dim screen = Window.CreatePanel()
    Trace(screen.Width, ""x"", screen.Height)
    screen.Dispose()
    Dim panel = Window.CreatePanel(100, 50, 200, 120)
    panel.AddBackColor(0, 0, 200, 120, -16776961)
    panel.AddForeColor(10, 10, 20, 20, 2147483647)
    panel.Color = -2130706433
    Dim fill = Window.CreateFill(10, 20, 30, 40, -16711936)
    Dim hidden = Window.CreateFill(1, 1, 5, 5, -1)
    hidden.Visible = False
    Dim gone = Window.CreateLabel(3, 4, [F_MAIN], -1, ""Gone"")
    panel.Add(fill)
    panel.Add(hidden)
    panel.Add(gone)
    panel.Remove(gone)
    Trace(panel.Children.Count, "" "", gone.Parent = Nothing, "" "", hidden.Visible)
    Dim wrapped = Window.CreatePanel(Window.CreateFill(7, 8, 9, 10, -1))
    Trace(wrapped.X, "" "", wrapped.Y, "" "", wrapped.Children[1].X, "" "", wrapped.Children[1].Width)
    Sleep(50)
    Trace(SpriteBatch.LastFrame)
    wrapped.Visible = False
    panel.Dispose()
    Sleep(50)
    Trace(""after: "", SpriteBatch.LastFrame)
End Procedure
";
        // The fore colour at 10,10 is drawn at 110,60, offset by the panel's 100,50, after the
        // panel's render target. The hidden fill and the removed label never appear. After wrapped
        // is hidden and panel is disposed, only the screen target is left.
        Assert.Equal(new[] { "640x480", "2 True False", "7 8 0 9",
            "PLANE 100,50,200,120 from 0,0,1,1 color 128,0,0,255",
            "PLANE 10,20,30,40 from 0,0,1,1 color 255,0,255,0",
            "RenderTarget 100,50,200,120 from 0,0,200,120 color 128,255,255,255",
            "PLANE 110,60,20,20 from 0,0,1,1 color 63,255,255,255",
            "PLANE 0,0,9,10 from 0,0,1,1 color 255,255,255,255",
            "RenderTarget 7,8,9,10 from 0,0,9,10 color 255,255,255,255",
            "RenderTarget 0,0,640,480 from 0,0,640,480 color 255,255,255,255",
            "after: RenderTarget 0,0,640,480 from 0,0,640,480 color 255,255,255,255" },
            RVIIRunner.Run(boot));
    }
}
