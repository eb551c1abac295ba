using System;
using System.Collections;
using System.IO;
using Xunit;

public class ElementTests
{
    [Fact]
    public void EveryKindOfValueComesBackThroughSaveAndLoad()
    {
        Element.Load(new StringReader("[RoundTripOther]\nName=\"other\"\n"), "RoundTripOtherType", typeof(UserElement));
        Element loaded = Element.Load(new StringReader(
            "; a comment\n[RoundTrip]\nInt=123\nDouble=1.5\nWhole=2.0\nLong=7L\nShort=2S\nByte=1B\nSingle=1.5F\nDecimal=2D\n" +
            "Flag=True\nText=\"say \"\"hi\"\"\"\nNone=Nothing\nList={1, \"a\", {2}}\nMap=<\"k\":1, 2:{3}>\nOther=[RoundTripOther]\n"),
            "RoundTripType", typeof(UserElement))[0];

        var saved = new StringWriter();
        Element.Save(saved, "RoundTripType");
        Element.Load(new StringReader(saved.ToString()), "RoundTripType", typeof(UserElement));

        Assert.Same(loaded, Element.GetElement("RoundTrip"));
        Assert.Equal(123, loaded.GetData("Int").Instance);
        Assert.Equal(1.5, loaded.GetData("Double").Instance);
        Assert.Equal(2.0, loaded.GetData("Whole").Instance);
        Assert.Equal(7L, loaded.GetData("Long").Instance);
        Assert.Equal((short)2, loaded.GetData("Short").Instance);
        Assert.Equal((byte)1, loaded.GetData("Byte").Instance);
        Assert.Equal(1.5f, loaded.GetData("Single").Instance);
        Assert.Equal(2m, loaded.GetData("Decimal").Instance);
        Assert.Equal(true, loaded.GetData("Flag").Instance);
        Assert.Equal("say \"hi\"", loaded.GetData("Text").Instance);
        Assert.Null(loaded.GetData("None").Instance);
        var list = (IList)loaded.GetData("List").Instance;
        Assert.Equal(new object[] { 1, "a" }, new[] { list[0], list[1] });
        Assert.Equal(2, ((IList)list[2])[0]);
        var map = (IDictionary)loaded.GetData("Map").Instance;
        Assert.Equal(1, map["k"]);
        Assert.Equal(3, ((IList)map[2])[0]);
        Assert.Same(Element.GetElement("RoundTripOther"), loaded.GetData("Other").Instance);
    }

    [Fact]
    public void AnUndefinedTagFails()
    {
        var ex = Assert.Throws<Exception>(() =>
            Element.Load(new StringReader("[Referring]\nOther=[NoSuchTag]\n"), "ReferringType", typeof(UserElement)));
        Assert.Contains("NoSuchTag", ex.Message);
    }
}
