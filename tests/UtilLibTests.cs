/*
 * Runs the StdUtilLib StringUtil and MathUtil commands inside RVII and checks each traced result,
 * covering 1-based string positions, surrogate pairs, regex groups, bit numbering, number types
 * and rounding.
 */
using Xunit;

/// <summary>Jobs 11 and 12: the StdUtilLib plug-in's StringUtil and MathUtil commands.</summary>
public class UtilLibTests
{
    [Fact]
    public void StringUtilCommands()
    {
        // Positions and counts start at 1, and 0 means not found: IndexOf("banana", "a", 3) finds
        // 4, LastIndexOf("banana", "a", 1, 3) finds 2 inside "ban", and Substring("abcdef", 2, 3)
        // is "bcd".
        string boot = @"
Procedure Main()
    Trace(StringUtil.Len(""héllo""), "" "", StringUtil.Asc(""A""), "" "", StringUtil.Chr(66))
    Trace(StringUtil.Compare(""a"", ""B""), "" "", StringUtil.Compare(""a"", ""A"", True), "" "", StringUtil.Compare(""xabc"", 2, ""yabd"", 2, 2))
    Trace(StringUtil.StartWith(""Hello"", ""h""), "" "", StringUtil.StartWith(""Hello"", ""h"", True), "" "", StringUtil.EndWith(""Hello"", ""O""), "" "", StringUtil.EndWith("""", """"))
    Trace(StringUtil.IndexOf(""banana"", ""a""), "" "", StringUtil.IndexOf(""banana"", ""a"", 3), "" "", StringUtil.IndexOf(""banana"", ""z""), "" "", StringUtil.LastIndexOf(""banana"", ""a""), "" "", StringUtil.LastIndexOf(""banana"", ""a"", 1, 3))
    Trace(StringUtil.Substring(""abcdef"", 3), "" "", StringUtil.Substring(""abcdef"", 2, 3))
    Trace(StringUtil.IndexOf(""😀ab"", ""b""), "" "", StringUtil.IndexOf(""😀ab"", ""a"", 2), "" "", StringUtil.LastIndexOf(""😀a😀a"", ""a""), "" "", StringUtil.Compare(""x😀"", 2, ""x😀"", 2, 2), "" "", StringUtil.Compare(""😀a"", 1, ""😀b"", 1, 2))
    Trace(StringUtil.Concat({1, ""b"", 3}), "" "", StringUtil.Concat({1, 2, 3}, ""-""), "" "", StringUtil.Duplicate(""ab"", 3))
    Trace(StringUtil.ToUpper(""aBc""), "" "", StringUtil.ToLower(""aBc""))
    Dim m = StringUtil.Match(""key=42"", ""(\w+)=(\d+)"")
    Trace(m.Count, "" "", m[1], "" "", m[2], "" "", StringUtil.Match(""KEY"", ""key"") = Nothing, "" "", StringUtil.Match(""KEY"", ""(key)"", True)[1])
End Procedure
";
        // An emoji counts as one character, so "b" in "😀ab" is at 3 and the last "a" of "😀a😀a" at
        // 4. Compare with True ignores case; Match returns its groups from index 1, gives Nothing
        // when nothing matches, and ignores case when given True.
        Assert.Equal(new[] { "5 65 B", "-1 0 0", "False True False True", "2 4 0 6 2", "cdef bcd", "3 2 4 0 -1", "1b3 1-2-3 ababab", "ABC abc", "2 key 42 True KEY" },
            RVIIRunner.Run(boot));
    }

    [Fact]
    public void MathUtilCommands()
    {
        // Bits count from 1: 6 has bits 2 and 3 set, so TestBit(6, 2) is True and TestBit(6L, 1)
        // False, SetBit(4, 1) gives 5, and ResetBit(7S, 2S) clears the value 2 to give 5.
        // GetRandom(3, 4) can only give 3, since the upper end is excluded.
        string boot = @"
Procedure Main()
    MathUtil.ResetRandom(7)
    Dim first = MathUtil.GetRandom(1, 100)
    MathUtil.ResetRandom(7)
    Dim r = MathUtil.GetRandom()
    MathUtil.ResetRandom()
    Trace(first >= 1 AndAlso first < 100, "" "", r >= 0 AndAlso r < 1, "" "", MathUtil.GetRandom(3, 4))
    Trace(MathUtil.TestBit(6, 2), "" "", MathUtil.TestBit(6L, 1), "" "", MathUtil.SetBit(4, 1), "" "", MathUtil.ResetBit(7S, 2S), "" "", GetType(MathUtil.SetBit(4L, 1)))
    Trace(MathUtil.IsNaN(0.0 / 0.0), "" "", MathUtil.IsPositiveInfinity(1.0 / 0.0), "" "", MathUtil.IsNegativeInfinity(-1.0 / 0.0), "" "", MathUtil.IsNaN(1))
    Trace(MathUtil.E(), "" "", MathUtil.PI())
    Trace(MathUtil.Abs(-3), "" "", MathUtil.Abs(-2.5), "" "", GetType(MathUtil.Abs(-2L)), "" "", MathUtil.Acos(1), "" "", MathUtil.Asin(0), "" "", MathUtil.Atan(0), "" "", MathUtil.Atan2(0, 1))
    Trace(MathUtil.BigMul(100000, 100000), "" "", MathUtil.Ceiling(1.2), "" "", MathUtil.Cos(0), "" "", MathUtil.Cosh(0), "" "", MathUtil.Exp(0), "" "", MathUtil.Floor(-1.5), "" "", MathUtil.IEEERemainder(10, 3))
    Dim remainder = 0
    Dim quotient = MathUtil.DivRem(17, 5, remainder)
    Dim remainder2 = 0
    Dim quotient2 = MathUtil.DivRem(17L, 5, remainder2)
    Trace(quotient, "" "", remainder, "" "", quotient2, "" "", remainder2, "" "", GetType(remainder2))
    Trace(MathUtil.Log(1), "" "", MathUtil.Log(8, 2), "" "", MathUtil.Log10(1000), "" "", MathUtil.Max(3, 4.5), "" "", MathUtil.Min(3, 4L), "" "", GetType(MathUtil.Min(3, 4L)), "" "", MathUtil.Pow(2, 10))
    Trace(MathUtil.Round(2.5), "" "", MathUtil.Round(2.5, 0, True), "" "", MathUtil.Round(1.234, 2), "" "", MathUtil.Sign(-4), "" "", MathUtil.Sin(0), "" "", MathUtil.Sinh(0), "" "", MathUtil.Sqrt(16), "" "", MathUtil.Tan(0), "" "", MathUtil.Tanh(0), "" "", MathUtil.Truncate(-2.7), "" "", MathUtil.Floor(2.5D))
End Procedure
";
        // Long arguments keep Int64 through Abs, SetBit, DivRem's remainder and Min(3, 4L); BigMul
        // gives 10000000000, past Int32; DivRem(17, 5) returns 3 and writes 2 into its third
        // argument; Round(2.5) rounds to even, giving 2, while Round(2.5, 0, True) gives 3.
        Assert.Equal(new[] { "True True 3", "True False 5 5 System.Int64", "True True True False", "2.71828182845905 3.14159265358979",
            "3 2.5 System.Int64 0 0 0 0", "10000000000 2 1 1 1 -2 1", "3 2 3 2 System.Int64", "0 3 3 4.5 3 System.Int64 1024",
            "2 3 1.23 -1 0 0 4 0 0 -2 2" },
            RVIIRunner.Run(boot));
    }
}
