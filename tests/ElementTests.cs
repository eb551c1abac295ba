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

    [Theory]
    [InlineData("[RuleA]\nX=1\nX=2\n", "RuleNewType", "キー X は既に使用されています。")]
    [InlineData("[RuleB]\nX=1\n[RuleB]\nX=2\n", "RuleNewType2", "タグ RuleB は既に使用されています。")]
    [InlineData("[RuleBase]\nY=2\n", "RuleBaseType", "キー Y は存在しません。")]
    [InlineData("[RuleOther]\nX=2\n", "RuleBaseType", "タグ RuleOther は存在しません。")]
    [InlineData("[RuleC]\nX=12Q\n", "RuleNewType3", "値 12Q を解析できませんでした。")]
    [InlineData("[RuleD]\nnot a key line\n", "RuleNewType4", "設定ファイルに不正な行があります。")]
    public void ElementFileRulesAreEnforced(string text, string typeName, string message)
    {
        if (Element.GetElement("RuleBase") == null)
            Element.Load(new StringReader("[RuleBase]\nX=1\n"), "RuleBaseType", typeof(UserElement));
        var ex = Assert.Throws<Exception>(() => Element.Load(new StringReader(text), typeName, typeof(UserElement)));
        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public void ReloadingATypeUpdatesItsElementsAndKeepsCommentsOut()
    {
        Element first = Element.Load(new StringReader("[Reload]\n; X=5\nX=1\nText=\"a=b\"\n"), "ReloadType", typeof(UserElement))[0];
        Element second = Element.Load(new StringReader("[Reload]\nX=2\n"), "ReloadType", typeof(UserElement))[0];
        Assert.Same(first, second);
        Assert.Equal(2, first.GetData("X").Instance);
        Assert.Equal("a=b", first.GetData("Text").Instance);
    }
}
