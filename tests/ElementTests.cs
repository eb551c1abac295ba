/*
 * Checks Element.Load on tagged key files: a reference to an undefined tag fails, each broken rule
 * throws an Exception with a fixed message, and reloading a type updates its existing Element
 * objects.
 */
using System;
using System.IO;
using Xunit;

public class ElementTests
{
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
        // Loaded elements stay between cases, so the base type loads only once; the two
        // RuleBaseType cases show that a reload of a known type may not bring a new key or tag.
        if (Element.GetElement("RuleBase") == null)
            Element.Load(new StringReader("[RuleBase]\nX=1\n"), "RuleBaseType", typeof(UserElement));
        var ex = Assert.Throws<Exception>(() => Element.Load(new StringReader(text), typeName, typeof(UserElement)));
        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public void ReloadingATypeUpdatesItsElementsAndKeepsCommentsOut()
    {
        // The semicolon line is ignored, a quoted value keeps its inner '=', and spaces around '='
        // are dropped.
        Element first = Element.Load(new StringReader("[Reload]\n; X=5\nX=1\nText=\"a=b\"\nSpaced = 3\n"), "ReloadType", typeof(UserElement))[0];
        Element second = Element.Load(new StringReader("[Reload]\nX=2\n"), "ReloadType", typeof(UserElement))[0];
        Assert.Same(first, second);
        Assert.Equal(2, first.GetData("X").Instance);
        Assert.Equal("a=b", first.GetData("Text").Instance);
        Assert.Equal(3, first.GetData("Spaced").Instance);
    }
}
