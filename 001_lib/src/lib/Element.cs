/*
 * Holds named properties for script objects, with case-insensitive keys, and keeps two static
 * registries shared by every subtype: tag to element, and type name to the ordered tags loaded for
 * it. Load reads [Tag] headers and key=value lines. The first load of a type creates instances
 * through the subtype's string constructor and fixes their keys; later loads of that type only
 * update existing tags and keys. ToString writes values as text and Parse reads them back, which
 * Save and Load rely on. GetData and SetData read and write declared keys, coercing new values to
 * the stored type.
 */
using System;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// Element は、宣言済みオブジェクトを格納する assoc.配列であり、任意の値の取得と設定を行うのに使用されます。
/// </summary>
public abstract class Element : IHasMember { //[編集禁止]
    /// <summary>
    /// Tags are unique across all element types, because every subtype shares this map; lookups
    /// ignore case.
    /// </summary>
    private static Dictionary<string, Element> myElementDic = CollectionUtil.CreateCaseInsensitiveDictionary<Element>(); //[自動生成]
    /// <summary>
    /// For each type name, lists the tags in the order Load first met them; Save and GetElements
    /// follow this order.
    /// </summary>
    private static Dictionary<string, List<string>> myElementTagList = CollectionUtil.CreateCaseInsensitiveDictionary<List<string>>(); //[自動生成]

    private string myTag = string.Empty; //[編集禁止] タグ
    private string myType; //[編集禁止] 型情報
    /// <summary>
    /// Keeps the declaration order of the keys so that Save writes them back in file order.
    /// </summary>
    private List<string> myKeyOrder = new List<string>(); //[編集禁止]
    private Dictionary<string, object> myData = CollectionUtil.CreateCaseInsensitiveDictionary<object>(); //[編集禁止]

    /// <summary>
    /// Element を初期化します。
    /// </summary>
    /// <param name="tagName"></param>
    protected Element(string tagName) {
        myTag = tagName;
    }

    /// <summary>
    /// このオブジェクトのタグを取得します。
    /// </summary>
    public string Tag {
        get { return myTag; }
    }

    /// <summary>
    /// このオブジェクトの型名を取得します。
    /// </summary>
    public string Type {
        get { return myType; }
    }

    /// <summary>
    /// このオブジェクトのタグを文字列に変換します。
    /// </summary>
    /// <returns></returns>
    public override string ToString() {
        return myTag;
    }

    /// <summary>
    /// 指定されたタグ名を持つ、このオブジェクトの複製を作成します。
    /// </summary>
    /// <param name="newTag"></param>
    /// <returns></returns>
    public abstract Element Duplicate(string newTag);

    /// <summary>
    /// 指定したオブジェクトに、このオブジェクトの情報をコピーします。
    /// </summary>
    /// <param name="dest"></param>
    protected virtual void CopyTo(Element dest) {
        // The copy takes this element's type name but keeps the tag given to its constructor;
        // neither Duplicate nor CopyTo adds it to the static tag registry.
        dest.myType = myType;

        // Keys are appended, so a destination that already has keys would end up with duplicates
        // in the order list.
        dest.myKeyOrder.AddRange(myKeyOrder);

        object data;
        foreach (string key in myKeyOrder) {
            data = myData[key];
            if (data is IList) {
                // List and dictionary values are rebuilt through CollectionUtil rather than
                // assigned; other values, including Element references, are assigned as they are.
                dest.myData[key] = CollectionUtil.CreateStdList((IList)data);
            } else if (data is IDictionary) {
                dest.myData[key] = CollectionUtil.CreateStdDictionary((IDictionary)data);
            } else {
                dest.myData[key] = data;
            }
        }
    }

    #region [メンバーアクセス]
    /// <summary>
    /// 指定されたプロパティの値を取得します。
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public virtual ScriptValue GetData(string name) {
        // A declared key wins over the built-in Tag pseudo-property when both have the same name.
        if (myData.ContainsKey(name)) {
            return new ScriptValue(myData[name]);
        } else if (Util.CaseInsensitiveEquals(name, "Tag")) {
            return Tag;
        }
        // Unlike GetMember, an unknown name throws here instead of returning false.
        throw new Exception(string.Format("プロパティ {0} は宣言されていません。", name));
    }

    /// <summary>
    /// 与えられた値がセーブ可能な値か検証します。
    /// </summary>
    /// <param name="obj"></param>
    private void ValidateValue(object obj) {
        // Walks lists and dictionaries recursively, so a list holding a DateTime fails even though
        // lists themselves are allowed.
        if (obj == null) {
            return;
        } else if (obj is IList) {
            foreach (object item in (IList)obj) {
                ValidateValue(item);
            }
        } else if (obj is IDictionary) {
            foreach (object key in ((IDictionary)obj).Keys) {
                ValidateValue(key);
            }
            foreach (object value in ((IDictionary)obj).Values) {
                ValidateValue(value);
            }
        } else if (
            obj is bool ||
            obj is byte ||
            obj is short ||
            obj is long ||
            obj is int ||
            obj is float ||
            obj is decimal ||
            obj is double ||
            obj is string ||
            obj is Element) {
        } else {
            throw new Exception("設定できない値が指定されました。");
        }
    }

    /// <summary>
    /// 指定されたプロパティに値を設定します。
    /// </summary>
    /// <param name="name"></param>
    /// <param name="value"></param>
    public virtual void SetData(string name, ScriptValue value) {
        // Only keys created by the first Load of the type can be set; new properties cannot be
        // added at run time.
        if (myData.ContainsKey(name)) {
            ValidateValue(value.Instance);
            object org = myData[name];
            // Setting null replaces the stored value; after that no branch below matches a number
            // or a plain string, so only an Element or a registered tag name can be set again.
            if (value.Instance == null) {
                myData[name] = null;
            } else if (org is IList) {
                // The existing list is emptied and refilled in place, so other holders of the same
                // list see the new items; the incoming value has to be a list or the cast throws.
                IList orgList = (IList)org;
                orgList.Clear();
                foreach (object elem in (IList)value.Instance) {
                    orgList.Add(elem);
                }
            } else if (org is IDictionary) {
                IDictionary orgDic = (IDictionary)org;
                IDictionary dic = (IDictionary)value.Instance;
                orgDic.Clear();
                foreach (object key in dic.Keys) {
                    orgDic.Add(key, dic[key]);
                }
            } else if (org is bool) {
                // The type of the current value decides the conversion: for an int property, a
                // value of "42" is stored as int 42 and a value of 3.7 is stored as 4.
                myData[name] = Convert.ToBoolean(value.Instance);
            } else if (org is byte) {
                myData[name] = Convert.ToByte(value.Instance);
            } else if (org is short) {
                myData[name] = Convert.ToInt16(value.Instance);
            } else if (org is long) {
                myData[name] = Convert.ToInt64(value.Instance);
            } else if (org is int) {
                myData[name] = Convert.ToInt32(value.Instance);
            } else if (org is float) {
                myData[name] = Convert.ToSingle(value.Instance);
            } else if (org is decimal) {
                myData[name] = Convert.ToDecimal(value.Instance);
            } else if (org is double) {
                myData[name] = Convert.ToDouble(value.Instance);
            } else if (org is string) {
                myData[name] = Convert.ToString(value.Instance);
            } else if (value.Instance is Element) {
                myData[name] = value.Instance;
            } else if ((value.Instance is string) && myElementDic.ContainsKey((string)value.Instance)) {
                myData[name] = myElementDic[(string)value.Instance];
            } else {
                throw new Exception(string.Format("指定された値はこのプロパティに対して設定できません。", name));
            }
        } else {
            throw new Exception(string.Format("プロパティ {0} は宣言されていません。", name));
        }
    }

    /// <summary>
    /// 指定されたメンバーの値を取得します。
    /// </summary>
    /// <param name="name">メンバー名。</param>
    /// <param name="params">使用しません。</param>
    /// <param name="result">メンバーの値。</param>
    /// <returns>
    /// true: メンバーが見つかった場合。 false: メンバーが存在しない場合。
    /// </returns>
    public virtual bool GetMember(string name, ScriptValue[] @params, out ScriptValue result) {
        // Found members go through GetData, so subclasses that override GetData also change what
        // scripts read.
        if (myData.ContainsKey(name)) {
            result = GetData(name);
            return true;
        }
        if (Util.CaseInsensitiveEquals(name, "Tag")) {
            result = Tag;
            return true;
        }
        // The string cast wraps a null reference, so a missing member yields an empty ScriptValue.
        result = (string)null;
        return false;
    }

    /// <summary>
    /// 指定されたメンバーに値を設定します。
    /// </summary>
    /// <param name="name">メンバー名。</param>
    /// <param name="params">値。</param>
    /// <returns>
    /// true: メンバーが見つかった場合。 false: メンバーが存在しない場合。
    /// </returns>
    public virtual bool SetMember(string name, ScriptValue[] @params) {
        if (myData.ContainsKey(name)) {
            // Only the last parameter is used as the value; Tag cannot be set this way, and an
            // unknown name returns false rather than throwing.
            SetData(name, @params[@params.Length - 1]);
            return true;
        }
        return false;
    }
    #endregion

    #region [検索用情報]
    /// <summary>
    /// 指定された名前(タグ)を持つオブジェクトを検索します。
    /// </summary>
    /// <param name="tagName">検索する名前(タグ)。</param>
    /// <returns>指定した名前を持つオブジェクト。見つからない場合は null。</returns>
    public static Element GetElement(string tagName) {
        // The lookup ignores case, so "hero" finds an element loaded as [Hero].
        if (myElementDic.ContainsKey(tagName)) {
            return myElementDic[tagName];
        } else {
            return null;
        }
    }

    /// <summary>
    /// セーブ情報で記述された型情報を持つ、全オブジェクトを返します。
    /// </summary>
    /// <param name="typeName">セーブ情報で記述された型情報。</param>
    /// <returns>型情報に合致するオブジェクトの配列。見つからない場合は null。</returns>
    public static Element[] GetElements(string typeName) {
        // Returns the elements in the order their tags were first loaded; null rather than an
        // empty array when the type was never loaded.
        if (myElementTagList.ContainsKey(typeName)) {
            List<string> keylist = myElementTagList[typeName];
            List<Element> elems = new List<Element>(keylist.Count);

            foreach (string key in keylist) {
                elems.Add(myElementDic[key]);
            }
            return elems.ToArray();
        } else {
            return null;
        }
    }
    #endregion

    #region [シリアライズ]
    /// <summary>
    /// Prepares a raw value line for Parse: characters inside double quotes become four hex digits
    /// each, so commas, braces and colons in strings cannot disturb the list and dictionary
    /// scanners. For example "ab" becomes "00610062", and the doubled quote in "a""b" is stored as
    /// 0022, which gives "006100220062". Characters outside quotes are copied unchanged.
    /// </summary>
    private static string EncodeString(string text) {
        StringBuilder sb = new StringBuilder(text.Length);

        int dq = -1;
        for (int i = 0; i < text.Length; i++) {
            if (dq != -1) {
                if (text[i] == '"') {
                    if ((i == (text.Length - 1)) || (text[i + 1] != '"')) {
                        sb.Append(text[i]);
                        dq = -1;
                    } else {
                        // dbl double quotation
                        i++;
                        // A doubled quote is the escaped form that ToString writes, so only the
                        // second quote of the pair is stored, as its hex code, and the string
                        // stays open.
                        sb.Append(((int)text[i]).ToString("X4"));
                    }
                } else {
                    sb.Append(((int)text[i]).ToString("X4"));
                }
            } else {
                if (text[i] == '"') {
                    dq = i;
                }
                sb.Append(text[i]);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reverses EncodeString for the text between the quotes, reading four hex digits per
    /// character.
    /// </summary>
    private static string DecodeString(string text) {
        StringBuilder sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i+=4) {
            sb.Append((char)int.Parse(text.Substring(i, 4), NumberStyles.HexNumber));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes a value in the text form that Parse reads back. A list of 1 and 2 becomes "{1, 2}", a
    /// dictionary becomes "&lt;k:v, ...&gt;", an Element becomes "[Tag]", and a string is quoted
    /// with its inner quotes doubled. Byte, short, long, decimal and float values get the suffixes
    /// B, S, L, D and F so they reload as the same type.
    /// </summary>
    private static string ToString(object obj) {
        if (obj == null) {
            return "Nothing";
        }
        if (obj is IList) {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            foreach (object val in (IList)obj) {
                sb.Append(ToString(val));
                sb.Append(',');
                sb.Append(' ');
            }
            // Drops the trailing ", " only when at least one item was written; an empty list stays
            // "{}".
            if (sb.Length > 1) {
                sb.Remove(sb.Length - 2, 2);
            }
            sb.Append("}");
            return sb.ToString();
        } else if (obj is IDictionary) {
            IDictionary dic = (IDictionary)obj;
            StringBuilder sb = new StringBuilder();
            sb.Append("<");
            foreach (object key in dic.Keys) {
                sb.Append(ToString(key));
                sb.Append(':');
                sb.Append(ToString(dic[key]));
                sb.Append(',');
                sb.Append(' ');
            }
            if (sb.Length > 1) {
                sb.Remove(sb.Length - 2, 2);
            }
            sb.Append(">");
            return sb.ToString();
        } else if (obj is bool) {
            return ((bool)obj).ToString(CultureInfo.InvariantCulture);
        } else if (obj is byte) {
            return ((byte)obj).ToString(CultureInfo.InvariantCulture) + "B";
        } else if (obj is short) {
            return ((short)obj).ToString(CultureInfo.InvariantCulture) + "S";
        } else if (obj is int) {
            return ((int)obj).ToString(CultureInfo.InvariantCulture);
        } else if (obj is long) {
            return ((long)obj).ToString(CultureInfo.InvariantCulture) + "L";
        } else if (obj is decimal) {
            return ((decimal)obj).ToString(CultureInfo.InvariantCulture) + "D";
        } else if (obj is float) {
            float val = (float)obj;
            // NaN and the infinities fail this range test and are written without the F suffix.
            if ((val >= float.MinValue) && (val <= float.MaxValue)) {
                return ((float)obj).ToString(CultureInfo.InvariantCulture) + "F";
            } else {
                return ((float)obj).ToString(CultureInfo.InvariantCulture);
            }
        } else if (obj is float || obj is double) {
            // Only double gets this far, since float is handled by the branch above.
            double val = (double)obj;
            if ((val >= double.MinValue) && (val <= double.MaxValue)) {
                string q = ((double)obj).ToString(CultureInfo.InvariantCulture);
                int i;
                // [note] 小数点以下が省略される場合があるため、"123"(int)としてパースされないように小数点以下を付加する。
                if (int.TryParse(q, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) {
                    q = q + ".0";
                }
                return q;
            } else {
                return ((double)obj).ToString(CultureInfo.InvariantCulture);
            }
        } else if (obj is string) {
            // Inner quotes are doubled; on reload EncodeString turns each pair back into one quote
            // character.
            return '"' + ((string)obj).Replace("\"", "\"\"") + '"';
        } else if (obj is Element) {
            return "[" + ((Element)obj).Tag + "]";
        }
        throw new Exception("セーブできない値が設定されています。");
    }

    /// <summary>
    /// Tries the forms in a fixed order: Nothing, bool, int, double, a quoted string, a &lt;...&gt;
    /// dictionary, a {...} list, an [Tag] reference, and finally a number with a type suffix. So
    /// "7" loads as int, "7.0" as double, "7L" as long and "7S" as short. The input must already
    /// have passed through EncodeString so that quoted text holds only hex digits.
    /// </summary>
    private static object Parse(string value) {
        value = value.Trim();
        char TopChar = '\0';
        char LastChar = '\0';
        // Values shorter than two characters keep '\0' in both, so they can only match the earlier
        // TryParse checks.
        if (value.Length >= 2) {
            TopChar = Char.ToUpperInvariant(value[0]);
            LastChar = Char.ToUpperInvariant(value[value.Length - 1]);
        }

        bool x;
        byte y;
        short z;
        int w;
        long l;
        decimal m;
        float f;
        double d;

        CultureInfo c = CultureInfo.InvariantCulture;
        if (Util.CaseInsensitiveEquals(value, "Nothing")) {
            return null;
        }
        if (bool.TryParse(value, out x)) {
            return x;
        }
        if (int.TryParse(value, NumberStyles.Integer, c, out w)) {
            return w;
        }
        if (double.TryParse(value, NumberStyles.Float, c, out d)) {
            return d;
        }
        if ((TopChar == '"') && (LastChar == '"')) {
            return DecodeString(value.Substring(1, value.Length - 2));
        }
        // Scans at nesting depth 1 for ':' and ','. In "<1:2, 3:4>" the colon at index 2 marks the
        // split, the comma at index 4 adds 1:2, and the closing '>' at index 9 adds " 3":"4",
        // which Parse trims to 3:4. "<>" yields an empty dictionary.
        if ((TopChar == '<') && (LastChar == '>')) {
            int parencnt = 0;
            int c0 = 0;
            int bgn = 1;
            IDictionary ir = CollectionUtil.CreateStdDictionary();
            for (int i = 0; i < value.Length; i++) {
                switch (value[i]) {
                    case ';' :
                    case '=' :
                    case '|' :
                        break;
                    case '{' :
                    case '<' :
                        parencnt++;
                        break;
                    case '}' :
                        parencnt--;
                        break;
                    case ':' :
                        // Nested '<' or '{' raise the depth, so colons inside a nested dictionary
                        // are left for the recursive Parse.
                        if (parencnt == 1) {
                            c0 = i;
                        }
                        break;
                    case '>' :
                        parencnt--;
                        // The final pair is added only if something stands between the last
                        // separator and '>', which is how "<>" stays empty.
                        if (parencnt == 0 && (ir.Count > 0 || value.Substring(bgn, i - bgn).Trim().Length > 0)) {
                            ir.Add(Parse(value.Substring(bgn, c0 - bgn)), Parse(value.Substring(c0 + 1, i - c0 - 1)));
                            bgn = i + 1;
                        }
                        break;
                    case ',' :
                        if (parencnt != 1) {
                            break;
                        }
                        ir.Add(Parse(value.Substring(bgn, c0 - bgn)), Parse(value.Substring(c0 + 1, i - c0 - 1)));
                        bgn = i + 1;
                        break;
                }
            }
            return ir;
        }

        // Works like the dictionary scan without the key split: items end at a depth-1 ',' or at
        // the closing '}', so "{1, {2, 3}}" gives 1 and a nested list.
        if ((TopChar == '{') && (LastChar == '}')) {
            int parencnt = 0;
            int bgn = 1;
            IList il = CollectionUtil.CreateStdList();
            for (int i = 0; i < value.Length; i++) {
                switch (value[i]) {
                    case '=' :
                    case '|' :
                        break;
                    case '{' :
                    case '<' :
                        parencnt++;
                        break;
                    case '}' :
                        parencnt--;
                        if (parencnt == 0) {
                            string tmp = value.Substring(bgn, i - bgn);
                            if ((il.Count > 0) || !string.IsNullOrEmpty(tmp.Trim())) {
                                il.Add(Parse(value.Substring(bgn, i - bgn)));
                                bgn = i + 1;
                            }
                        }
                        break;
                    case '>' :
                        parencnt--;
                        break;
                    case ',' :
                        if (parencnt != 1) {
                            break;
                        }
                        il.Add(Parse(value.Substring(bgn, i - bgn)));
                        bgn = i + 1;
                        break;
                }
            }
            return il;
        }

        // A referenced tag has to be registered already, so an element can only point to tags
        // loaded earlier, either in this file or in an earlier Load.
        if ((TopChar == '[') && (LastChar == ']')) {
            string tag = value.Substring(1, value.Length - 2);
            if (myElementDic.ContainsKey(tag)) {
                return myElementDic[tag];
            }
            throw new Exception(string.Format("タグ {0} は未定義です。", tag));
        }

        // Strips the one-character type suffix; for "12B" this leaves "12", which parses as byte
        // 12.
        string bufval = value.Substring(0, value.Length - 1);
        switch (LastChar) {
            case 'S':
                if (short.TryParse(bufval, NumberStyles.Integer, c, out z)) {
                    return z;
                }
                break;
            case 'B':
                if (byte.TryParse(bufval, NumberStyles.Integer, c, out y)) {
                    return y;
                }
                break;
            case 'L':
                if (long.TryParse(bufval, NumberStyles.Integer, c, out l)) {
                    return l;
                }
                break;
            case 'D':
                if (decimal.TryParse(bufval, NumberStyles.Number, c, out m)) {
                    return m;
                }
                break;
            case 'F':
                if (float.TryParse(bufval, NumberStyles.Float, c, out f)) {
                    return f;
                }
                break;
            case 'R':
                if (double.TryParse(bufval, NumberStyles.Float, c, out d)) {
                    return d;
                }
                break;
            case 'I':
                if (int.TryParse(bufval, NumberStyles.Integer, c, out w)) {
                    return w;
                }
                break;
        }
        // Also reached when a suffix is present but the rest does not parse, for example "300B",
        // which is out of range for a byte.
        throw new Exception(string.Format("値 {0} を解析できませんでした。", value));
    }
    #endregion

    #region [セーブ・ロード]
    /// <summary>
    /// 指定されたタイプ名の情報をセーブします。
    /// </summary>
    /// <param name="typeName"></param>
    public static void Save(TextWriter writer, string typeName) {
        // The type must have been loaded before, or the dictionary lookup throws; each section
        // ends with a blank line, which Load ignores.
        foreach (string tag in myElementTagList[typeName]) {
            writer.Write('[');
            writer.Write(tag);
            writer.WriteLine(']');
            Element elem = myElementDic[tag];
            foreach (string key in elem.myKeyOrder) {
                writer.Write(key);
                writer.Write('=');
                // Values pass through ToString, so the output can be read back by Load for the
                // same type.
                writer.WriteLine(ToString(elem.myData[key]));
            }
            writer.WriteLine();
        }
    }

    /// <summary>
    /// 指定したストリームから値をロードします。
    /// </summary>
    /// <param name="typeName">エレメントの型名。</param>
    /// <param name="t">エレメントの型。</param>
    /// <param name="reader">ロード元。</param>
    /// <returns>ロードした値。</returns>
    public static Element[] Load(TextReader reader, string typeName, Type t) {
        Element current = null;
        List<Element> elementlist = new List<Element>();
        List<string> tags = new List<string>();

        // The first load of a type name defines its tags and keys; any later load for that name
        // may only change values of existing ones.
        bool isNewType = !myElementTagList.ContainsKey(typeName);
        if (isNewType) {
            myElementTagList.Add(typeName, tags);
        }

        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine()) {
            // 空行と ";" から始まる行は無視
            if ((line.Length > 0) && !line.StartsWith(";")) {
                // The key pattern is tried first, so any line that contains '=' is taken as
                // key=value, even one that looks like a [tag].
                Match m = Regex.Match(line, @"\s*([^=]+?)\s*=\s*(.*)\s*", RegexOptions.Compiled);
                if (m.Success) {
                    string key = m.Groups[1].Value;
                    string value = m.Groups[2].Value;
                    if (isNewType) {
                        if (!current.myData.ContainsKey(key)) {
                            // Each key may appear only once per section on the first load, and its
                            // parsed value also fixes the type that SetData will coerce to later.
                            current.myData[key] = Parse(EncodeString(value));
                            current.myKeyOrder.Add(key);
                        } else {
                            throw new Exception(string.Format("キー {0} は既に使用されています。", key));
                        }
                    } else {
                        if (current.myData.ContainsKey(key)) {
                            current.myData[key] = Parse(EncodeString(value));
                        } else {
                            throw new Exception(string.Format("キー {0} は存在しません。", key));
                        }
                    }
                } else {
                    // The tag has to start with a non-digit character; a line that matches neither
                    // pattern throws.
                    m = Regex.Match(line, @"\[\s*(\D.*)\s*\]", RegexOptions.Compiled);
                    if (m.Success) {
                        string tag = m.Groups[1].Value;
                        if (isNewType) {
                            if (!myElementDic.ContainsKey(tag)) {
                                // Creates the element through the public constructor of t that
                                // takes the tag string, such as UserElement(string).
                                current = (Element)t.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { tag });
                                current.myType = typeName;
                                myElementDic.Add(tag, current);
                                tags.Add(tag);
                            } else {
                                throw new Exception(string.Format("タグ {0} は既に使用されています。", tag));
                            }
                        } else {
                            if (myElementDic.ContainsKey(tag)) {
                                current = myElementDic[tag];
                            } else {
                                throw new Exception(string.Format("タグ {0} は存在しません。", tag));
                            }
                        }
                        // Sections are returned in file order, including sections that only update
                        // existing elements.
                        elementlist.Add(current);
                    } else {
                        throw new Exception("設定ファイルに不正な行があります。");
                    }
                }
            }
        }
        return elementlist.ToArray();
    }
    #endregion
}

/// <summary>
/// UserElement はスクリプトから値の取得・設定が行われるオブジェクトです。
/// </summary>
public class UserElement : Element {
    /// <summary>
    /// UserElement を初期化します。
    /// </summary>
    /// <param name="tagName"></param>
    public UserElement(string tagName) : base(tagName) {
    }

    /// <summary>
    /// 指定されたタグ名を持つ、このオブジェクトの複製を作成します。
    /// </summary>
    /// <param name="newTag"></param>
    /// <returns></returns>
    public override Element Duplicate(string newTag) {
        // Builds the copy through CopyTo; the Data property below is not copied and is not part of
        // what Save writes.
        UserElement elem = new UserElement(newTag);
        this.CopyTo(elem);
        return elem;
    }

    /// <summary>
    /// 内部データを取得または設定します。
    /// </summary>
    public object Data { get; set; }
}
