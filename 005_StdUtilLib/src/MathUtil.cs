/*
 * Exposes math, random-number and bit operations to scripts as static command handlers. Each
 * handler takes the script's argument array and returns a ScriptValue converted implicitly from
 * its numeric, boolean or string result. GetCommandMap binds every handler to the name a script
 * calls it by. SetTarget does nothing, so the class keeps no per-engine state; the only shared
 * state is the static rnd generator, which GetRandom draws from and ResetRandom replaces. Several
 * handlers inspect the boxed Instance of each argument to keep integer or decimal precision, and
 * fall back to double through AsDouble otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class MathUtil : IHasCommand
{
	/// <summary>
	/// Static, so every MathUtil instance and every script shares one sequence, and reseeding
	/// through ResetRandom affects all later GetRandom calls.
	/// </summary>
	private static System.Random rnd = new System.Random();

	/// <summary>
	/// Required by IHasCommand; the handlers are static and use no engine reference, so nothing is
	/// stored here.
	/// </summary>
	public void SetTarget(ScriptEngine obj)
	{
	}

	/// <summary>
	/// With no arguments returns a double in [0, 1); with one argument n returns an int in [0, n);
	/// with two or more returns an int in [min, max) and ignores any further arguments. For
	/// example, GetRandom(1, 7) yields 1 to 6. System.Random throws when n is negative or min
	/// exceeds max.
	/// </summary>
	public static ScriptValue cmdGetRandom(ScriptValue[] @params)
	{
		if (@params.Length == 0)
		{
			return rnd.NextDouble();
		}
		if (@params.Length == 1)
		{
			return rnd.Next(@params[0].AsInt32());
		}
		return rnd.Next(@params[0].AsInt32(), @params[1].AsInt32());
	}

	/// <summary>
	/// Replaces the generator. Without arguments it gets a default seed; with a seed argument the
	/// following GetRandom sequence becomes repeatable. Returns a null string as the script's empty
	/// result.
	/// </summary>
	public static ScriptValue cmdResetRandom(ScriptValue[] @params)
	{
		if (@params.Length == 0)
		{
			rnd = new System.Random();
		}
		else
		{
			rnd = new System.Random(@params[0].AsInt32());
		}
		return (string)null;
	}

	/// <summary>
	/// Both arguments are converted to the widest integer type either one has, checked in the order
	/// long, int, short, byte. For int 5 with long 4, both become long and 5 &amp; 4 = 4, so the
	/// result is true. If neither argument is one of these four types, the exception is thrown,
	/// even for a pair of doubles. A double paired with an int goes through Convert.ToInt32, which
	/// rounds, so 2.5 becomes 2.
	/// </summary>
	public static ScriptValue cmdTestBit(ScriptValue[] @params)
	{
		object param1 = @params[0].Instance;
		object param2 = @params[1].Instance;
		if (param1 is long || param2 is long)
		{
			return (System.Convert.ToInt64(param1) & System.Convert.ToInt64(param2)) != 0;
		}
		else if (param1 is int || param2 is int)
		{
			return (System.Convert.ToInt32(param1) & System.Convert.ToInt32(param2)) != 0;
		}
		else if (param1 is short || param2 is short)
		{
			return (System.Convert.ToInt16(param1) & System.Convert.ToInt16(param2)) != 0;
		}
		else if (param1 is byte || param2 is byte)
		{
			return (System.Convert.ToByte(param1) & System.Convert.ToByte(param2)) != 0;
		}
		throw new System.Exception(@"サポートされない数値です。");
	}

	/// <summary>
	/// Uses the same type choice as cmdTestBit and returns param1 with the bits of param2 set. C#
	/// widens short and byte operands of | to int, so those branches return an int; for bytes 0x0F
	/// and 0xF0 the result is the int 0xFF.
	/// </summary>
	public static ScriptValue cmdSetBit(ScriptValue[] @params)
	{
		object param1 = @params[0].Instance;
		object param2 = @params[1].Instance;
		if (param1 is long || param2 is long)
		{
			return System.Convert.ToInt64(param1) | System.Convert.ToInt64(param2);
		}
		else if (param1 is int || param2 is int)
		{
			return System.Convert.ToInt32(param1) | System.Convert.ToInt32(param2);
		}
		else if (param1 is short || param2 is short)
		{
			return System.Convert.ToInt16(param1) | System.Convert.ToInt16(param2);
		}
		else if (param1 is byte || param2 is byte)
		{
			return System.Convert.ToByte(param1) | System.Convert.ToByte(param2);
		}
		throw new System.Exception(@"サポートされない数値です。");
	}

	/// <summary>
	/// Clears in param1 every bit that is set in param2, using the same type choice; for int 0xFF
	/// and 0x0F the result is 0xF0. As with cmdSetBit, short and byte inputs yield an int because ~
	/// and &amp; promote them.
	/// </summary>
	public static ScriptValue cmdResetBit(ScriptValue[] @params)
	{
		object param1 = @params[0].Instance;
		object param2 = @params[1].Instance;
		if (param1 is long || param2 is long)
		{
			return System.Convert.ToInt64(param1) & ~System.Convert.ToInt64(param2);
		}
		else if (param1 is int || param2 is int)
		{
			return System.Convert.ToInt32(param1) & ~System.Convert.ToInt32(param2);
		}
		else if (param1 is short || param2 is short)
		{
			return System.Convert.ToInt16(param1) & ~System.Convert.ToInt16(param2);
		}
		else if (param1 is byte || param2 is byte)
		{
			return System.Convert.ToByte(param1) & ~System.Convert.ToByte(param2);
		}
		throw new System.Exception(@"サポートされない数値です。");
	}

	public static ScriptValue cmdIsNaN(ScriptValue[] @params)
	{
		return System.Double.IsNaN(@params[0].AsDouble());
	}

	public static ScriptValue cmdIsPositiveInfinity(ScriptValue[] @params)
	{
		return double.IsPositiveInfinity(@params[0].AsDouble());
	}

	public static ScriptValue cmdIsNegativeInfinity(ScriptValue[] @params)
	{
		return double.IsNegativeInfinity(@params[0].AsDouble());
	}

	/// <summary>
	/// Constants take no arguments, and any given are ignored.
	/// </summary>
	private static ScriptValue cmdE(ScriptValue[] @params)
	{
		return System.Math.E;
	}

	private static ScriptValue cmdPI(ScriptValue[] @params)
	{
		return System.Math.PI;
	}

	/// <summary>
	/// Keeps the argument's own type where System.Math.Abs has an overload. Byte is returned
	/// unchanged since it cannot be negative. Math.Abs throws OverflowException on the minimum
	/// short, int or long value, whose negation does not fit. Any other value, including double,
	/// goes through AsDouble.
	/// </summary>
	private static ScriptValue cmdAbs(ScriptValue[] @params)
	{
		object value = @params[0].Instance;
		if (value is byte)
		{
			return (byte) value;
		}
		if (value is short)
		{
			return System.Math.Abs((short) value);
		}
		if (value is int)
		{
			return System.Math.Abs((int) value);
		}
		if (value is long)
		{
			return System.Math.Abs((long) value);
		}
		if (value is decimal)
		{
			return System.Math.Abs((decimal) value);
		}
		if (value is float)
		{
			return System.Math.Abs((float) value);
		}
		return System.Math.Abs(@params[0].AsDouble());
	}

	private static ScriptValue cmdAcos(ScriptValue[] @params)
	{
		return System.Math.Acos(@params[0].AsDouble());
	}

	private static ScriptValue cmdAsin(ScriptValue[] @params)
	{
		return System.Math.Asin(@params[0].AsDouble());
	}

	private static ScriptValue cmdAtan(ScriptValue[] @params)
	{
		return System.Math.Atan(@params[0].AsDouble());
	}

	private static ScriptValue cmdAtan2(ScriptValue[] @params)
	{
		return System.Math.Atan2(@params[0].AsDouble(), @params[1].AsDouble());
	}

	/// <summary>
	/// Returns the full long product of two ints, so 100000 * 100000 gives 10000000000 with no
	/// overflow.
	/// </summary>
	private static ScriptValue cmdBigMul(ScriptValue[] @params)
	{
		return System.Math.BigMul(@params[0].AsInt32(), @params[1].AsInt32());
	}

	/// <summary>
	/// Decimal input stays decimal so it is not rounded through double; every other value is
	/// rounded up as a double.
	/// </summary>
	private static ScriptValue cmdCeiling(ScriptValue[] @params)
	{
		var value = @params[0].Instance;
		if (value is decimal)
		{
			return System.Math.Ceiling((decimal) value);
		}
		return System.Math.Ceiling(@params[0].AsDouble());
	}

	private static ScriptValue cmdCos(ScriptValue[] @params)
	{
		return System.Math.Cos(@params[0].AsDouble());
	}

	private static ScriptValue cmdCosh(ScriptValue[] @params)
	{
		return System.Math.Cosh(@params[0].AsDouble());
	}

	/// <summary>
	/// Integer division that returns the quotient. When a third argument is a variable reference,
	/// the remainder is stored in it through ScriptEngine.SetToVariable; a third argument that is
	/// not a variable reference is ignored. Both operands must be long, int, short or byte,
	/// otherwise the exception is thrown. For 7 and 2 it returns 3 and stores 1. A zero divisor
	/// makes DivRem throw DivideByZeroException.
	/// </summary>
	private static ScriptValue cmdDivRem(ScriptValue[] @params)
	{
		object value1 = @params[0].Instance;
		object value2 = @params[1].Instance;
		if (value1 is long || value1 is int || value1 is short || value1 is byte)
		{
			if (value2 is long || value2 is int || value2 is short || value2 is byte)
			{
				// Either operand being long selects the 64-bit overload so no value is narrowed;
				// otherwise all four types fit in int.
				if (value1 is long || value2 is long)
				{
					long ret = 0;
					ScriptValue result = System.Math.DivRem(System.Convert.ToInt64(value1), System.Convert.ToInt64(value2),
						out ret);
					if (@params.Length == 3 && ScriptEngine.IsVarRef(@params[2]))
					{
						ScriptEngine.SetToVariable(@params[2], ret);
					}
					return result;
				}
				else
				{
					int ret = 0;
					ScriptValue result = System.Math.DivRem(System.Convert.ToInt32(value1), System.Convert.ToInt32(value2),
						out ret);
					if (@params.Length == 3 && ScriptEngine.IsVarRef(@params[2]))
					{
						ScriptEngine.SetToVariable(@params[2], ret);
					}
					return result;
				}
			}
		}
		throw new System.Exception(@"整数が必要です。");
	}

	private static ScriptValue cmdExp(ScriptValue[] @params)
	{
		return System.Math.Exp(@params[0].AsDouble());
	}

	/// <summary>
	/// Same decimal-or-double split as cmdCeiling.
	/// </summary>
	private static ScriptValue cmdFloor(ScriptValue[] @params)
	{
		var value = @params[0].Instance;
		if (value is decimal)
		{
			return System.Math.Floor((decimal) value);
		}
		return System.Math.Floor(@params[0].AsDouble());
	}

	/// <summary>
	/// The IEEE remainder rounds the quotient to the nearest integer, so IEEERemainder(5, 3) is -1,
	/// whereas 5 % 3 is 2.
	/// </summary>
	private static ScriptValue cmdIEEERemainder(ScriptValue[] @params)
	{
		return System.Math.IEEERemainder(@params[0].AsDouble(), @params[1].AsDouble());
	}

	/// <summary>
	/// One argument gives the natural log; two give the log of the first in the base of the second,
	/// for example Log(8, 2) = 3.
	/// </summary>
	private static ScriptValue cmdLog(ScriptValue[] @params)
	{
		if (@params.Length == 1)
		{
			return System.Math.Log(@params[0].AsDouble());
		}
		else
		{
			return System.Math.Log(@params[0].AsDouble(), @params[1].AsDouble());
		}
	}

	private static ScriptValue cmdLog10(ScriptValue[] @params)
	{
		return System.Math.Log10(@params[0].AsDouble());
	}

	/// <summary>
	/// Both values are promoted to the highest-ranked type either has, in the order double, float,
	/// decimal, long, int, short, byte, and then compared; int 3 and double 2.5 give the double
	/// 3.0. A float paired with a decimal compares as float. A value of any other type is passed
	/// through Convert when its partner decides the type, and Convert may throw for it.
	/// </summary>
	private static ScriptValue cmdMax(ScriptValue[] @params)
	{
		object value1 = @params[0].Instance;
		object value2 = @params[1].Instance;
		if (value1 is double || value2 is double)
		{
			return System.Math.Max(System.Convert.ToDouble(value1), System.Convert.ToDouble(value2));
		}
		else if (value1 is float || value2 is float)
		{
			return System.Math.Max(System.Convert.ToSingle(value1), System.Convert.ToSingle(value2));
		}
		else if (value1 is decimal || value2 is decimal)
		{
			return System.Math.Max(System.Convert.ToDecimal(value1), System.Convert.ToDecimal(value2));
		}
		else if (value1 is long || value2 is long)
		{
			return System.Math.Max(System.Convert.ToInt64(value1), System.Convert.ToInt64(value2));
		}
		else if (value1 is int || value2 is int)
		{
			return System.Math.Max(System.Convert.ToInt32(value1), System.Convert.ToInt32(value2));
		}
		else if (value1 is short || value2 is short)
		{
			return System.Math.Max(System.Convert.ToInt16(value1), System.Convert.ToInt16(value2));
		}
		else if (value1 is byte || value2 is byte)
		{
			return System.Math.Max(System.Convert.ToByte(value1), System.Convert.ToByte(value2));
		}
		throw new System.Exception(@"サポートされない数値です。");
	}

	/// <summary>
	/// Same type ranking as cmdMax.
	/// </summary>
	private static ScriptValue cmdMin(ScriptValue[] @params)
	{
		object value1 = @params[0].Instance;
		object value2 = @params[1].Instance;
		if (value1 is double || value2 is double)
		{
			return System.Math.Min(System.Convert.ToDouble(value1), System.Convert.ToDouble(value2));
		}
		else if (value1 is float || value2 is float)
		{
			return System.Math.Min(System.Convert.ToSingle(value1), System.Convert.ToSingle(value2));
		}
		else if (value1 is decimal || value2 is decimal)
		{
			return System.Math.Min(System.Convert.ToDecimal(value1), System.Convert.ToDecimal(value2));
		}
		else if (value1 is long || value2 is long)
		{
			return System.Math.Min(System.Convert.ToInt64(value1), System.Convert.ToInt64(value2));
		}
		else if (value1 is int || value2 is int)
		{
			return System.Math.Min(System.Convert.ToInt32(value1), System.Convert.ToInt32(value2));
		}
		else if (value1 is short || value2 is short)
		{
			return System.Math.Min(System.Convert.ToInt16(value1), System.Convert.ToInt16(value2));
		}
		else if (value1 is byte || value2 is byte)
		{
			return System.Math.Min(System.Convert.ToByte(value1), System.Convert.ToByte(value2));
		}
		throw new System.Exception(@"サポートされない数値です。");
	}

	private static ScriptValue cmdPow(ScriptValue[] @params)
	{
		return System.Math.Pow(@params[0].AsDouble(), @params[1].AsDouble());
	}

	/// <summary>
	/// Decimal input keeps decimal precision. A second argument gives the number of fractional
	/// digits, and a third argument of true selects AwayFromZero instead of the default to-even
	/// rule: Round(2.5) is 2 but Round(2.5, 0, true) is 3.
	/// </summary>
	private static ScriptValue cmdRound(ScriptValue[] @params)
	{
		var value = @params[0].Instance;
		if (value is decimal)
		{
			if (@params.Length == 1)
			{
				return System.Math.Round((decimal) value);
			}
			else if (@params.Length == 2)
			{
				return System.Math.Round((decimal) value, @params[1].AsInt32());
			}
			else
			{
				return System.Math.Round((decimal) value, @params[1].AsInt32(),
					@params[2].AsBoolean() ? System.MidpointRounding.AwayFromZero : System.MidpointRounding.ToEven);
			}
		}
		if (@params.Length == 1)
		{
			return System.Math.Round(@params[0].AsDouble());
		}
		else if (@params.Length == 2)
		{
			return System.Math.Round(@params[0].AsDouble(), @params[1].AsInt32());
		}
		else
		{
			return System.Math.Round(@params[0].AsDouble(), @params[1].AsInt32(),
				@params[2].AsBoolean() ? System.MidpointRounding.AwayFromZero : System.MidpointRounding.ToEven);
		}
	}

	/// <summary>
	/// Returns -1, 0 or 1; byte has no negative values, so it yields 1 or 0 directly. Math.Sign
	/// throws ArithmeticException for a NaN float or double.
	/// </summary>
	private static ScriptValue cmdSign(ScriptValue[] @params)
	{
		object value = @params[0].Instance;
		if (value is byte)
		{
			return (byte) value > 0 ? 1 : 0;
		}
		else if (value is short)
		{
			return System.Math.Sign((short) value);
		}
		else if (value is int)
		{
			return System.Math.Sign((int) value);
		}
		else if (value is long)
		{
			return System.Math.Sign((long) value);
		}
		else if (value is decimal)
		{
			return System.Math.Sign((decimal) value);
		}
		else if (value is float)
		{
			return System.Math.Sign((float) value);
		}
		else
		{
			return System.Math.Sign(@params[0].AsDouble());
		}
	}

	private static ScriptValue cmdSin(ScriptValue[] @params)
	{
		return System.Math.Sin(@params[0].AsDouble());
	}

	private static ScriptValue cmdSinh(ScriptValue[] @params)
	{
		return System.Math.Sinh(@params[0].AsDouble());
	}

	private static ScriptValue cmdSqrt(ScriptValue[] @params)
	{
		return System.Math.Sqrt(@params[0].AsDouble());
	}

	private static ScriptValue cmdTan(ScriptValue[] @params)
	{
		return System.Math.Tan(@params[0].AsDouble());
	}

	private static ScriptValue cmdTanh(ScriptValue[] @params)
	{
		return System.Math.Tanh(@params[0].AsDouble());
	}

	/// <summary>
	/// Same decimal-or-double split as cmdCeiling; the value is cut toward zero.
	/// </summary>
	private static ScriptValue cmdTruncate(ScriptValue[] @params)
	{
		object value = @params[0].Instance;
		if (value is decimal)
		{
			return System.Math.Truncate((decimal) value);
		}
		else
		{
			return System.Math.Truncate(@params[0].AsDouble());
		}
	}

	/// <summary>
	/// Builds a new dictionary on each call that maps script-visible names to handlers. Add throws
	/// on a duplicate name, so every name here must stay distinct. The private handlers are
	/// reachable only through this map.
	/// </summary>
	public IDictionary<string, CommandImpl> GetCommandMap()
	{
		var comMap = new System.Collections.Generic.Dictionary<string, CommandImpl>();
		comMap.Add("GetRandom", new CommandImpl(cmdGetRandom));
		comMap.Add("ResetRandom", new CommandImpl(cmdResetRandom));
		comMap.Add("TestBit", new CommandImpl(cmdTestBit));
		comMap.Add("SetBit", new CommandImpl(cmdSetBit));
		comMap.Add("ResetBit", new CommandImpl(cmdResetBit));
		comMap.Add("IsNaN", new CommandImpl(cmdIsNaN));
		comMap.Add("IsPositiveInfinity", new CommandImpl(cmdIsPositiveInfinity));
		comMap.Add("IsNegativeInfinity", new CommandImpl(cmdIsNegativeInfinity));
		comMap.Add("E", new CommandImpl(cmdE));
		comMap.Add("PI", new CommandImpl(cmdPI));
		comMap.Add("Abs", new CommandImpl(cmdAbs));
		comMap.Add("Acos", new CommandImpl(cmdAcos));
		comMap.Add("Asin", new CommandImpl(cmdAsin));
		comMap.Add("Atan", new CommandImpl(cmdAtan));
		comMap.Add("Atan2", new CommandImpl(cmdAtan2));
		comMap.Add("BigMul", new CommandImpl(cmdBigMul));
		comMap.Add("Ceiling", new CommandImpl(cmdCeiling));
		comMap.Add("Cos", new CommandImpl(cmdCos));
		comMap.Add("Cosh", new CommandImpl(cmdCosh));
		comMap.Add("DivRem", new CommandImpl(cmdDivRem));
		comMap.Add("Exp", new CommandImpl(cmdExp));
		comMap.Add("Floor", new CommandImpl(cmdFloor));
		comMap.Add("IEEERemainder", new CommandImpl(cmdIEEERemainder));
		comMap.Add("Log", new CommandImpl(cmdLog));
		comMap.Add("Log10", new CommandImpl(cmdLog10));
		comMap.Add("Max", new CommandImpl(cmdMax));
		comMap.Add("Min", new CommandImpl(cmdMin));
		comMap.Add("Pow", new CommandImpl(cmdPow));
		comMap.Add("Round", new CommandImpl(cmdRound));
		comMap.Add("Sign", new CommandImpl(cmdSign));
		comMap.Add("Sin", new CommandImpl(cmdSin));
		comMap.Add("Sinh", new CommandImpl(cmdSinh));
		comMap.Add("Sqrt", new CommandImpl(cmdSqrt));
		comMap.Add("Tan", new CommandImpl(cmdTan));
		comMap.Add("Tanh", new CommandImpl(cmdTanh));
		comMap.Add("Truncate", new CommandImpl(cmdTruncate));
		return comMap;
	}
}
