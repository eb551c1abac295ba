/*
 * Wraps any script value as an object and converts it to and from CLR primitives. The implicit
 * operators box a primitive or string into the wrapper. The explicit operators and the As methods
 * go through System.Convert, so a string "12" converts to int 12, and a null value gives 0, false
 * or an empty string. Two values are equal only when object.Equals holds for the wrapped objects,
 * so a boxed int 1 and a boxed long 1 differ.
 */
using System;

/// <summary>
/// ScriptValue はすべての値の基底型です。
/// </summary>
public struct ScriptValue { //[編集禁止]
    private object v;
    /// <summary>
    /// Both constructors reset this to null; it is assigned only from within the assembly.
    /// </summary>
    internal object r;

    /// <summary>
    /// Copies only the wrapped object; the internal r field is not carried over.
    /// </summary>
    public ScriptValue(ScriptValue value) {
        this.v = value.v;
        this.r = null;
    }

    public ScriptValue(object value) {
        this.v = value;
        this.r = null;
    }

    public object Instance {
        get { return v; }
        internal set { v = value; }
    }

    /// <summary>
    /// Gives the runtime type of the wrapped object, or null when nothing is wrapped.
    /// </summary>
    public Type Type {
        get {
            if (v == null) {
                return null;
            }
            return v.GetType();
        }
    }

    /// <summary>
    /// Each implicit conversion boxes the primitive, so the wrapped Type is exactly the source
    /// type, for example Int32 for an int.
    /// </summary>
    public static implicit operator ScriptValue(double v) {
        return new ScriptValue((object)v);
    }
    public static implicit operator ScriptValue(float v) {
        return new ScriptValue((object)v);
    }
    public static implicit operator ScriptValue(decimal v) {
        return new ScriptValue((object)v);
    }
    public static implicit operator ScriptValue(long v) {
        return new ScriptValue((object)v);
    }
    public static implicit operator ScriptValue(int v) {
        return new ScriptValue((object)v);
    }
    public static implicit operator ScriptValue(short v) {
        return new ScriptValue((object)v);
    }
    public static implicit operator ScriptValue(byte v) {
        return new ScriptValue((object)v);
    }
    public static implicit operator ScriptValue(bool v) {
        return new ScriptValue((object)v);
    }
    public static implicit operator ScriptValue(string v) {
        return new ScriptValue((object)v);
    }
    
    /// <summary>
    /// Explicit conversions call the matching As method, so they throw or round the way
    /// System.Convert does.
    /// </summary>
    public static explicit operator double(ScriptValue value) {
        return value.AsDouble();
    }
    public static explicit operator float(ScriptValue value) {
        return value.AsSingle();
    }
    public static explicit operator decimal(ScriptValue value) {
        return value.AsDecimal();
    }
    public static explicit operator long(ScriptValue value) {
        return value.AsInt64();
    }
    public static explicit operator int(ScriptValue value) {
        return value.AsInt32();
    }
    public static explicit operator short(ScriptValue value) {
        return value.AsInt16();
    }
    public static explicit operator byte(ScriptValue value) {
        return value.AsByte();
    }
    public static explicit operator bool(ScriptValue value) {
        return value.AsBoolean();
    }
    public static explicit operator string(ScriptValue value) {
        return value.AsString();
    }

    public double AsDouble() {
        return Convert.ToDouble(v);
    }
    public float AsSingle() {
        return Convert.ToSingle(v);
    }
    public decimal AsDecimal() {
        return Convert.ToDecimal(v);
    }
    public long AsInt64() {
        return Convert.ToInt64(v);
    }
    public int AsInt32() {
        return Convert.ToInt32(v);
    }
    public short AsInt16() {
        return Convert.ToInt16(v);
    }
    public byte AsByte() {
        return Convert.ToByte(v);
    }
    public bool AsBoolean() {
        return Convert.ToBoolean(v);
    }
    public string AsString() {
        return Convert.ToString(v);
    }

    public override int GetHashCode() {
        return v == null ? 0 : v.GetHashCode();
    }
    /// <summary>
    /// Boxing is never unwrapped across types: a ScriptValue holding 1 (int) does not equal one
    /// holding 1.0 (double).
    /// </summary>
    public override bool Equals(object obj) {
        return obj is ScriptValue && Equals((ScriptValue)obj);
    }
    public bool Equals(ScriptValue sv) {
        return object.Equals(v, sv.v);
    }
    public override string ToString() {
        // Null becomes an empty string, which matches Convert.ToString in AsString.
        return v == null ? string.Empty : v.ToString();
    }
}
