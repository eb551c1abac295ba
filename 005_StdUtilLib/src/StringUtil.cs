/*
 * Provides string commands to scripts as static handlers, registered by name in GetCommandMap,
 * each reading its arguments from the ScriptValue array. Lengths, positions and searches count
 * text elements through System.Globalization.StringInfo, so a surrogate pair, or a base letter
 * with combining marks, counts as one character. Positions passed to or returned from scripts
 * start at 1. Asc and Chr instead work on single UTF-16 code units. SetTarget does nothing, and no
 * state is kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class StringUtil : IHasCommand
{
	public void SetTarget(ScriptEngine obj)
	{
	}

	/// <summary>
	/// Counts text elements, so a single emoji stored as a surrogate pair has length 1 while its
	/// .Length is 2.
	/// </summary>
	private static ScriptValue cmdLen(ScriptValue[] @params)
	{
		return new System.Globalization.StringInfo(@params[0].AsString()).LengthInTextElements;
	}

	/// <summary>
	/// Returns the UTF-16 code of the first char, not of the first text element; an empty string
	/// throws IndexOutOfRangeException.
	/// </summary>
	public static ScriptValue cmdAsc(ScriptValue[] @params)
	{
		return (int)@params[0].AsString()[0];
	}

	/// <summary>
	/// The int is cast to char, which keeps only its low 16 bits.
	/// </summary>
	public static ScriptValue cmdChr(ScriptValue[] @params)
	{
		return ((char)@params[0].AsInt32()).ToString();
	}

	/// <summary>
	/// Two arguments compare whole strings case-sensitively with invariant culture, and a third
	/// argument gives ignore-case. Five or six arguments compare parts: string, 1-based start,
	/// second string, 1-based start, length, and an optional ignore-case flag. Each part is cut to
	/// length only when it is at least that long, so a shorter tail is compared whole. For
	/// ("abcdef", 2, "xbcd", 2, 3) both parts are "bcd" and the result is 0.
	/// </summary>
	public static ScriptValue cmdCompare(ScriptValue[] @params)
	{
		if (@params.Length == 2)
		{
			return string.Compare(@params[0].AsString(), @params[1].AsString(), false, System.Globalization.CultureInfo.InvariantCulture);
		}
		else if (@params.Length == 3)
		{
			return string.Compare(@params[0].AsString(), @params[1].AsString(), @params[2].AsBoolean(),
				System.Globalization.CultureInfo.InvariantCulture);
		}
		var src = new System.Globalization.StringInfo(@params[0].AsString()).SubstringByTextElements(
			@params[1].AsInt32() - 1);
		var dest = new System.Globalization.StringInfo(@params[2].AsString()).SubstringByTextElements(@params[3].AsInt32() - 1);
		var len = @params[4].AsInt32();
		if (new System.Globalization.StringInfo(src).LengthInTextElements >= len)
		{
			src = new System.Globalization.StringInfo(src).SubstringByTextElements(0, len);
		}
		if (new System.Globalization.StringInfo(dest).LengthInTextElements >= len)
		{
			dest = new System.Globalization.StringInfo(dest).SubstringByTextElements(0, len);
		}
		if (@params.Length == 5)
		{
			return string.Compare(src, dest, false, System.Globalization.CultureInfo.InvariantCulture);
		}
		else
		{
			return string.Compare(src, dest, @params[5].AsBoolean(),
				System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Compares only the first text element with the second argument, so StartWith("abc", "a") is
	/// true but StartWith("abc", "ab") is false. An empty source matches only an empty argument,
	/// and a true third argument ignores case.
	/// </summary>
	public static ScriptValue cmdStartWith(ScriptValue[] @params)
	{
		var info = new System.Globalization.StringInfo(@params[0].AsString());
		if (info.LengthInTextElements > 0)
		{
			var src = info.SubstringByTextElements(0, 1);
			if (@params.Length == 3 && @params[2].AsBoolean())
			{
				return src.Equals(@params[1].AsString(), StringComparison.InvariantCultureIgnoreCase);
			}
			else
			{
				return src.Equals(@params[1].AsString(), StringComparison.InvariantCulture);
			}
		}
		else
		{
			return @params[1].AsString().Length == 0;
		}
	}

	/// <summary>
	/// Mirror of cmdStartWith, using the last text element.
	/// </summary>
	public static ScriptValue cmdEndWith(ScriptValue[] @params)
	{
		var info = new System.Globalization.StringInfo(@params[0].AsString());
		if (info.LengthInTextElements > 0)
		{
			var src = info.SubstringByTextElements(info.LengthInTextElements - 1, 1);
			if (@params.Length == 3 && @params[2].AsBoolean())
			{
				return src.Equals(@params[1].AsString(), StringComparison.InvariantCultureIgnoreCase);
			}
			else
			{
				return src.Equals(@params[1].AsString(), StringComparison.InvariantCulture);
			}
		}
		else
		{
			return @params[1].AsString().Length == 0;
		}
	}

	/// <summary>
	/// Walks text elements from the 1-based start (third argument, default 1) and checks at most
	/// count of them (fourth argument, default the whole length); a true fifth argument ignores
	/// case. Returns the 1-based position of the first element equal to the second argument, or 0
	/// if there is none. For ("banana", "a", 3) the scan starts at "n" and returns 4. A count of
	/// zero or less returns 0 without scanning.
	/// </summary>
	public static ScriptValue cmdIndexOf(ScriptValue[] @params)
	{
		var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(@params[0].AsString());
		var dest = @params[1].AsString();
		var top = (@params.Length >= 3 ? @params[2].AsInt32() - 1 : 0);
		var count = (@params.Length >= 4) ? @params[3].AsInt32() :
			(new System.Globalization.StringInfo(@params[0].AsString())).LengthInTextElements;
		StringComparison type = StringComparison.InvariantCulture;
		if (@params.Length == 5 && @params[4].AsBoolean())
		{
			type = StringComparison.InvariantCultureIgnoreCase;
		}
		if (count > 0)
		{
			for (var index = 0; enumerator.MoveNext(); index++)
			{
				if (index >= top)
				{
					if (enumerator.GetTextElement().Equals(dest, type))
					{
						return index + 1;
					}
					else
					{
						count--;
						if (count == 0)
						{
							break;
						}
					}
				}
			}
		}
		return 0;
	}

	/// <summary>
	/// Uses the same window rules as cmdIndexOf, but scans the whole window and keeps the last
	/// match. lastIndex starts at -1, so no match returns 0. For ("banana", "a") it returns 6.
	/// </summary>
	public static ScriptValue cmdLastIndexOf(ScriptValue[] @params)
	{
		var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(@params[0].AsString());
		var dest = @params[1].AsString();
		var top = (@params.Length >= 3 ? @params[2].AsInt32() - 1 : 0);
		var count = (@params.Length >= 4) ? @params[3].AsInt32() :
			(new System.Globalization.StringInfo(@params[0].AsString())).LengthInTextElements;
		StringComparison type = StringComparison.InvariantCulture;
		if (@params.Length == 5 && @params[4].AsBoolean())
		{
			type = StringComparison.InvariantCultureIgnoreCase;
		}
		var lastIndex = -1;
		if (count > 0)
		{
			for (var index = 0; enumerator.MoveNext(); index++)
			{
				if (index >= top)
				{
					if (enumerator.GetTextElement().Equals(dest, type))
					{
						lastIndex = index;
					}
					count--;
					if (count == 0)
					{
						break;
					}
				}
			}
		}
		return lastIndex + 1;
	}

	/// <summary>
	/// Start is 1-based. Two arguments take the rest of the string; three take that many text
	/// elements. StringInfo throws ArgumentOutOfRangeException when the start or length runs past
	/// the end.
	/// </summary>
	private static ScriptValue cmdSubstring(ScriptValue[] @params)
	{
		var info = new System.Globalization.StringInfo(@params[0].AsString());
		if (@params.Length == 2)
		{
			return info.SubstringByTextElements(@params[1].AsInt32() - 1);
		}
		else
		{
			return info.SubstringByTextElements(@params[1].AsInt32() - 1, @params[2].AsInt32());
		}
	}

	/// <summary>
	/// The first argument must be an IList, and its items are converted with Convert.ToString. A
	/// delimiter goes only between items: [1, 2, 3] with "," gives "1,2,3", and an empty list gives
	/// an empty string.
	/// </summary>
	private static ScriptValue cmdConcat(ScriptValue[] @params)
	{
		var arr = (IList)@params[0].Instance;
		if (@params.Length == 1)
		{
			var buff = new System.Text.StringBuilder();
			for (var i = 0; i < arr.Count; i++)
			{
				buff.Append(System.Convert.ToString(arr[i]));
			}
			return buff.ToString();
		}
		else
		{
			var delim = @params[1].AsString();
			var buff = new System.Text.StringBuilder();
			for (var i = 0; i < arr.Count - 1; i++)
			{
				buff.Append(System.Convert.ToString(arr[i]));
				buff.Append(delim);
			}
			if (arr.Count > 0)
			{
				buff.Append(System.Convert.ToString(arr[arr.Count - 1]));
			}
			return buff.ToString();
		}
	}

	/// <summary>
	/// Repeats the string num times, with the capacity preset to the final length; Duplicate("ab",
	/// 3) is "ababab", and num 0 gives an empty string. For a non-empty string, a negative num
	/// makes the StringBuilder constructor throw.
	/// </summary>
	private static ScriptValue cmdDuplicate(ScriptValue[] @params)
	{
		var str = @params[0].AsString();
		var num = @params[1].AsInt32();
		var buff = new System.Text.StringBuilder(str.Length * num);
		for (var i = 0; i < num; i++)
		{
			buff.Append(str);
		}
		return buff.ToString();
	}

	public static ScriptValue cmdToUpper(ScriptValue[] @params)
	{
		return @params[0].AsString().ToUpperInvariant();
	}

	public static ScriptValue cmdToLower(ScriptValue[] @params)
	{
		return @params[0].AsString().ToLowerInvariant();
	}

	/// <summary>
	/// Returns the values of capture groups 1 onward from the first match, leaving out group 0,
	/// which is the whole match. "ab12" against "([a-z]+)(\d+)" gives ["ab", "12"], and a pattern
	/// without groups gives an empty list. No match returns a null string. Matching is
	/// culture-invariant, and a true third argument adds IgnoreCase.
	/// </summary>
	private static ScriptValue cmdMatch(ScriptValue[] @params)
	{
		var src = @params[0].AsString();
		var pattern = @params[1].AsString();
		var options = System.Text.RegularExpressions.RegexOptions.CultureInvariant;
		if (@params.Length == 3 && @params[2].AsBoolean())
		{
			options |= System.Text.RegularExpressions.RegexOptions.IgnoreCase;
		}
		System.Text.RegularExpressions.Match result =
			System.Text.RegularExpressions.Regex.Match(src, pattern, options);
		if (result.Success)
		{
			IList list = CollectionUtil.CreateStdList(result.Groups.Count - 1);
			for (var i = 1; i < result.Groups.Count; i++)
			{
				list.Add(result.Groups[i].Value);
			}
			return new ScriptValue(list);
		}
		else
		{
			return (string)null;
		}
	}

	/// <summary>
	/// Returns a fresh map of script names to handlers on each call; a duplicate name would make
	/// Add throw.
	/// </summary>
	public IDictionary<string, CommandImpl> GetCommandMap()
	{
		var comMap = new System.Collections.Generic.Dictionary<string, CommandImpl>();
		comMap.Add("Len", new CommandImpl(cmdLen));
		comMap.Add("Asc", new CommandImpl(cmdAsc));
		comMap.Add("Chr", new CommandImpl(cmdChr));
		comMap.Add("Compare", new CommandImpl(cmdCompare));
		comMap.Add("StartWith", new CommandImpl(cmdStartWith));
		comMap.Add("EndWith", new CommandImpl(cmdEndWith));
		comMap.Add("IndexOf", new CommandImpl(cmdIndexOf));
		comMap.Add("LastIndexOf", new CommandImpl(cmdLastIndexOf));
		comMap.Add("Substring", new CommandImpl(cmdSubstring));
		comMap.Add("Concat", new CommandImpl(cmdConcat));
		comMap.Add("Duplicate", new CommandImpl(cmdDuplicate));
		comMap.Add("ToUpper", new CommandImpl(cmdToUpper));
		comMap.Add("ToLower", new CommandImpl(cmdToLower));
		comMap.Add("Match", new CommandImpl(cmdMatch));
		return comMap;
	}
}
