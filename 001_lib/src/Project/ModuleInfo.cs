/*
 * Turns script source into module objects that hold procedures, constants, imports and global
 * variables. Each physical line is split into a token list. Number and string literals become
 * hex-coded tokens that begin with '0', so later stages can tell them from names. A stack of block
 * modes decides where each line goes: top-level lines open Reference, Constant, Import or
 * Procedure blocks, or declare globals with Dim, and lines inside procedure-like blocks are passed
 * to the current ProcedureInfo. Reference lines parse other sources on the spot through the same
 * reader getter. ExpandAlias is a separate rewrite pass over a token list that uses the constants,
 * imports and namespaces collected here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

/// <summary>
/// Holds one parsed source. The only way to build one is through Parse, which drives the
/// line-by-line parse in ParseImpl and leaves the module filled when it returns.
/// </summary>
public class ModuleInfo
{
    internal const string MainRoutine = "Main";

    private string myFilePath;
    /// <summary>
    /// Pseudo-procedure named "!init", created in Parse before any line is read. Dim lines with
    /// initializers emit their code into it. ParseImpl closes it with a return sequence once the
    /// whole file has been read.
    /// </summary>
    private ProcedureInfo myGlobalInitializer;
    /// <summary>
    /// Maps a group name to a map from constant name to encoded literal token. Filled by Constant
    /// blocks and by copying groups from referenced modules. ExpandAlias uses it to replace "Group
    /// . Name" token triples.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> myConstants = CollectionUtil.CreateCaseInsensitiveDictionary<Dictionary<string, string>>();
    /// <summary>
    /// Maps an alias to the token sequence that replaces it. Each "alias = tokens" line in an
    /// Import block adds an entry, and a repeated alias throws from Dictionary.Add.
    /// </summary>
    private Dictionary<string, string[]> myImports = CollectionUtil.CreateCaseInsensitiveDictionary<string[]>();
    /// <summary>
    /// Namespace prefixes from Import lines without '='. SearchType tries each one in list order
    /// when the bare type name is not found.
    /// </summary>
    private List<string> myUsingNamespaces = new List<string>();
    /// <summary>
    /// Starts with the modules handed down by the parent parse, which include the parent itself. A
    /// Reference line that names an already known FilePath reuses that module instead of parsing
    /// the file again.
    /// </summary>
    private List<ModuleInfo> myRefMods = new List<ModuleInfo>();
    /// <summary>
    /// Alias to module, from "id = path" lines in Reference blocks. Unlike the other maps it is
    /// case-sensitive, and Add throws if the same alias appears twice.
    /// </summary>
    private Dictionary<string, ModuleInfo> myModRootNs = new Dictionary<string, ModuleInfo>();
    private Dictionary<string, ProcedureInfo> myProcedures = CollectionUtil.CreateCaseInsensitiveDictionary<ProcedureInfo>();
    /// <summary>
    /// Kept as a list in declaration order. Dim rejects names that are already present, comparing
    /// them case-insensitively.
    /// </summary>
    private List<string> myGlobalVariables = new List<string>();

    /// <summary>
    /// Snapshot of the assemblies loaded when the module is constructed. SearchType never sees
    /// assemblies that load later.
    /// </summary>
    private Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();   // キャッシュとして利用する

    /// <summary>
    /// Reference, Constant and Import are consumed by ParseImpl itself. When any other mode is on
    /// top of the stack, each line goes through the default branch to the current procedure.
    /// </summary>
    internal enum BlockMode
    {
        Reference,
        Constant,
        Import,
        Procedure,
        If,
        DoWhile,
        Do,
        For
    }

    /// <summary>
    /// Parse is the only code here that creates instances, and it sets the global initializer
    /// before ParseImpl needs it.
    /// </summary>
    private ModuleInfo()
    {
        // 外部からインスタンスを生成させない
    }

    /// <summary>
    /// Set by Parse to the source name. Reference lines compare it case-insensitively to decide
    /// whether a module is already known.
    /// </summary>
    public string FilePath
    {
        get
        {
            return myFilePath;
        }
        set
        {
            myFilePath = value;
        }
    }

    internal IEnumerable<string> UsingNamespaces
    {
        get
        {
            return myUsingNamespaces;
        }
    }

    /// <summary>
    /// Returns the live dictionary rather than a copy, so changes made by callers show up in this
    /// module.
    /// </summary>
    internal IDictionary<string, ModuleInfo> ModRootNs
    {
        get
        {
            return myModRootNs;
        }
    }

    /// <summary>
    /// Returns a new array each call, in declaration order.
    /// </summary>
    internal string[] GetGlobalVariableNames()
    {
        return myGlobalVariables.ToArray();
    }

    internal int GetGlobalVariableCount()
    {
        return myGlobalVariables.Count;
    }

    internal ProcedureInfo GetGlobalInitializer()
    {
        return myGlobalInitializer;
    }

    internal bool HasProcedure(string routineName)
    {
        return myProcedures.ContainsKey(routineName);
    }

    /// <summary>
    /// Uses the same case-insensitive lookup as HasProcedure. Unlike HasProcedure, it throws when
    /// the name is missing instead of reporting false.
    /// </summary>
    internal ProcedureInfo GetProcedure(string routineName)
    {
        ProcedureInfo proc = null;
        if (myProcedures.TryGetValue(routineName, out proc))
        {
            return proc;
        }
        else
        {
            throw new Exception(string.Format("プロシージャ {0} が見つかりませんでした。", routineName));
        }
    }

    internal IDictionary<string, ProcedureInfo> GetProcedures()
    {
        return myProcedures;
    }

    /// <summary>
    /// Returns one slot per keyword, holding that keyword's position in tokens or -1 if it is
    /// absent. For example, with tokens "For i = 1 To 10 Step 2" and keywords ("To", "Step"), the
    /// result is [4, 6].
    /// </summary>
    internal static int[] GetIndexes(List<string> tokens, params string[] keywords)
    {
        int[] keyword_indexes = new int[keywords.Length];
        for (int i = 0; i < keyword_indexes.Length; i++)
        {
            keyword_indexes[i] = -1;
        }

        // Matching ignores case, and a keyword that occurs twice throws at once. The search costs
        // keywords times tokens comparisons.
        for (int i = 0; i < keywords.Length; i++)
        {
            for (int j = 0; j < tokens.Count; j++)
            {
                if (Util.CaseInsensitiveEquals(tokens[j], keywords[i]))
                {
                    if (keyword_indexes[i] == -1)
                    {
                        keyword_indexes[i] = j;
                    }
                    else
                    {
                        throw new Exception("構文エラー");
                    }
                }
            }
        }

        // Keywords that were found must appear in the same order as they were passed. Absent ones
        // (-1) are skipped, so "Step" may be missing, but "Step 2 To 10" throws.
        int last_index = -1;
        foreach (int index in keyword_indexes)
        {
            if (index != -1)
            {
                if (last_index < index)
                {
                    last_index = index;
                }
                else
                {
                    throw new Exception("構文エラー");
                }
            }
        }

        return keyword_indexes;
    }

    /// <summary>
    /// Called when the tokenizer meets a digit at start. Appends one token: '0', a type letter,
    /// then the value's bytes as hex in BitConverter order. It returns the index of the last
    /// character consumed, and the caller's loop moves on from there. Example: "255" becomes ulong
    /// 255, then bytes FF 00 00 00 00 00 00 00, giving "0IFF00000000000000".
    /// </summary>
    private static int EncodeNumeric(string line, int start, List<string> tokens)
    {
        // 符号反転演算子の有無を判定しておく (このあとの処理で符号反転演算子が除去されるため)
        bool inversion = false;
        // A trailing "-" counts as unary when it is the only token so far, or when it follows "(",
        // "," or an operator. Examples are "-5" at line start and "(-5". In that case the minus
        // token is later removed and its sign folded into the literal.
        if (tokens.Count >= 1 && tokens[tokens.Count - 1] == "-")
        {
            if (tokens.Count >= 2)
            {
                string prev = tokens[tokens.Count - 2];
                if (prev == "(" || prev == "," || ProcedureInfo.IsOperator(prev))
                {
                    inversion = true;
                }
                else
                {
                    inversion = false;
                }
            }
            else
            {
                inversion = true;
            }
        }

        // c2 falls back to '\0' at the end of the line, which IsSeparator treats as a separator,
        // so literals that end the line still close properly.
        char c1 = Char.ToUpperInvariant(line[start]);
        char c2 = (start < line.Length - 1) ? Char.ToUpperInvariant(line[start + 1]) : '\0';
        if (c1 == '0' && c2 == 'X')
        {
            // 16 進数の処理
            int end = -1;
            char type_char = '\0';
            for (int j = start + 2; j < line.Length; j++)
            {
                c1 = Char.ToUpperInvariant(line[j]);
                c2 = (j < line.Length - 1) ? Char.ToUpperInvariant(line[j + 1]) : '\0';
                // end holds the index of the last accepted character. A type suffix stops the scan
                // and counts only if a separator other than '.' follows it. A separator ends the
                // literal. Anything else, '.' included, sets end to -1, which makes the literal
                // invalid. "0x" with no digits also leaves end at -1.
                if (('0' <= c1 && c1 <= '9') || ('A' <= c1 && c1 <= 'F'))
                {
                    end = j;
                }
                else if (c1 == 'L' || c1 == 'I' || c1 == 'S' || c1 == 'B')
                {
                    // 整数の型サフィックス ('L', 'I', 'S', 'B') が指定された場合
                    // (数値の途中にサフィックスが来ることがあるので要注意)
                    if (c2 != '.' && IsSeparator(c2))
                    {
                        end = j;
                    }
                    else
                    {
                        end = -1;
                    }
                    type_char = c1;
                    break;
                }
                else if (c1 != '.' && IsSeparator(c1))
                {
                    break;
                }
                else
                {
                    end = -1;
                    break;
                }
            }

            // A value of -1 means the literal had no digits, ran into a bad character, or had a
            // suffix glued to more text.
            if (end != -1)
            {
                // Without a suffix, end is the last digit, so the digits span end - start - 1
                // characters. With a suffix, end is the suffix itself and is left out. Example
                // "0x1FL": start 0, end 4, length 4 - 0 - 2 = 2, giving "1F".
                string hex_literal = line.Substring(start + 2, end - start - (type_char == '\0' ? 1 : 2));
                // More than 16 hex digits overflows ulong, and Parse throws.
                ulong u64 = ulong.Parse(hex_literal, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                // Two's complement negation: 5 becomes 0xFFFFFFFFFFFFFFFB. A zero value is not
                // negated and its minus token stays in the list.
                if (inversion && u64 != 0)
                {
                    u64 = ~u64 + 1;  // Imm32 o1 = (-2147483648).ToString("X")
                    tokens.RemoveAt(tokens.Count - 1);
                }
                // Every integer token carries all 8 bytes whatever the suffix, so the result is
                // always 18 characters long.
                byte[] data = BitConverter.GetBytes(u64);

                StringBuilder buff = new StringBuilder(16);
                buff.Append(new char[] { '0', type_char == '\0' ? 'I' : type_char });
                for (int j = 0; j < data.Length; j++)
                {
                    buff.Append(data[j].ToString("X2"));
                }
                tokens.Add(buff.ToString());

                // The returned index points at the suffix when there is one, so the suffix is not
                // tokenized again as a name.
                return end;
            }
            else
            {
                throw new Exception("不正な形式の 16 進数です。");
            }
        }
        else
        {
            // fp_decimal_point switches the result to the floating-point path. Both '.' and 'E'
            // reset end to -1, so a digit must follow them: "1." and "1e" throw, while "1.5" and
            // "1e+3" pass.
            bool fp_decimal_point = false;
            bool fp_exp = false;

            // 10 進数の処理
            int end = -1;
            char type_char = '\0';
            for (int j = start; j < line.Length; j++)
            {
                c1 = Char.ToUpperInvariant(line[j]);
                c2 = (j < line.Length - 1) ? Char.ToUpperInvariant(line[j + 1]) : '\0';
                // The caller has already checked that the first character is a digit, so this
                // branch only sets end to start.
                if (end == -1)
                {
                    if ('0' <= c1 && c1 <= '9')
                    {
                        end = j;
                    }
                    else
                    {
                        break;
                    }
                }
                else if ('0' <= c1 && c1 <= '9')
                {
                    end = j;
                }
                else if (c1 == '.')
                {
                    // A second '.' throws. Since 'E' also sets fp_decimal_point, a '.' after an
                    // exponent, as in "1e5.2", is caught by the check below instead.
                    if (!fp_decimal_point)
                    {
                        fp_decimal_point = true;
                        end = -1;
                    }
                    else
                    {
                        throw new Exception("不正な形式の小数です。");
                    }
                }
                else if (c1 == 'E')
                {
                    if (!fp_exp)
                    {
                        // The sign after 'E' is skipped with j++, so it never reaches the
                        // character tests.
                        if (c2 == '+' || c2 == '-')
                        {
                            j++;
                        }
                        fp_decimal_point = true;
                        fp_exp = true;
                        end = -1;
                    }
                    else
                    {
                        throw new Exception("不正な形式の小数です。");
                    }
                }
                else if (c1 == 'L' || c1 == 'I' || c1 == 'S' || c1 == 'B')
                {
                    // Integer suffixes are rejected once a '.' or exponent has been seen, so
                    // "1.5L" throws.
                    if (!fp_decimal_point)
                    {
                        // 整数の型サフィックス ('L', 'I', 'S', 'B') が指定された場合
                        // (数値の途中にサフィックスが来ることがあるので要注意)
                        if (c2 != '.' && IsSeparator(c2))
                        {
                            end = j;
                        }
                        else
                        {
                            end = -1;
                        }
                        type_char = c1;
                        break;
                    }
                    else
                    {
                        throw new Exception("不正な形式の整数です。");
                    }
                }
                else if (c1 == 'R' || c1 == 'F' || c1 == 'D')
                {
                    // 浮動小数点の型サフィックス ('R', 'F', 'D') が指定された場合
                    // (数値の途中にサフィックスが来ることがあるので要注意)
                    if (c2 != '.' && IsSeparator(c2))
                    {
                        // A float suffix forces the float path even without a '.'. For example,
                        // "1D" is read as decimal and "2F" as float.
                        fp_decimal_point = true;
                        end = j;
                    }
                    else
                    {
                        end = -1;
                    }
                    type_char = c1;
                    break;
                }
                else if (c1 != '.' && IsSeparator(c1))
                {
                    break;
                }
                else
                {
                    end = -1;
                    break;
                }
            }

            // Letters that are not suffixes, as in "12abc", leave end at -1 and lead to an
            // exception below.
            if (end != -1)
            {
                if (!fp_decimal_point)
                {
                    // The length follows the same rule as in the hex case: "10L" has start 0 and
                    // end 2 (the 'L'), so "10" is parsed. Values above ulong's range make Parse
                    // throw.
                    ulong u64 = ulong.Parse(line.Substring(start, end - start + (type_char == '\0' ? 1 : 0)), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    if (inversion && u64 != 0)
                    {
                        u64 = ~u64 + 1;  // Imm32 o1 = (-2147483648).ToString("X")
                        tokens.RemoveAt(tokens.Count - 1);
                    }
                    byte[] data = BitConverter.GetBytes(u64);

                    StringBuilder buff = new StringBuilder(16);
                    buff.Append(new char[] { '0', type_char == '\0' ? 'I' : type_char });
                    for (int j = 0; j < data.Length; j++)
                    {
                        buff.Append(data[j].ToString("X2"));
                    }
                    tokens.Add(buff.ToString());
                }
                else
                {
                    // Decimal (D) produces 16 bytes, float (F) 4 bytes, and double (R or no
                    // suffix) 8 bytes. The hex text is therefore 32, 8 or 16 characters long after
                    // the two-letter prefix.
                    byte[] data = null;
                    StringBuilder buff = new StringBuilder(32);

                    switch (type_char)
                    {
                        case 'D':  // Fp128 oX = 1D
                            // Here type_char is 'D', so the length expression adds 0 and the
                            // suffix is cut off.
                            decimal value128 = decimal.Parse(line.Substring(start, end - start + (type_char == '\0' ? 1 : 0)), NumberStyles.Float, CultureInfo.InvariantCulture);
                            if (inversion)
                            {
                                value128 = -value128;
                            }
                            // decimal.GetBits returns four ints. Copying each in turn keeps the
                            // low-order words first in the byte stream.
                            int[] bits = decimal.GetBits(value128);
                            data = new byte[bits.Length * sizeof(int)];
                            for (int j = 0; j < bits.Length; j++)
                            {
                                // 下位ビットから先に格納されている
                                Array.Copy(BitConverter.GetBytes(bits[j]), 0, data, j * sizeof(int), sizeof(int));
                            }
                            break;
                        case 'F':  // Fp32 oX = 1.0
                            float value32 = float.Parse(line.Substring(start, end - start + (type_char == '\0' ? 1 : 0)), NumberStyles.Float, CultureInfo.InvariantCulture);
                            // Unlike the integer path, negation is applied even to zero, so "-0.0"
                            // yields negative zero and the minus token is still removed.
                            data = BitConverter.GetBytes(inversion ? -value32 : value32); 
                            break;
                        default:  // Fp64 oX = 1.0R
                            double value64 = double.Parse(line.Substring(start, end - start + (type_char == '\0' ? 1 : 0)), NumberStyles.Float, CultureInfo.InvariantCulture);
                            data = BitConverter.GetBytes(inversion ? -value64 : value64);
                            break;
                    }

                    // Without a suffix the token is tagged 'R', so later stages read it as a
                    // double.
                    buff.Append(new char[] { '0', type_char == '\0' ? 'R' : type_char });
                    for (int j = 0; j < data.Length; j++)
                    {
                        buff.Append(data[j].ToString("X2"));
                    }
                    if (inversion)
                    {
                        tokens.RemoveAt(tokens.Count - 1);
                    }
                    tokens.Add(buff.ToString());
                }

                return end;
            }
            else
            {
                // 途中で解析が終了したということは、不正な文字が見つかったか、
                // 数値の終端に達した、ということ。

                if (!fp_decimal_point)
                {
                    // Reached when the scan stopped at a bad character, or ended straight after
                    // '.', 'E' or a glued suffix.
                    throw new Exception("不正な形式の整数です。");
                }
                else
                {
                    throw new Exception("不正な形式の小数です。");
                }
            }
        }
    }

    /// <summary>
    /// start is the opening quote. A doubled quote inside the string stands for one quote
    /// character. The return value is the index of the closing quote. "{name}" inside the text is
    /// expanded into a Format call whose extra arguments are the raw names.
    /// </summary>
    private static int EncodeString(string line, int start, List<string> tokens)
    {
        int i = start;
        StringBuilder str = new StringBuilder(line.Length);
        // At a doubled quote, j moves onto the second quote, so exactly one quote is copied into
        // str.
        for (int j = start + 1; j <= line.Length - 1; j++)
        {
            if (line[j] == '\"')
            {
                if (j == line.Length - 1 || line[j + 1] != '\"')
                {
                    i = j;
                    break;
                }
                else
                {
                    j++;
                }
            }

            // A content character in the last column means no closing quote can follow, so the
            // method throws. A string that ends in an escaped quote at the end of the line throws
            // for the same reason.
            if (j < line.Length - 1)
            {
                str.Append(line[j]);
            }
            else
            {
                throw new Exception("文字列が閉じていません。");
            }
        }
        // i still equals start when the loop never found a closing quote, for example when the
        // opening quote is the last character on the line.
        if (i == start)
        {
            throw new Exception("文字列が閉じていません。");
        }

        // Second pass. Each "{name}" is replaced by a numbered placeholder and name is saved as an
        // argument. "{{" is copied as a single '{'. A '{' followed by a digit is copied as it
        // stands.
        StringBuilder unfolded = new StringBuilder(str.Length);
        int unfold = -1;
        List<string> unfold_args = new List<string>();
        for (int j = 0; j <= str.Length - 1; j++)
        {
            if (unfold == -1)
            {
                if (str[j] == '{')
                {
                    if (j < str.Length - 1)
                    {
                        if (str[j + 1] != '{')
                        {
                            // Only a non-digit after '{' starts an expansion, so an existing "{0}"
                            // passes through as plain text.
                            if (!Char.IsDigit(str[j + 1]))
                            {
                                unfold = j + 1;
                                continue;
                            }
                        }
                        else
                        {
                            // Skipping the second brace leaves j on it, and the append below then
                            // copies a single '{'.
                            j++;
                        }
                    }
                    else
                    {
                        throw new Exception("展開のかっこが閉じていません。");
                    }
                }

                unfolded.Append(str[j]);
            }
            else
            {
                if (str[j] == '}')
                {
                    // An empty "{}" has its '}' at position unfold itself, so the method throws
                    // instead of creating an empty argument.
                    if (j >= unfold + 1)
                    {
                        // The argument is the raw text between the braces. It becomes one token
                        // and is not split further.
                        unfold_args.Add(str.ToString(unfold, j - unfold));
                        unfold = -1;

                        unfolded.Append('{');
                        // Placeholders are numbered from 1, because Count is read after the Add.
                        // Example: "Hi {name}!" becomes Format ( "Hi {1}!" , name ).
                        unfolded.Append(unfold_args.Count.ToString());
                        unfolded.Append('}');
                    }
                    else
                    {
                        throw new Exception("展開する変数が指定されていません。");
                    }
                }
            }
        }

        // A '{' that opened an expansion without a closing '}' leaves unfold set and throws below.
        if (unfold == -1)
        {
            if (unfold_args.Count > 0)
            {
                tokens.Add("Format");
                tokens.Add("(");
            }

            StringBuilder buff = new StringBuilder();
            // Each char is written as its two BitConverter bytes, four hex digits per character.
            // An empty string becomes just "0T".
            buff.Append(new char[] { '0', 'T' });
            foreach (char c in unfolded.ToString().ToCharArray())
            {
                byte[] data = BitConverter.GetBytes(c);
                buff.Append(data[0].ToString("X2"));
                buff.Append(data[1].ToString("X2"));
            }
            tokens.Add(buff.ToString());

            if (unfold_args.Count > 0)
            {
                // Arguments are added as "," name pairs after the encoded format string, and a ")"
                // closes the Format call.
                foreach (string unfold_arg in unfold_args)
                {
                    tokens.Add(",");
                    tokens.Add(unfold_arg);
                }
                tokens.Add(")");
            }
        }
        else
        {
            throw new Exception("展開のかっこが閉じていません。");
        }

        // Returning the closing quote's index lets the tokenizer's loop continue with the next
        // character.
        return i;
    }

    /// <summary>
    /// Reverses the "0T" encoding from EncodeString: the two-letter prefix is skipped, hex pairs
    /// become bytes, and each byte pair becomes one char. On the same machine, "0T4100" gives bytes
    /// 41 00, which is 'A'.
    /// </summary>
    private static string DecodeString(string token)
    {
        // The token length minus the two-letter prefix, halved, is the byte count. For example,
        // "0T4100" gives 6 / 2 - 1 = 2 bytes.
        byte[] data = new byte[token.Length / 2 - 1];
        for (int i = 2; i < token.Length; i += 2)
        {
            data[i / 2 - 1] = byte.Parse(token.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        StringBuilder buff = new StringBuilder(token.Length / 2 - 1);
        for (int i = 0; i < data.Length; i += 2)
        {
            buff.Append(BitConverter.ToChar(data, i));
        }
        return buff.ToString();
    }

    /// <summary>
    /// Characters that always form their own tokens. '.' is listed so that "a.b" splits into a, .,
    /// b. Digits reach EncodeNumeric before this check, so decimal points in numbers are not split.
    /// </summary>
    private static char[] symbolic_chars = {
        '+', '-', '*', '/', '%',
        '=', '<', '>', '(', ')',
        '[', ']', '{', '}', ',',
        '.'
    };

    private static bool IsSymbol(Char c)
    {
        return (Array.IndexOf(symbolic_chars, c) != -1);
    }

    internal ModuleInfo[] GetReferences()
    {
        return myRefMods.ToArray();
    }

    /// <summary>
    /// Decides where a numeric literal or type suffix may end. It covers whitespace, the comment
    /// quote, the end of line ('\0') and every symbol character. The number scanners exclude '.'
    /// separately.
    /// </summary>
    private static bool IsSeparator(char c)
    {
        if (Char.IsWhiteSpace(c))
        {
            return true;
        }

        switch (c)
        {
            case '\0': // 文字列の終端は区切り扱いとする
            case '%':
            case '\'':
            case '(':
            case ')':
            case '*':
            case '+':
            case ',':
            case '-':
            case '.':
            case '/':
            case '<':
            case '=':
            case '>':
            case '[':
            case ']':
            case '{':
            case '}':
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Assemblies are searched in order. In each one the bare name is tried first,
    /// case-insensitively and without throwing, then each namespace prefix. The first hit wins, so
    /// assembly order counts for more than namespace order. Returns null when nothing matches.
    /// </summary>
    private Type SearchType(string type_name)
    {
        Type type = null;
        for (int i = 0; i < asms.Length; i++)
        {
            type = asms[i].GetType(type_name, false, true);
            if (type != null)
            {
                return type;
            }
            else
            {
                foreach (string ns in myUsingNamespaces)
                {
                    type = asms[i].GetType(ns + "." + type_name, false, true);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
        }
        return type;
    }

    /// <summary>
    /// Rewrites the list in place in three passes and returns the same list. The passes are bracket
    /// sugar, then constants and imports, then dotted type names.
    /// </summary>
    internal List<string> ExpandAlias(ProcedureInfo proc, List<string> tokens)
    {
        // The index moves past inserted tokens by hand, so tokens that were just inserted are not
        // examined again.
        for (int i = 0; i < tokens.Count; )
        {
            // "[" where an expression begins (line start, "(", "," or an operator) becomes
            // "GetElement (". Otherwise it indexes the value before it: a[1] becomes a . Default (
            // 1 ).
            if (tokens[i] == "[")
            {
                tokens[i] = "(";

                if (i > 0)
                {
                    string prev = tokens[i - 1];
                    if (prev == "(" || prev == "," || ProcedureInfo.IsOperator(prev))
                    {
                        tokens.Insert(i, "GetElement");
                        i += 2;
                    }
                    else
                    {
                        // Both inserts use position i, so the order ends up ".", "Default", "(",
                        // and i += 3 skips all three.
                        tokens.Insert(i, "Default");
                        tokens.Insert(i, ".");
                        i += 3;
                    }
                }
                else
                {
                    tokens.Insert(i, "GetElement");
                    i += 2;
                }
            }
            else if (tokens[i] == "]")
            {
                tokens[i] = ")";
                i++;
            }
            else if (tokens[i] == "{")
            {
                // Braces build a list: {1, 2} becomes CreateList ( 1 , 2 ).
                tokens[i] = "(";
                tokens.Insert(i, "CreateList");
                i += 2;
            }
            else if (tokens[i] == "}")
            {
                tokens[i] = ")";
                i++;
            }
            else
            {
                i++;
            }
        }

        for (int i = 0; i < tokens.Count; i++)
        {
            string constant = null;
            // A triple "Group . Name" whose group and name are both known is collapsed into the
            // stored literal. i is moved back two places so it points at the replacement.
            if (i >= 2 && tokens[i - 1] == "." && myConstants.ContainsKey(tokens[i - 2]) && myConstants[tokens[i - 2]].TryGetValue(tokens[i], out constant))
            {
                tokens.RemoveRange(i - 2, 2);
                i -= 2;
                tokens[i] = constant;
            }
            else
            {
                string[] target;
                if (myImports.TryGetValue(tokens[i], out target))
                {
                    tokens.RemoveAt(i);
                    tokens.InsertRange(i, target);
                    // Skips the spliced tokens so a replacement is not scanned again for aliases.
                    // The loop's own i++ makes up for the -1.
                    i += target.Length - 1;
                }
            }
        }

        // True where an expression may begin: at the start and after "(", ",", or any operator
        // except ".". Only at these positions is a token tried as a type name.
        bool mayBeTypeName = true;
        for (int i = 0; i < tokens.Count; )
        {
            if (mayBeTypeName)
            {
                string t = tokens[i];
                // Closing parens, operators and tokens that ProcedureInfo.IsValue accepts are
                // passed over without a type lookup.
                if (t == ")" || ProcedureInfo.IsOperator(t) || proc.IsValue(t))
                {
                    i++;
                    mayBeTypeName = t == "(" || t == "," || (t != "." && ProcedureInfo.IsOperator(t));
                    continue;
                }

                // Resolution tries longer dotted names until one misses after an earlier hit.
                // Example: System . Text . StringBuilder . Append misses twice, hits on
                // "System.Text.StringBuilder", misses on adding Append and breaks, which leaves
                // last_hit_index on StringBuilder.
                Type type = SearchType(t);
                int last_hit_index = i;
                for (; last_hit_index < tokens.Count - 2 && tokens[last_hit_index + 1] == "."; last_hit_index += 2)
                {
                    t = t + "." + tokens[last_hit_index + 2];
                    Type type2 = SearchType(t);
                    if (type2 != null)
                    {
                        type = type2;
                    }
                    else
                    {
                        // Before the first hit, misses are allowed, because namespace parts such
                        // as "System.Text" are not types on their own.
                        if (type != null)
                        {
                            break;
                        }
                    }
                }

                if (type != null)
                {
                    if (last_hit_index > i)
                    {
                        tokens.RemoveRange(i, last_hit_index - i + 1);
                        // The resolved chain is replaced by one token holding the type's FullName.
                        // The tokens after it, such as ". Append", stay where they were.
                        tokens.Insert(i, type.FullName);
                    }
                    else
                    {
                        tokens[i] = type.FullName;
                    }
                    // Skips the type name, the following "." and the member name. If the type was
                    // the last token, this simply ends the loop.
                    i += 3;
                }
                else
                {
                    // An unresolved name followed by a dot is joined with the next token only. For
                    // example, obj . Method becomes "obj.Method", and later links of the chain
                    // stay separate.
                    if (i < tokens.Count - 2 && tokens[i + 1] == ".")
                    {
                        tokens[i] = tokens[i] + "." + tokens[i + 2];
                        tokens.RemoveRange(i + 1, 2);
                        i++;
                    }
                    else
                    {
                        // This branch runs only when no dot follows, so last_hit_index still
                        // equals i and the scan moves one token on.
                        i = last_hit_index + 1;
                    }
                }

                mayBeTypeName = false;
            }
            else
            {
                string p = tokens[i++];
                mayBeTypeName = (p == "(" || p == "," || (p != "." && ProcedureInfo.IsOperator(p)));
            }
        }

        return tokens;
    }

    /// <summary>
    /// lineNumber is passed by ref so that Parse can report the line reached when an exception
    /// escapes. readerGetter is passed on to nested parses that Reference lines start.
    /// </summary>
    private void ParseImpl(StreamReader reader, Converter<string, StreamReader> readerGetter, ref int lineNumber)
    {
        // Counts continuation lines read with "_". They are added to lineNumber only after the
        // joined statement is handled, so debug marks and errors use the statement's first
        // physical line.
        int fixedLnNum = 0;

        // Block stack shared with ProcedureInfo.ParseStatement. It must be empty again when the
        // file ends.
        Stack<BlockMode> mode = new Stack<BlockMode>();
        // When an If block's End arrives, its labels are popped until a null entry appears. Each
        // If therefore needs a null below its labels, otherwise labels from an enclosing If would
        // be marked too, or popping an empty stack would throw.
        Stack<string> ifLbls = new Stack<string>();
        List<string> doLabels = new List<string>();
        List<string> forLabels = new List<string>();
        List<string> forVariables = new List<string>();
        ProcedureInfo curRoutine = null;
        string globalConstName = null;

        List<string> tokens = new List<string>(32);
        // The loop header adds the continuation count to lineNumber and resets it before reading
        // the next line.
        for (string line = reader.ReadLine(); line != null; lineNumber += fixedLnNum, fixedLnNum = 0, line = reader.ReadLine())
        {
            lineNumber++;

            if (curRoutine != null)
            {
                // Every physical line read while a procedure is open emits a DBG mark, blank and
                // comment lines included, before any tokenizing.
                curRoutine.Emit(Opcodes.DBG, 0, new object[] { lineNumber });
            }

            tokens.Clear();
            // Open brackets on a stack: 0 for (), 1 for [] and 2 for {}. A closing bracket must
            // match the top entry. The stack survives "_" continuations but not the end of a
            // logical line.
            Stack<int> paren = new Stack<int>(16);
            for (int i = 0; i < line.Length; i++)
            {
                char c1 = line[i];
                char c2 = (i < line.Length - 1) ? line[i + 1] : '\0';
                // A quote inside a string literal never gets here, because EncodeString consumes
                // the whole string first.
                if (c1 == '\'')
                {
                    break;  // segments of comments are ignored
                }
                else if (c1 == '"')
                {
                    // Both encoders return the index of their last character. The for loop's i++
                    // then moves past it.
                    i = EncodeString(line, i, tokens);
                }
                else if ('0' <= c1 && c1 <= '9')
                {
                    i = EncodeNumeric(line, i, tokens);
                }
                else if (c1 == '_' && i == line.Length - 1 && i > 0 && Char.IsWhiteSpace(line[i - 1]))
                {
                    // 行を連結する場合
                    string next_line = reader.ReadLine();
                    // "_" continues the line only when it is the last character and follows
                    // whitespace. The tokens gathered so far are kept, and scanning restarts on
                    // the new line. An empty or missing next line throws.
                    if (next_line != null && next_line.Length > 0)
                    {
                        line = next_line;  // 次の行を解析するので line を置き換える
                        i = -1;
                        fixedLnNum++;
                    }
                    else
                    {
                        throw new Exception("連結する行がありません。");
                    }
                }
                else if (IsSymbol(c1))
                {
                    // Opening and closing brackets are checked against the paren stack, so mixing
                    // kinds, as in "(]", throws at once.
                    switch (c1)
                    {
                        case '(':
                            paren.Push(0);
                            tokens.Add("(");
                            break;
                        case ')':
                            if (paren.Count > 0 && paren.Pop() == 0)
                            {
                                tokens.Add(")");
                            }
                            else
                            {
                                throw new Exception("'( )' が一致しません。");
                            }
                            break;
                        case '[':
                            paren.Push(1);
                            tokens.Add("[");
                            break;
                        case ']':
                            if (paren.Count > 0 && paren.Pop() == 1)
                            {
                                tokens.Add("]");
                            }
                            else
                            {
                                throw new Exception("'[ ]' が一致しません。");
                            }
                            break;
                        case '{':
                            paren.Push(2);
                            tokens.Add("{");
                            break;
                        case '}':
                            if (paren.Count > 0 && paren.Pop() == 2)
                            {
                                tokens.Add("}");
                            }
                            else
                            {
                                throw new Exception("'{ }' が一致しません。");
                            }
                            break;

                        case ',':
                        case '.':
                        case '=':
                            tokens.Add(c1.ToString());
                            break;

                        case '+':
                        case '-':
                        case '*':
                        case '/':
                        case '%':
                            // Arithmetic operators followed by '=' become compound assignment
                            // tokens such as "+=". A lone "=" stays one token, so "==" becomes two
                            // "=" tokens.
                            if (c2 != '=')
                            {
                                tokens.Add(c1.ToString());
                            }
                            else
                            {
                                tokens.Add(new string(new char[] { c1, '=' }));
                                i++;
                            }
                            break;

                        // Longest match wins: "<<=", then "<<", "<=", "<>", and "<" last. The
                        // three-character check guards against reading past the end of the line.
                        case '<':
                            if (c2 != '=')
                            {
                                if (c2 != '<')
                                {
                                    if (c2 != '>')
                                    {
                                        tokens.Add("<");
                                    }
                                    else
                                    {
                                        tokens.Add("<>");
                                        i++;
                                    }
                                }
                                else
                                {
                                    if (i < line.Length - 2 && line[i + 2] == '=')
                                    {
                                        tokens.Add("<<=");
                                        i += 2;
                                    }
                                    else
                                    {
                                        tokens.Add("<<");
                                        i++;
                                    }
                                }
                            }
                            else
                            {
                                tokens.Add("<=");
                                i++;
                            }
                            break;

                        case '>':
                            if (c2 != '=')
                            {
                                if (c2 != '>')
                                {
                                    tokens.Add(">");
                                }
                                else
                                {
                                    if (i < line.Length - 2 && line[i + 2] == '=')
                                    {
                                        tokens.Add(">>=");
                                        i += 2;
                                    }
                                    else
                                    {
                                        tokens.Add(">>");
                                        i++;
                                    }
                                }
                            }
                            else
                            {
                                tokens.Add(">=");
                                i++;
                            }
                            break;
                    }
                }
                else if (!Char.IsWhiteSpace(c1))
                {
                    // A name runs until a symbol, whitespace or a comment quote. ':' is not a stop
                    // character, so "label:" stays one token, which the label check below depends
                    // on.
                    int j = i + 1;
                    for (; j < line.Length; j++)
                    {
                        c2 = line[j];
                        if (IsSymbol(c2) || Char.IsWhiteSpace(line[j]))
                        {
                            tokens.Add(line.Substring(i, j - i));
                            i = j - 1;
                            break;
                        }
                        else if (c2 == '\'')
                        {
                            tokens.Add(line.Substring(i, j - i));
                            i = j - 1;
                            break;
                        }
                    }
                    // The name reached the end of the line, so the rest of the line becomes the
                    // last token.
                    if (j == line.Length)
                    {
                        tokens.Add(line.Substring(i, line.Length - i));
                        break;
                    }
                }
            }

            // Brackets must close on the same logical line.
            if (paren.Count > 0)
            {
                throw new Exception("括弧が一致しません。");
            }

            if (tokens.Count == 0)
            {
                continue;  // 解析するトークンがなければ次の行へ
            }

            // Inside a block, the mode on top of the stack decides what the line means. "End" pops
            // the current mode. Every branch finishes this line here.
            if (mode.Count > 0)
            {
                switch (mode.Peek())
                {
                    case BlockMode.Reference:
                        if (!Util.CaseInsensitiveEquals(tokens[0], "End"))
                        {
                            string id = null;
                            string ns = null;
                            // "id = path" also registers an alias. The path tokens are joined with
                            // no spaces, so lib / a . txt becomes "lib/a.txt".
                            if (tokens.Count >= 3 && tokens[1] == "=")
                            {
                                id = tokens[0];
                                ns = string.Concat(tokens.GetRange(2, tokens.Count - 2).ToArray());

                            }
                            else
                            {
                                ns = string.Concat(tokens.ToArray());
                            }

                            ModuleInfo refMod = null;
                            // Matching by FilePath also finds ancestors that were passed down,
                            // which stops a reference cycle from being parsed twice.
                            foreach (ModuleInfo mod in myRefMods)
                            {
                                if (Util.CaseInsensitiveEquals(mod.FilePath, ns))
                                {
                                    refMod = mod;
                                    break;
                                }
                            }

                            if (refMod == null)
                            {
                                // The nested module gets this module's known references plus this
                                // module. A cycle back to any of them reuses the existing object.
                                List<ModuleInfo> known = new List<ModuleInfo>(myRefMods);
                                known.Add(this);  // 解析中のモジュールも参照先から見つかるようにする
                                refMod = Parse(readerGetter, ns, known.ToArray());
                                myRefMods.Add(refMod);
                            }
                            if (id != null)
                            {
                                myModRootNs.Add(id, refMod);
                            }

                            // Every constant group of the referenced module is copied into a new
                            // dictionary here. A group with the same name overwrites the local
                            // one.
                            foreach (KeyValuePair<string, Dictionary<string, string>> constBlock in refMod.myConstants)
                            {
                                myConstants[constBlock.Key] = CollectionUtil.CreateCaseInsensitiveDictionary(constBlock.Value);
                            }

                            continue;  // 次の行へ
                        }
                        else
                        {
                            mode.Pop();
                        }
                        break;
                    case BlockMode.Constant:
                        if (!Util.CaseInsensitiveEquals(tokens[0], "End"))
                        {
                            // A constant must be exactly "Name = literal". The value must begin
                            // with '0', and only the encoded literals from EncodeNumeric and
                            // EncodeString do, so names and expressions are rejected. A repeated
                            // name throws from Add.
                            if (tokens.Count == 3 && tokens[1] == "=" && tokens[2][0] == '0')
                            {
                                string val = tokens[tokens.Count - 1];
                                myConstants[globalConstName].Add(tokens[0], val);
                                continue;  // 次の行へ
                            }
                            else
                            {
                                throw new Exception("定数の宣言が不正です。");
                            }
                        }
                        else
                        {
                            mode.Pop();
                        }
                        break;
                    case BlockMode.Import:
                        if (!Util.CaseInsensitiveEquals(tokens[0], "End"))
                        {
                            // "alias = tokens" records a token replacement. Any other line is
                            // joined into a namespace, so "System . Text" becomes "System.Text".
                            if (tokens.Count >= 3 && tokens[1] == "=")
                            {
                                myImports.Add(tokens[0], tokens.GetRange(2, tokens.Count - 2).ToArray());
                            }
                            else
                            {
                                myUsingNamespaces.Add(string.Concat(tokens.ToArray()));
                            }
                            continue;  // 次の行へ
                        }
                        else
                        {
                            mode.Pop();
                        }
                        break;
                    default:
                        // Covers the procedure and control-flow modes. A leading "name:" defines a
                        // label in the current routine, and what remains of the line goes to
                        // ParseStatement.
                        if (!Util.CaseInsensitiveEquals(tokens[0], "End"))
                        {
                            if (tokens[0].EndsWith(":"))
                            {
                                curRoutine.DefineLabel(tokens[0].Substring(0, tokens[0].Length - 1), true);
                                tokens.RemoveAt(0);
                            }

                            if (tokens.Count > 0)
                            {
                                curRoutine.ParseStatement(tokens, mode, ifLbls, doLabels, forLabels, forVariables);
                            }
                            continue;  // 次の行へ
                        }
                        else
                        {
                            // End closes Procedure and If blocks directly. For DoWhile, Do and For
                            // it throws, saying that block is still open.
                            switch (mode.Pop())
                            {
                                // Each procedure ends with a return address placeholder and RET 1,
                                // and curRoutine is cleared so that DBG marks stop.
                                case BlockMode.Procedure:
                                    curRoutine.Emit(Opcodes.LDI, null);		// retadr
                                    curRoutine.Emit(Opcodes.RET, 1);
                                    curRoutine = null;
                                    break;

                                case BlockMode.If:
                                    // Labels are marked until the null separator is popped, which
                                    // also removes the separator from the stack.
                                    string l = ifLbls.Pop();
                                    do
                                    {
                                        curRoutine.MarkLabel(l);
                                        l = ifLbls.Pop();
                                    } while (l != null);
                                    break;

                                case BlockMode.DoWhile:
                                    throw new Exception("Do-While が閉じていません。");

                                case BlockMode.Do:
                                    throw new Exception("Do が閉じていません。");

                                case BlockMode.For:
                                    throw new Exception("For が閉じていません。");

                                default:
                                    throw new Exception("不正な End です。");
                            }
                        }
                        continue;  // 次の行へ
                }
                continue;  // 次の行へ
            }

            // At top level only these keywords are accepted. Anything else, a stray "End"
            // included, throws.
            if (Util.CaseInsensitiveEquals(tokens[0], "Reference"))
            {
                mode.Push(BlockMode.Reference);
            }
            else if (Util.CaseInsensitiveEquals(tokens[0], "Constant"))
            {
                // "Constant Name" opens a group. Reopening an existing group adds to it.
                if (tokens.Count == 2 && tokens[1].Length > 0)
                {
                    globalConstName = tokens[1];
                    if (!myConstants.ContainsKey(globalConstName))
                    {
                        myConstants.Add(globalConstName, CollectionUtil.CreateCaseInsensitiveDictionary<string>());
                    }
                    mode.Push(BlockMode.Constant);
                }
                else
                {
                    throw new Exception("定数ブロックの宣言が不正です。");
                }
            }
            else if (Util.CaseInsensitiveEquals(tokens[0], "Import"))
            {
                mode.Push(BlockMode.Import);
            }
            else if (Util.CaseInsensitiveEquals(tokens[0], "Procedure"))
            {
                // Accepts "Procedure name" or "Procedure name ( ... )". "Procedure f()" has 4
                // tokens and gets no arguments.
                if (tokens.Count == 2 || (tokens.Count >= 4 && tokens[2] == "(" && tokens[tokens.Count - 1] == ")"))
                {
                    string name = tokens[1];
                    if (!myProcedures.ContainsKey(name))
                    {
                        List<string> argv = new List<string>();
                        // Arguments sit at every second index from 3, and each must be followed by
                        // "," or ")". For "f ( a , b )", a is at 3 with "," at 4, and b is at 5
                        // with ")" at 6. "f ( a b )" throws.
                        for (int i = 3; i <= tokens.Count - 2; i += 2)
                        {
                            argv.Add(tokens[i]);
                            if (tokens[i + 1] != ")" && tokens[i + 1] != ",")
                            {
                                throw new Exception("引数の指定に誤りがあります。");
                            }
                        }
                        // Setting curRoutine makes the following lines emit DBG marks and be
                        // compiled into this procedure.
                        curRoutine = new ProcedureInfo(this, name, argv.ToArray());
                        myProcedures.Add(name, curRoutine);
                        mode.Push(BlockMode.Procedure);
                    }
                    else
                    {
                        throw new Exception(string.Format("プロシージャ {0} は既に存在しています。", name));
                    }
                }
                else
                {
                    throw new Exception("プロシージャの宣言が不正です。");
                }
            }
            else if (Util.CaseInsensitiveEquals(tokens[0], "Dim"))
            {
                // Anything after the name other than "=" is ignored, so "Dim x y" declares only x.
                if (tokens.Count > 1)
                {
                    string globalVarName = tokens[1];
                    for (int i = 0; i < myGlobalVariables.Count; i++)
                    {
                        if (Util.CaseInsensitiveEquals(myGlobalVariables[i], globalVarName))
                        {
                            throw new Exception("同じ名前を持つグローバル変数が既に宣言されています。");
                        }
                    }

                    if (tokens.Count > 2 && tokens[2] == "=")
                    {
                        // The expression is compiled into the initializer first. The name is added
                        // to the list just before EmitStore is called with it.
                        if (tokens.Count > 3)
                        {
                            // とりあえずグローバル変数に積んでおいてから
                            myGlobalInitializer.ParseCondition(tokens.GetRange(3, tokens.Count - 3));
                            // 格納する
                            myGlobalVariables.Add(globalVarName);
                            myGlobalInitializer.EmitStore(globalVarName);
                        }
                        else
                        {
                            throw new Exception("代入する値がありません。");
                        }
                    }
                    else
                    {
                        myGlobalVariables.Add(globalVarName);
                    }
                }
                else
                {
                    throw new Exception("変数名がありません。");
                }
            }
            else
            {
                throw new Exception("ブロックを識別できません。");
            }
        }

        // Reaching end of file with any block open throws. Otherwise the initializer returns with
        // RET 0, while procedures use RET 1.
        if (mode.Count > 0)
        {
            throw new Exception("ブロックが閉じていません。");
        }
        else
        {
            myGlobalInitializer.Emit(Opcodes.LDI, null);	// retadr
            myGlobalInitializer.Emit(Opcodes.RET, 0);
            myGlobalInitializer.RestoreStrings();  // コンパイルの後処理

            // RestoreStrings runs on the initializer and on every procedure once, after all lines
            // are parsed.
            foreach (ProcedureInfo proc in myProcedures.Values)
            {
                proc.RestoreStrings();  // コンパイルの後処理
            }
        }
    }

    private static ModuleInfo Parse(Converter<string, StreamReader> readerGetter, string source, ModuleInfo[] ref_of_root)
    {
        // The module gets its path and initializer before ParseImpl runs, because Dim lines emit
        // into the initializer.
        ModuleInfo mod = new ModuleInfo();
        mod.FilePath = source;
        mod.myGlobalInitializer = new ProcedureInfo(mod, "!init", new string[0]);
        if (ref_of_root != null)
        {
            // Passing the parent's known modules lets Reference lines in this source reuse them.
            // Modules it loads itself go only into its own list.
            mod.myRefMods.AddRange(ref_of_root);
        }
        int lineNumber = 0;
        // The reader comes from the caller's converter and is disposed when parsing ends. An
        // exception from readerGetter itself happens outside the try and is not wrapped.
        using (System.IO.StreamReader reader = readerGetter(source))
        {
            try
            {
                mod.ParseImpl(reader, readerGetter, ref lineNumber);
            }
            catch (Exception ex)
            {
                // 経過表示に使うデバッグ用文字列を構築する
                System.Text.StringBuilder buff = new System.Text.StringBuilder(256);
                buff.AppendLine("スクリプトを解析中にエラーが発生しました。");
                buff.Append("詳細:");
                buff.AppendLine(ex.Message);
                buff.Append("ファイル:");
                buff.AppendLine(source);
                buff.Append("行:");
                buff.AppendLine(lineNumber.ToString());
                System.Diagnostics.Trace.Write(buff.ToString());

                // The new message names the file and line and wraps the original exception. A
                // failure deep in a chain of references nests one message per file, each reporting
                // the line where it stopped.
                throw new Exception(buff.ToString(), ex);
            }
        }
        return mod;
    }

    /// <summary>
    /// Entry point for a root source: it starts with no known modules, so referenced files are
    /// found only through its own Reference blocks.
    /// </summary>
    public static ModuleInfo Parse(Converter<string, StreamReader> readerGetter, string source)
    {
        return Parse(readerGetter, source, null);
    }
}
