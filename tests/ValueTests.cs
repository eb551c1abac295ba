/*
 * Checks that a ScriptValue holding null equals the default value, hashes like it and prints as an
 * empty string, that wrapped values compare equal only to other ScriptValues, and that the
 * TryParse helpers return what the Parse helpers do.
 */
using Xunit;

/// <summary>Script values and number parsing in the script core.</summary>
public class ValueTests
{
    [Fact]
    public void ValuesHoldingNothingCompareHashAndPrint()
    {
        ScriptValue nothing = new ScriptValue(null);
        Assert.False(new ScriptValue(1).Equals(null));
        Assert.False(new ScriptValue(1).Equals("1"));
        Assert.False(nothing.Equals(new ScriptValue(1)));
        Assert.True(nothing.Equals(default(ScriptValue)));
        Assert.True(new ScriptValue("a").Equals((object)new ScriptValue("a")));
        Assert.Equal(string.Empty, nothing.ToString());
        Assert.Equal(default(ScriptValue).GetHashCode(), nothing.GetHashCode());
    }

    [Fact]
    public void TryParseAcceptsWhatParseAccepts()
    {
        int i;
        double d;
        Assert.True(Util.TryParseInt32("-12", out i));
        Assert.Equal(Util.ParseInt32("-12"), i);
        Assert.True(Util.TryParseDouble("-1.5e2", out d));
        Assert.Equal(Util.ParseDouble("-1.5e2"), d);
    }
}
