#define TRACE
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Diagnostics;

/// <summary>
/// Provides a set of static helper methods.
/// </summary>
public static class Util
{
    /// <summary>
    /// Combines zero or more strings into a path.
    /// </summary>
    /// <param name="path">An array of strings.</param>
    /// <returns>
    /// If <paramref name="path"/>.Length is zero, this function returns String.Empty.
    /// Otherwise every string <paramref name="path"/>[x] is appended to the StringBuilder,
    /// with System.IO.Path.DirectorySeparatorChar as a separator.
    /// </returns>
    public static string CombinePath(params string[] path)
    {
        // Unlike Path.Combine, a separator is always inserted and a rooted later part does not
        // discard earlier ones; ("a", "b") gives a\b on Windows.
        if (path.Length > 0)
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append(path[0]);
            for (int i = 1; i < path.Length; i++)
            {
                sb.Append(Path.DirectorySeparatorChar);
                sb.Append(path[i]);
            }
            return sb.ToString();
        }
        else
        {
            return String.Empty;
        }
    }
    /// <summary>
    /// Checks whether two strings are equal, ignoring case.
    /// </summary>
    /// <param name="s1">The first string.</param>
    /// <param name="s2">The second string.</param>
    /// <returns>True if String.Compare(<paramref name="s1"/>, <paramref name="s2"/>, 
    /// true, CultureInfo.InvariantCulture) == 0. Otherwise false.</returns>
    public static bool CaseInsensitiveEquals(string s1, string s2)
    {
        // Two nulls compare equal; null against any string is false.
        return StringComparer.InvariantCultureIgnoreCase.Equals(s1, s2);
    }
    public static T Swap<T>(ref T var, T val)
    {
        // With x = 1, Swap(ref x, 2) sets x to 2 and returns 1.
        T val2 = var;
        var = val;
        return val2;
    }
    #region ToString / parsing
    public static int ParseInt32Dec(string s)
    {
        return Int32.Parse(s, NumberStyles.Integer, NumberFormatInfo.InvariantInfo);
    }
    public static int ParseInt32Hex(string s)
    {
        // Hex parsing fills all 32 bits, so "FFFFFFFF" yields -1.
        return Int32.Parse(s, NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo);
    }
    public static int ParseInt32(string s)
    {
        // Only a lowercase 0x prefix selects hex; "0X1F" and "-0x10" go to decimal parsing and
        // throw. A null string throws here.
        if (s.StartsWith("0x"))
            return ParseInt32Hex(s.Substring(2));
        else
            return ParseInt32Dec(s);
    }
    public static double ParseDouble(string s)
    {
        return Double.Parse(s, NumberStyles.Float, NumberFormatInfo.InvariantInfo);
    }
    public static bool ParseBoolean(string s)
    {
        return Boolean.Parse(s);
    }
    public static bool TryParseInt32Dec(string s, out int result)
    {
        // Unlike ParseInt32Dec, a trailing sign is accepted: "5-" gives -5.
        return Int32.TryParse(s, NumberStyles.Integer | NumberStyles.AllowTrailingSign, NumberFormatInfo.InvariantInfo, out result);
    }
    public static bool TryParseInt32Hex(string s, out int result)
    {
        // Unlike ParseInt32Hex, surrounding whitespace makes this fail.
        return Int32.TryParse(s, NumberStyles.AllowHexSpecifier, NumberFormatInfo.InvariantInfo, out result);
    }
    public static bool TryParseInt32(string s, out int result)
    {
        if (s.StartsWith("0x"))
            return TryParseInt32Hex(s.Substring(2), out result);
        else
            return TryParseInt32Dec(s, out result);
    }
    public static bool TryParseDouble(string s, out double result)
    {
        return Double.TryParse(s, 
            NumberStyles.Float | NumberStyles.AllowTrailingSign,
            NumberFormatInfo.InvariantInfo, out result);
    }
    public static bool TryParseBoolean(string s, out bool result)
    {
        return Boolean.TryParse(s, out result);
    }
    #endregion
    public static void AppendToLog(params string[] text)
    {
        // This file defines TRACE, so these calls stay compiled in every build; flushing each line
        // keeps entries if the process stops abruptly.
        Trace.WriteLine(String.Concat(text));
        Trace.Flush();
    }
    public static void WriteValueToLog<T>(string name, T value)
    {
        // Writes name=value; a null reference value throws.
        AppendToLog(name, "=", value.ToString());
    }
}
