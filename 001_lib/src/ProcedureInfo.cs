/*
 * Compiles one script procedure into a list of ScriptCommand instructions for a stack-style
 * machine, then finalises that list. Statements arrive as token lists: ParseStatement handles
 * block and loop keywords with generated labels. ParseExpression and ParseCondition first rewrite
 * infix operators into prefix calls by precedence (OpToFunc), then emit loads, calls and opcodes
 * from that prefix form (ParseFunc). Variable names become local, argument or global slots at emit
 * time, while literals and other names stay as raw text on LDI lines. RestoreStrings runs after
 * emission: it decodes that text, resolves procedure and type names, fuses loads into operators,
 * drops blanked lines and turns label names into final indices.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;

/// <summary>
/// Holds the compile state of one procedure: the instruction list, its labels and its local names,
/// with the owning ModuleInfo consulted for globals, procedures and referenced modules.
/// </summary>
internal class ProcedureInfo
{
    private ModuleInfo myModule;
    private string myName;
    /// <summary>
    /// Argument names; a name's position in this array is the slot number used by LDA and STA.
    /// </summary>
    private string[] myArgumentNames;
    /// <summary>
    /// Maps a label name to an instruction position: the line count at the moment the label was
    /// marked, or -1 while it is defined but not yet marked. RestoreStrings maps these positions to
    /// final indices.
    /// </summary>
    private Dictionary<string, int> myLabels = CollectionUtil.CreateCaseInsensitiveDictionary<int>(16);
    /// <summary>
    /// Declared local names; a name's position in the list is the slot number used by LDL and STL.
    /// Entries are never removed, so slot numbers stay stable while the procedure is compiled.
    /// </summary>
    private List<string> myLocalDataNames = new List<string>();
    private int myInnerLabelCount = 0;
    /// <summary>
    /// The emitted instructions, exposed through Lines and edited in place by RestoreStrings.
    /// </summary>
    private List<ScriptCommand> myLines = new List<ScriptCommand>(128);

    public List<ScriptCommand> Lines
    {
        get
        {
            return myLines;
        }
    }

    /// <summary>
    /// Wraps identifier text taken from an LDI line, so later steps can tell a name (tested with
    /// "is SpecialString") from an ordinary string value such as a decoded text literal. The last
    /// step of RestoreStrings turns each one back into a string or into a Type.
    /// </summary>
    private class SpecialString
    {
        private string v;

        public SpecialString(string value)
        {
            this.v = value;
        }

        public override string ToString()
        {
            return this.v;
        }
    }

    public ProcedureInfo(ModuleInfo space, string name, string[] args)
    {
        this.myModule = space;
        this.myName = name;
        this.myArgumentNames = args;
    }

    /// <summary>
    /// Finalises the emitted lines in four passes whose order matters: decode LDI text and resolve
    /// names, fuse loads into the following operator, remove NOP lines, then resolve jumps and
    /// normalise the argument slots. Lines inserted or removed along the way are recorded in
    /// indexTranslation, so label positions recorded during emission still reach the right lines
    /// afterwards.
    /// </summary>
    public void RestoreStrings()
    {
        // Snapshot of the loaded assemblies, used for case-insensitive type lookup; only types in
        // assemblies already loaded at this point can be found.
        Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();

        // Maps a label position recorded during emission to its current line index, starting as
        // the identity. It covers positions up to the line count, which a label marked after the
        // last line uses. Example: a label recorded at 5 with one line removed at index 2 ends up
        // mapped to 4.
        int[] indexTranslation = new int[myLines.Count * 2];
        for (int i = 0; i < indexTranslation.Length; i++)
        {
            indexTranslation[i] = i;
        }


        // First pass: decode literals and resolve names. The index may be advanced past lines that
        // this pass inserts or rewrites.
        for (int i = 0; i < myLines.Count; i++)
        {
            ScriptCommand line = myLines[i];

            // Convert.ToString yields an empty string for a null argument, so lines without an
            // argument fail the test below and are left alone.
            string arg1 = Convert.ToString(line.Argument1);
            if (arg1 != null && arg1.Length > 0) 
            {

                // The member-access rewrite in Op2ToFunc appends a dot to member names. EmitLoad
                // compares whole tokens, so the dot keeps those names from matching variables and
                // leaves them as LDI text. It is stripped here.
                if (arg1.EndsWith("."))
                {
                    arg1 = arg1.Substring(0, arg1.Length - 1);
                }

                switch (line.Opcode)
                {
                    case Opcodes.LDI:
                        // Text beginning with '0' is an encoded literal: a type letter at index 1
                        // followed by pairs of hex digits, one pair per byte. Example: "0B7F"
                        // gives 4 / 2 - 1 = 1 byte, parsed from "7F" as 127, and the 'B' case
                        // stores that byte.
                        if (arg1.Length >= 2 && arg1[0] == '0')
                        {
                            // Byte count: two header characters, then two hex digits per byte. A
                            // 10-character text gives 10 / 2 - 1 = 4 bytes, filled at j = 2, 4, 6
                            // and 8 into indexes 0 to 3.
                            byte[] bytes = new byte[arg1.Length / 2 - 1];
                            for (int j = 2; j < arg1.Length; j += 2)
                            {
                                bytes[j / 2 - 1] = byte.Parse(arg1.Substring(j, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                            }

                            // The type letter selects a BitConverter reading of the bytes, so byte
                            // order follows the machine's endianness; a letter not listed leaves
                            // the text unchanged.
                            switch (arg1[1])
                            {
                                case 'L':
                                    line.Argument1 = BitConverter.ToInt64(bytes, 0);
                                    break;
                                case 'I':
                                    line.Argument1 = BitConverter.ToInt32(bytes, 0);
                                    break;
                                case 'S':
                                    line.Argument1 = BitConverter.ToInt16(bytes, 0);
                                    break;
                                case 'B':
                                    line.Argument1 = bytes[0];
                                    break;
                                case 'R':
                                    line.Argument1 = BitConverter.ToDouble(bytes, 0);
                                    break;
                                case 'F':
                                    line.Argument1 = BitConverter.ToSingle(bytes, 0);
                                    break;
                                // 'D' reads four Int32 values at byte offsets 0, 4, 8 and 12 and
                                // passes them as the four internal parts that the decimal(int[])
                                // constructor takes, so it needs 16 bytes.
                                case 'D':
                                    int[] decData = new int[4];
                                    for (int j = 0; j < decData.Length; j++)
                                    {
                                        decData[j] = BitConverter.ToInt32(bytes, j * 4);
                                    }
                                    line.Argument1 = new decimal(decData);
                                    break;
                                // 'T' reads one UTF-16 char from each pair of bytes and joins them
                                // into a string value, which is a plain string rather than a
                                // SpecialString.
                                case 'T':
                                    StringBuilder builder = new StringBuilder(arg1.Length / 2 - 1);
                                    for (int j = 0; j < bytes.Length; j += 2)
                                    {
                                        builder.Append(BitConverter.ToChar(bytes, j));
                                    }
                                    line.Argument1 = builder.ToString();
                                    break;
                            }
                        }
                        else if (Util.CaseInsensitiveEquals(arg1, "True"))
                        {
                            line.Argument1 = true;
                        }
                        else if (Util.CaseInsensitiveEquals(arg1, "False"))
                        {
                            line.Argument1 = false;
                        }
                        else if (Util.CaseInsensitiveEquals(arg1, "Nothing"))
                        {
                            // True, False and Nothing are matched case-insensitively; Nothing
                            // becomes a null argument, which the final pass moves into Argument2.
                            line.Argument1 = null;
                        }
                        else if (Util.CaseInsensitiveEquals(arg1, "Infinity"))
                        {
                            // Infinity directly followed by NEG is folded: this line is blanked,
                            // the NEG line becomes a load of negative infinity, and i++ skips that
                            // line so it is not processed again.
                            if (myLines[i + 1].Opcode != Opcodes.NEG)
                            {
                                line.Argument1 = double.PositiveInfinity;
                            }
                            else
                            {
                                myLines[i] = new ScriptCommand();
                                myLines[i + 1] = new ScriptCommand(Opcodes.LDI, double.NegativeInfinity);
                                i++;
                            }
                        }
                        else if (Util.CaseInsensitiveEquals(arg1, "NaN"))
                        {
                            line.Argument1 = double.NaN;
                        }
                        else
                        {
                            // Any other text is an identifier. asSpecialString is set when it
                            // names a procedure: "ns.name" is looked up under that root namespace
                            // of the module, and a plain name first in this module and then in
                            // each referenced module.
                            bool asSpecialString = false;
                            int dot = arg1.IndexOf('.');
                            if (dot != -1)
                            {
                                string ns = arg1.Substring(0, dot);
                                string name = arg1.Substring(dot + 1);
                                if (myModule.ModRootNs.ContainsKey(ns) && myModule.ModRootNs[ns].GetProcedure(name) != null)
                                {
                                    asSpecialString = true;
                                }
                            }
                            else
                            {
                                // 検出順で名前解決する
                                if (myModule.HasProcedure(arg1))
                                {
                                    asSpecialString = true;
                                }
                                else
                                {

                                    foreach (ModuleInfo m in myModule.GetReferences())
                                    {
                                        if (m.HasProcedure(arg1))
                                        {
                                            asSpecialString = true;
                                            break;
                                        }
                                    }
                                }
                            }


                            // A name that is not a procedure stays a load, now wrapped as
                            // SpecialString; the final pass may turn it into a Type.
                            if (!asSpecialString)
                            {
                                line.Argument1 = new SpecialString(arg1);
                            }
                            else
                            {
                                // A procedure name becomes two lines: the name as a SpecialString
                                // load at i, then the original line, now at i + 1, replaced by a
                                // one-argument GetProcedure call. The insert shifts every later
                                // line, so every label position beyond i is raised by one.
                                myLines.Insert(i, new ScriptCommand(Opcodes.LDI, new SpecialString(arg1)));
                                myLines[i + 1] = new ScriptCommand(Opcodes.CALL, "GetProcedure", 1);

                                // indexTranslation values stay in ascending order, so incrementing
                                // from the first entry past i onward shifts exactly the positions
                                // after the insertion point.
                                for (int j = 0; j < indexTranslation.Length; j++)
                                {
                                    if (indexTranslation[j] > i)
                                    {
                                        for (int k = j; k < indexTranslation.Length; k++)
                                        {
                                            indexTranslation[k]++;
                                        }
                                        break;
                                    }
                                }

                                // Moves i onto the new CALL, so the loop continues with the line
                                // after it instead of revisiting it.
                                i++;
                            }
                        }
                        break;
                    case Opcodes.CALL:
                        // GetMember calls load their object expression last, so line i - 1 holds
                        // the object and line i - 2 the member name. When both are unresolved
                        // names, the object name is looked up as a type in the loaded assemblies,
                        // case-insensitively.
                        if ((string)line.Argument1 == "GetMember")
                        {
                            ScriptCommand line2 = myLines[i - 1];
                            if (line2.Opcode == Opcodes.LDI && (line2.Argument1 is SpecialString))
                            {
                                ScriptCommand line3 = myLines[i - 2];
                                if (line3.Opcode == Opcodes.LDI && (line3.Argument1 is SpecialString))
                                {
                                    Type hint = null;
                                    string p = line2.Argument1.ToString();
                                    for (int j = 0; j < asms.Length; j++)
                                    {
                                        hint = asms[j].GetType(p, false, true);
                                        if (hint != null)
                                        {
                                            // For a type assignable to IHasCommand, the three
                                            // lines collapse into one CALL named assembly name,
                                            // type text and member text joined by dots. The two
                                            // name arguments leave the count and their loads are
                                            // blanked. Example: GetMember with 3 arguments becomes
                                            // a call with 1.
                                            if (typeof(IHasCommand).IsAssignableFrom(hint))
                                            {
                                                myLines[i] = new ScriptCommand(Opcodes.CALL, asms[j].GetName().Name + "." + line2.Argument1 + "." + line3.Argument1, ((int)myLines[i].Argument2) - 2);
                                                myLines[i - 1] = new ScriptCommand();
                                                myLines[i - 2] = new ScriptCommand();
                                            }
                                            else
                                            {
                                                // Any other type replaces the object-name load with
                                                // a load of the Type object itself, and the
                                                // GetMember call stays in place.
                                                myLines[i - 1] = new ScriptCommand(Opcodes.LDI, hint);
                                            }
                                            break;
                                        }
                                    }

                                    // The first assembly that has the type wins; when none has it,
                                    // the build fails with an exception.
                                    if (hint == null)
                                    {
                                        throw new Exception("識別子 '" + p + "' は不明です。");
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }

        // 一部の命令を最適化する。
        for (int i = 1; i < myLines.Count; i++)
        {
            // Second pass: a listed binary operator directly after a single load is fused with
            // that load, and the load is blanked for removal. Starting at 1 guarantees that a
            // previous line exists.
            ScriptCommand prev = myLines[i - 1];
            ScriptCommand cmd = myLines[i];
            int op = (int)cmd.Opcode;

            switch (cmd.Opcode)
            {
                case Opcodes.ADD:
                case Opcodes.SUB:
                case Opcodes.MUL:
                case Opcodes.DIV:
                case Opcodes.REM:
                case Opcodes.SAL:
                case Opcodes.SAR:
                case Opcodes.EQ:
                case Opcodes.NE:
                case Opcodes.LT:
                case Opcodes.GT:
                case Opcodes.LE:
                case Opcodes.GE:
                    // The fused opcode is op plus 1, 2, 3 or 4 for a local, argument, global or
                    // immediate load. This relies on each listed operator's fused forms following
                    // it in that order in Opcodes. Example: LDL x, LDI 1, ADD becomes LDL x
                    // followed by ADD+4 carrying the literal.
                    switch (prev.Opcode)
                    {
                        case Opcodes.LDL:
                            myLines[i] = new ScriptCommand((Opcodes)(op + 1), prev.Argument1);
                            myLines[i - 1] = new ScriptCommand();
                            break;
                        case Opcodes.LDA:
                            myLines[i] = new ScriptCommand((Opcodes)(op + 2), prev.Argument1);
                            myLines[i - 1] = new ScriptCommand();
                            break;
                        case Opcodes.LDG:
                            myLines[i] = new ScriptCommand((Opcodes)(op + 3), prev.Argument1);
                            myLines[i - 1] = new ScriptCommand();
                            break;
                        case Opcodes.LDI:
                            // The immediate form carries the literal in Argument2, the same slot
                            // that the final pass gives plain LDI lines.
                            myLines[i] = new ScriptCommand((Opcodes)(op + 4), null, prev.Argument1);
                            myLines[i - 1] = new ScriptCommand();
                            break;
                    }
                    break;
            }
        }

        // NOP を削除する。
        for (int i = 0; i < myLines.Count; )
        {
            // Third pass: each NOP line removed lowers every later label position by one. i only
            // advances when nothing was removed, so runs of consecutive NOPs are all caught.
            if (myLines[i].Opcode == Opcodes.NOP)
            {
                for (int j = 0; j < indexTranslation.Length; j++)
                {
                    if (indexTranslation[j] > i)
                    {
                        for (int k = j; k < indexTranslation.Length; k++)
                        {
                            indexTranslation[k]--;
                        }
                        break;
                    }
                }
                myLines.RemoveAt(i);
                continue;
            }
            i++;
        }

        // Final pass: jumps get their final line index, and operands are normalised so that every
        // line ends with an int in Argument1 and any value, name or Type in Argument2.
        for (int i = 0; i < myLines.Count; i++)
        {
            switch (myLines[i].Opcode)
            {
                case Opcodes.JMP:
                case Opcodes.JZ:
                case Opcodes.JNZ:
                    // The label name is looked up only here, so labels may be marked after the
                    // jumps that use them; the recorded position is then mapped through
                    // indexTranslation to the current index.
                    myLines[i].Argument1 = indexTranslation[GetLabelIndex(myLines[i].Argument1.ToString())];
                    break;
                case Opcodes.LDI:
                    // LDI moves its value to Argument2 so that Argument1 can hold an int like
                    // every other line.
                    myLines[i].Argument2 = myLines[i].Argument1;
                    myLines[i].Argument1 = null;
                    break;
                case Opcodes.CALL:
                    // CALL lines were emitted with the name in Argument1 and the argument count in
                    // Argument2; the swap puts the count in Argument1.
                    object tmp = myLines[i].Argument1;
                    myLines[i].Argument1 = myLines[i].Argument2;
                    myLines[i].Argument2 = tmp;
                    break;
                case Opcodes.RET:
                    break;
            }
            // Any non-int left in Argument1, such as null or a string, becomes 0.
            if (!(myLines[i].Argument1 is int))
            {
                myLines[i].Argument1 = 0;
            }

            // Remaining names become plain strings, then a Type when a loaded assembly has a type
            // by that name, matched case-insensitively; the first assembly found wins.
            if (myLines[i].Argument2 is SpecialString)
            {
                myLines[i].Argument2 = ((SpecialString)myLines[i].Argument2).ToString();
                string name = myLines[i].Argument2.ToString();
                for (int j = 0; j < asms.Length; j++)
                {
                    Type type = asms[j].GetType(name, false, true);
                    if (type != null)
                    {
                        myLines[i].Argument2 = type;
                        break;
                    }
                }
            }
        }
    }

    public ModuleInfo Module
    {
        get
        {
            return this.myModule;
        }
    }

    public string Name
    {
        get
        {
            return this.myName;
        }
    }

    /// <summary>
    /// Returns the stored array itself, not a copy.
    /// </summary>
    public string[] GetArgumentNames()
    {
        return myArgumentNames;
    }

    public string DefineLabel(bool mark)
    {
        string result = '@' + myInnerLabelCount.ToString();
        myInnerLabelCount++;

        myLabels.Add(result, mark ? myLines.Count : -1);
        return result;
    }

    /// <summary>
    /// Defines a named label such as a GoTo target. An existing entry is left untouched, so a
    /// repeated definition keeps the first position.
    /// </summary>
    public void DefineLabel(string name, bool mark)
    {
        if (!myLabels.ContainsKey(name))
        {
            myLabels.Add(name, mark ? myLines.Count : -1);
        }
    }

    /// <summary>
    /// Points the label at the next line to be emitted, overwriting any earlier position; the
    /// indexer also adds the name when it was never defined.
    /// </summary>
    public void MarkLabel(string name)
    {
        myLabels[name] = myLines.Count;
    }

    /// <summary>
    /// Adds a local only once, so a repeated declaration reuses the existing slot.
    /// </summary>
    public void DeclareLocal(string name)
    {
        if (!myLocalDataNames.Contains(name))
        {
            myLocalDataNames.Add(name);
        }
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the slot list.
    /// </summary>
    public string[] GetLocalDataNames()
    {
        return myLocalDataNames.ToArray();
    }

    /// <summary>
    /// CALL keeps the name in Argument1 and the count in Argument2 until RestoreStrings swaps them.
    /// </summary>
    public void EmitCall(string commandName, int argumentCount)
    {
        myLines.Add(new ScriptCommand(Opcodes.CALL, commandName, argumentCount));
    }

    // 名前が定義されているか
    public bool IsValue(string name)
    {
        // 数値リテラルを弾く変数名はない。
        if (char.IsDigit(name[0]))
        {
            return true;
        }

        // Searches locals, then arguments, then the module's global names, all case-insensitively
        // and in the same order as EmitLoad; text starting with a digit already counts as defined.
        // An empty name throws, since name[0] is read first.
        for (int i = 0; i <= myLocalDataNames.Count - 1; i++)
        {
            if (Util.CaseInsensitiveEquals(myLocalDataNames[i], name))
            {
                return true;
            }
        }

        for (int i = 0; i <= myArgumentNames.Length - 1; i++)
        {
            if (Util.CaseInsensitiveEquals(myArgumentNames[i], name))
            {
                return true;
            }
        }

        string[] globs = myModule.GetGlobalVariableNames();
        for (int i = 0; i <= globs.Length - 1; i++)
        {
            if (Util.CaseInsensitiveEquals(globs[i], name))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves a name to a load in priority order, local then argument then global, so a local
    /// shadows an argument or global of the same name. Digit-initial text and names matching
    /// nothing become LDI with the raw text, which RestoreStrings later decodes or resolves.
    /// </summary>
    public void EmitLoad(string argument)
    {
        if (char.IsDigit(argument[0]))
        {
            myLines.Add(new ScriptCommand(Opcodes.LDI, argument));
            return;
        }

        for (int i = 0; i <= myLocalDataNames.Count - 1; i++)
        {
            if (Util.CaseInsensitiveEquals(myLocalDataNames[i], argument))
            {
                myLines.Add(new ScriptCommand(Opcodes.LDL, i));
                return;
            }
        }

        for (int i = 0; i <= myArgumentNames.Length - 1; i++)
        {
            if (Util.CaseInsensitiveEquals(myArgumentNames[i], argument))
            {
                myLines.Add(new ScriptCommand(Opcodes.LDA, i));
                return;
            }
        }

        string[] globs = myModule.GetGlobalVariableNames();
        for (int i = 0; i <= globs.Length - 1; i++)
        {
            if (Util.CaseInsensitiveEquals(globs[i], argument))
            {
                myLines.Add(new ScriptCommand(Opcodes.LDG, i));
                return;
            }
        }

        myLines.Add(new ScriptCommand(Opcodes.LDI, argument));
    }

    /// <summary>
    /// Same lookup order as EmitLoad but with no literal fallback: a name that is not a declared
    /// local, argument or global throws.
    /// </summary>
    public void EmitStore(string argument)
    {
        for (int i = 0; i < myLocalDataNames.Count; i++)
        {
            if (Util.CaseInsensitiveEquals(myLocalDataNames[i], argument))
            {
                myLines.Add(new ScriptCommand(Opcodes.STL, i));
                return;
            }
        }

        for (int i = 0; i < myArgumentNames.Length; i++)
        {
            if (Util.CaseInsensitiveEquals(myArgumentNames[i], argument))
            {
                myLines.Add(new ScriptCommand(Opcodes.STA, i));
                return;
            }
        }

        string[] globs = myModule.GetGlobalVariableNames();
        for (int i = 0; i < globs.Length; i++)
        {
            if (Util.CaseInsensitiveEquals(globs[i], argument))
            {
                myLines.Add(new ScriptCommand(Opcodes.STG, i));
                return;
            }
        }

        throw new Exception(string.Format("{0} は変数として宣言されていません。", argument));
    }

    /// <summary>
    /// Raw emitters; the label arguments of JMP, JZ and JNZ are names at this point and become line
    /// indices only in RestoreStrings.
    /// </summary>
    public void Emit(Opcodes opcode, object arg1, object arg2)
    {
        myLines.Add(new ScriptCommand(opcode, arg1, arg2));
    }

    public void Emit(Opcodes opcode, object argument)
    {
        myLines.Add(new ScriptCommand(opcode, argument));
    }

    public void Emit(Opcodes opcode)
    {
        myLines.Add(new ScriptCommand(opcode));
    }

    /// <summary>
    /// Returns the recorded position, or -1 for an unknown label; an unmarked label also returns
    /// -1.
    /// </summary>
    public int GetLabelIndex(string name)
    {
        int result;
        return myLabels.TryGetValue(name, out result) ? result : -1;
    }

    public ScriptCommand GetCommand(int index)
    {
        return myLines[index];
    }

    /// <summary>
    /// Emits code for tokens in OpToFunc's prefix form, where each operation reads name ( arg , arg
    /// ). Scanning runs right to left, and each emitted call collapses to one null token. When a
    /// "(" is reached, every call to its right is already collapsed, so the first ")" after it
    /// matches it. Arguments load last to first: MUL ( c , ADD ( b , a ) ) emits a, b, ADD, c, MUL.
    /// </summary>
    public void ParseFunc(List<string> tokens)
    {
        // Pending end labels of AndAlso (jnzStack) and OrElse (jzStack). The &2 or |2 marker
        // pushes one and the matching &1 or |1 pops it, so nested short-circuit operators pair up
        // correctly.
        Stack<string> jnzStack = new Stack<string>();
        Stack<string> jzStack = new Stack<string>();

        // 全体が かっこ で括られていたら書式を基に戻す。
        if (tokens.Count > 0)
        {
            // Strips pairs of parentheses that wrap the whole list; a leading "(" without a
            // trailing ")" throws.
            while (tokens[0] == "(")
            {
                if (tokens[tokens.Count - 1] == ")")
                {
                    tokens.RemoveAt(tokens.Count - 1);
                    tokens.RemoveAt(0);
                }
                else
                {
                    throw new Exception("内部コンパイラ エラー 0x02 が発生しました。");
                }
            }
        }

        // トークンはあらかじめ Op2... で並び替えられており、
        // かっこが現れるたびにかっこの中身を対応するようなコマンドに置き換える。
        for (int i = tokens.Count - 1; i >= 0; i--)
        {
            if (tokens[i] == "(")
            {
                // The first argument after "(" has no comma before it, so it is loaded here; an
                // empty call "name ( )" loads nothing.
                if (tokens[i + 1] != null && tokens[i + 1] != ")")
                {
                    EmitLoad(tokens[i + 1]);
                    tokens[i + 1] = null;
                }

                // add is the position of the call name just before the "(".
                int add = i - 1;

                while (true)
                {
                    if (tokens[i] == ")")
                    {
                        // The whole call, from its name to its ")", is replaced by one null
                        // placeholder, so an enclosing call sees an argument whose value is
                        // already emitted.
                        List<string> range = tokens.GetRange(add, i - add + 1);
                        tokens.RemoveRange(add, range.Count);
                        tokens.Insert(add, null);

                        // ST: the value was emitted first and the target last, so the final
                        // emitted line is the target's load, which is rewritten in place into the
                        // matching store. Any other last line means the target was not a variable,
                        // and that throws.
                        if (Util.CaseInsensitiveEquals(range[0], "ST"))
                        {
                            int var = Convert.ToInt32(myLines[myLines.Count - 1].Argument1);

                            switch (myLines[myLines.Count - 1].Opcode)
                            {
                                case Opcodes.LDL:
                                    myLines[myLines.Count - 1] = new ScriptCommand(Opcodes.STL, var);
                                    break;
                                case Opcodes.LDA:
                                    myLines[myLines.Count - 1] = new ScriptCommand(Opcodes.STA, var);
                                    break;
                                case Opcodes.LDG:
                                    myLines[myLines.Count - 1] = new ScriptCommand(Opcodes.STG, var);
                                    break;
                                default:
                                    throw new Exception("変数以外への代入はできません。");
                            }
                        }
                        else if (range[0] == "&2")
                        {
                            // AndAlso, left side: a nonzero left value jumps to rightSide, where
                            // the right operand's code follows. Otherwise the encoded literal is
                            // loaded and the jump goes to the end label pushed here, skipping the
                            // right operand.
                            string rightSide = DefineLabel(false);
                            jnzStack.Push(DefineLabel(false));
                            Emit(Opcodes.JNZ, rightSide);
                            Emit(Opcodes.LDI, "0I00000000");
                            Emit(Opcodes.JMP, jnzStack.Peek());
                            MarkLabel(rightSide);
                        }
                        else if (range[0] == "&1")
                        {
                            // &1 follows the right operand's code, so marking the end label here
                            // makes the skip from &2 land after it; the outer && call emits
                            // nothing.
                            MarkLabel(jnzStack.Pop());
                        }
                        else if (range[0] == "&&")
                        {
                            // &2 命令が && 用
                        }
                        else if (range[0] == "|2")
                        {
                            // OrElse mirrors AndAlso with JZ: a zero left value continues to the
                            // right operand, and a nonzero one loads the encoded literal and jumps
                            // to the end label that |1 marks.
                            string rightSide = DefineLabel(false);
                            jzStack.Push(DefineLabel(false));
                            Emit(Opcodes.JZ, rightSide);
                            Emit(Opcodes.LDI, "0IFFFFFFFF");
                            Emit(Opcodes.JMP, jzStack.Peek());
                            MarkLabel(rightSide);
                        }
                        else if (range[0] == "|1")
                        {
                            MarkLabel(jzStack.Pop());
                        }
                        else if (range[0] == "||")
                        {
                            // |2 命令が || 用
                        }
                        else
                        {
                            //他のオペレーター命令は単なるコマンド呼出
                            if (Enum.IsDefined(typeof(Opcodes), range[0]))
                            {
                                // An operation name that is an Opcodes member, such as ADD or NEG,
                                // becomes that bare opcode; Enum.IsDefined compares names
                                // case-sensitively.
                                Emit((Opcodes)(Enum.Parse(typeof(Opcodes), range[0])));
                            }
                            else
                            {
                                // Any other name becomes a CALL. Every argument is one token by
                                // now, so the range holds 2n + 2 tokens for n arguments and Count
                                // / 2 - 1 gives n. Example: name ( a , b ) has 6 tokens, 6 / 2 - 1
                                // = 2; name ( ) has 3 tokens, 3 / 2 - 1 = 0.
                                EmitCall(range[0], range.Count / 2 - 1);
                            }
                        }

                        // Scanning resumes left of the collapsed call.
                        i = add;

                        break;
                    }
                    else
                    {
                        i++;
                        if (i == tokens.Count)
                        {
                            // Reaching the end of the list without a closing parenthesis throws.
                            throw new Exception("内部コンパイラ エラー 0x01 が発生しました。");
                        }
                    }
                }
            }
            else if (tokens[i] == "," && tokens[i + 1] != null)
            {
                // A plain argument after a comma is loaded when the scan reaches its comma, which
                // keeps the last-to-first load order.
                EmitLoad(tokens[i + 1]);
                tokens[i + 1] = null;
            }
        }

        // A lone operand with no call around it, such as a bare variable or literal, is loaded
        // here.
        if (tokens.Count > 0 && tokens[0] != null)
        {
            EmitLoad(tokens[0]);
            tokens[0] = null;
        }
    }

    // 演算子を優先順位の高い順に並べる。
    static List<Dictionary<string, string>> operators;
    /// <summary>
    /// Builds the operator table, one dictionary per precedence level from highest to lowest, each
    /// mapping source text to the name of the call it becomes. The string.Empty key is not an
    /// operator: its value's length marks the level as binary (two characters) or unary (one). The
    /// assignment level must stay last, because OpToFunc skips the final entry and handles it
    /// itself.
    /// </summary>
    static ProcedureInfo()
    {
        operators = new List<Dictionary<string, string>>();
        Dictionary<string, string> op = null;

        // 結合
        op = new Dictionary<string, string>();
        op.Add(string.Empty, "  ");
        op.Add(".", "MA");
        operators.Add(op);

        // 正負
        op = new Dictionary<string, string>();
        op.Add(string.Empty, " ");
        // Minus is also in the additive level; this unary level runs first but only takes a "-"
        // that has no left operand.
        op.Add("-", "NEG");
        operators.Add(op);

        // 乗除余
        op = new Dictionary<string, string>();
        op.Add(string.Empty, "  ");
        op.Add("*", "MUL");
        op.Add("/", "DIV");
        op.Add("%", "REM");
        operators.Add(op);

        // 加減
        op = new Dictionary<string, string>();
        op.Add(string.Empty, "  ");
        op.Add("+", "ADD");
        op.Add("-", "SUB");
        operators.Add(op);

        // 左右シフト
        op = new Dictionary<string, string>();
        op.Add(string.Empty, "  ");
        op.Add("<<", "SAL");
        op.Add(">>", "SAR");
        operators.Add(op);

        // 比較一致型判定
        op = new Dictionary<string, string>();
        op.Add(string.Empty, "  ");
        op.Add("=", "EQ");
        op.Add("<>", "NE");
        op.Add("<", "LT");
        op.Add(">", "GT");
        op.Add("<=", "LE");
        op.Add(">=", "GE");
        operators.Add(op);

        // 論理否定
        op = new Dictionary<string, string>();
        op.Add(string.Empty, " ");
        op.Add("Not", "NOT");
        operators.Add(op);

        // 論理積
        op = new Dictionary<string, string>();
        op.Add(string.Empty, "  ");
        op.Add("And", "AND");
        // AndAlso and OrElse map to the plain operators here, but Op2ToFunc catches them by their
        // text and builds the short-circuit marker form instead.
        op.Add("AndAlso", "AND");
        operators.Add(op);

        // 論理和
        op = new Dictionary<string, string>();
        op.Add(string.Empty, "  ");
        op.Add("Or", "OR");
        op.Add("OrElse", "OR");
        operators.Add(op);

        // 排他的論理和
        op = new Dictionary<string, string>();
        op.Add(string.Empty, "  ");
        op.Add("Xor", "XOR");
        operators.Add(op);

        // 代入
        op = new Dictionary<string, string>();
        op.Add(string.Empty, "  ");
        // "=" also sits in the comparison level; the cond handling in Op2ToFunc decides which
        // meaning applies to it.
        op.Add("=", "ST");
        op.Add("*=", "ST");
        op.Add("/=", "ST");
        op.Add("%=", "ST");
        op.Add("+=", "ST");
        op.Add("-=", "ST");
        op.Add(">>=", "ST");
        op.Add("<<=", "ST");
        operators.Add(op);
    }

    /// <summary>
    /// Checks every level, so "=" counts in either meaning; a name produced by a rewrite, such as
    /// ADD, is not a key and returns false.
    /// </summary>
    public static bool IsOperator(string token)
    {
        for (int i = 0; i < operators.Count; i++)
        {
            if (operators[i].ContainsKey(token))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the tokens right of opIndex that form one operand: a single token, a group "( … )"
    /// or a call "name ( … )", counting nested parentheses to find the close. Example: in a + f ( x
    /// ) with opIndex 1, add moves to 4, the ")" at 5 closes it, and GetRange(2, 4) returns f ( x
    /// ). Throws when the operator is last.
    /// </summary>
    private static List<string> GetRightOperand(List<string> tokens, int opIndex)
    {
        int add = opIndex + 1;

        if (add <= tokens.Count - 1)
        {
            int paren = 0;

            if (tokens[add] == "(")
            {
                add++;
                paren = 1;
            }
            else if (add < tokens.Count - 1 && tokens[add + 1] == "(")
            {
                add += 2;
                paren = 1;
            }

            // 右オペランドが かっこ付きで指定された は、 かっこ対応を補正する。
            if (paren > 0)
            {
                for (; add < tokens.Count; add++)
                {
                    if (tokens[add] == ")")
                    {
                        paren--;
                        if (paren == 0)
                        {
                            break;
                        }
                    }
                    else if (tokens[add] == "(")
                    {
                        paren++;
                    }
                }
            }
        }
        else
        {
            throw new Exception("右オペランドがありません。");
        }

        return tokens.GetRange(opIndex + 1, add - opIndex);
    }

    /// <summary>
    /// Mirror image for the left side: a single token, or a group ending in ")" traced back to its
    /// "(". The group takes one more token when the token before the "(" is not "(", "," or an
    /// operator. Example: in f ( x ) * y with opIndex 4, add walks back to 1, takes f at 0, and
    /// returns f ( x ).
    /// </summary>
    private static List<string> GetLeftOperand(List<string> tokens, int opIndex)
    {
        int add = opIndex - 1;

        if (add >= 0)
        {
            if (tokens[add] == ")")
            {
                int paren = 1;
                add--;
                for (; add >= 0; add--)
            {
                    if (tokens[add] == "(")
                    {
                        paren--;
                        if (paren == 0)
                        {
                            break;
                        }
                    }
                    else if (tokens[add] == ")")
                    {
                        paren++;
                    }
                }
                
                if (add > 0 && tokens[add - 1] != "(" && tokens[add - 1] != "," && !IsOperator(tokens[add - 1]))
                {
                    add--;
                }
            }
        }
        else
        {
            throw new Exception("左オペランドがありません。");
        }

        return tokens.GetRange(add, opIndex - add);
    }

    /// <summary>
    /// Rewrites the prefix operators of one unary level into calls, so a * - b becomes a * NEG ( b
    /// ). An operator counts as unary only at the start or after ",", "(" or another operator. A "(
    /// … )" operand is unwrapped because the call's own parentheses replace it, and the scan
    /// restarts after each rewrite.
    /// </summary>
    private static void Op1ToFunc(List<string> tokens, Dictionary<string, string> op)
    {
        for (int i = 0; i < tokens.Count; i++)
        {
            if (op.ContainsKey(tokens[i]))
            {
                if (i == 0 || tokens[i - 1] == "," || tokens[i - 1] == "(" || IsOperator(tokens[i - 1]))
                {
                    List<string> right = GetRightOperand(tokens, i);
                    // rightAdd keeps the operand's original length, since unwrapping shortens
                    // right but the removed span must still include the parentheses.
                    int rightAdd = right.Count;
                    if (right[0] == "(")
                    {
                        right.RemoveAt(right.Count - 1);
                        right.RemoveAt(0);
                    }

                    List<string> arrange = new List<string>(right.Count + 3);
                    arrange.Add(op[tokens[i]]);
                    arrange.Add("(");
                    arrange.AddRange(right);
                    arrange.Add(")");

                    tokens.RemoveRange(i, rightAdd + 1);
                    tokens.InsertRange(i, arrange);
                    i = 0;
                }
            }
        }
    }

    /// <summary>
    /// Rewrites each binary operator of one level into a prefix call and restarts the scan after
    /// each rewrite, so a - b - c becomes SUB ( c , SUB ( b , a ) ). Ordinary operators are written
    /// right operand first, because ParseFunc loads arguments last to first and so evaluates the
    /// left operand first.
    /// </summary>
    private static void Op2ToFunc(bool cond, List<string> tokens, Dictionary<string, string> op)
    {
        // When the statement may be an assignment (cond false) and this is the comparison level,
        // the first "=" outside parentheses is renamed ":=" so it does not become EQ. It is
        // restored at the end of this call for OpToFunc's assignment step. Example: a = b = c
        // becomes a = EQ ( c , b ).
        if (!cond)
        {
            if (op.ContainsKey("<>"))
            {
                int paren = 0;
                for (int i = 0; i <= tokens.Count - 1; i++)
                {
                    if (tokens[i] == "(")
                    {
                        paren++;
                    }
                    else if (tokens[i] == ")")
                    {
                        paren--;
                    }
                    else if (tokens[i] == "=" && paren == 0)
                    {
                        tokens[i] = ":=";
                        break;
                    }
                }
            }
        }

        for (int i = 0; i < tokens.Count; i++)
        {
            if (op.ContainsKey(tokens[i]))
            {
                // leftAdd and rightAdd keep the original spans. The copies are unwrapped from "( …
                // )" because the new call's parentheses now do the grouping; for (a + b) * c this
                // gives MUL ( c , a + b ), and the additive level later nests ADD inside.
                List<string> left = GetLeftOperand(tokens, i);
                int leftAdd = left.Count;
                if (left[0] == "(")
                {
                    left.RemoveAt(left.Count - 1);
                    left.RemoveAt(0);
                }

                List<string> right = GetRightOperand(tokens, i);
                int rightAdd = right.Count;
                if (right[0] == "(")
                {
                    right.RemoveAt(right.Count - 1);
                    right.RemoveAt(0);
                }

                List<string> args = new List<string>(left.Count + right.Count + 4);

                // AndAlso builds && ( &1 ( right ) , &2 ( left ) ). ParseFunc emits the left side
                // and its &2 test first, then the right side and &1, which marks where the
                // short-circuit jump lands.
                if (Util.CaseInsensitiveEquals(tokens[i], "AndAlso"))
                {
                    args.AddRange(new string[] { "&&", "(", "&1", "(" });
                    args.AddRange(right);
                    args.AddRange(new string[] { ")", ",", "&2", "(" });
                    args.AddRange(left);
                    args.AddRange(new string[] { ")", ")" });
                }
                else if (Util.CaseInsensitiveEquals(tokens[i], "OrElse"))
                {
                    args.AddRange(new string[] { "||", "(", "|1", "(" });
                    args.AddRange(right);
                    args.AddRange(new string[] { ")", ",", "|2", "(" });
                    args.AddRange(left);
                    args.AddRange(new string[] { ")", ")" });
                }
                else if (op.ContainsKey("+="))
                {
                    args.Add(op[tokens[i]]);
                    args.Add("(");
                    args.AddRange(left);
                    args.Add(",");
                    args.AddRange(right);
                    args.Add(")");
                }
                else if (op.ContainsKey("."))
                {
                    // Member access becomes GetMember ( object , member. , args ), with a dot
                    // added to the member's first token. For a call member m ( x ), its "("
                    // becomes "," and its ")" closes GetMember. An empty call m ( ) drops the "(",
                    // and a plain member gets a closing ")". Example: a.b becomes GetMember ( a ,
                    // b. ).
                    args.Add("GetMember");
                    args.Add("(");
                    args.AddRange(left);
                    args.Add(",");
                    args.AddRange(right);
                    args[args.Count - right.Count] = args[args.Count - right.Count] + ".";
                    if (right.Count > 3)
                    {
                        args[args.Count - right.Count + 1] = ",";
                    }
                    else if (right.Count == 3)
                    {
                        args.RemoveAt(args.Count - 2);
                    }
                    else
                    {
                        args.Add(")");
                    }
                }
                else
                {
                    args.Add(op[tokens[i]]);
                    args.Add("(");
                    args.AddRange(right);
                    args.Add(",");
                    args.AddRange(left);
                    args.Add(")");
                }

                // The span from the start of the left operand, at i - leftAdd, through the end of
                // the right operand is replaced by the call.
                tokens.RemoveRange(i - leftAdd, rightAdd + leftAdd + 1);
                tokens.InsertRange(i - leftAdd, args);
                i = 0;
            }
        }

        // 比較演算子で := を使ったら = に戻す。
        for (int i = 0; i < tokens.Count; i++)
        {
            // Restores the ":=" renamed at the start; only one is ever renamed, so only the first
            // is changed back.
            if (tokens[i] == ":=")
            {
                tokens[i] = "=";
                break;
            }
        }
    }

    /// <summary>
    /// Applies every operator level except the last in precedence order, picking Op1ToFunc or
    /// Op2ToFunc from each level's arity marker, so higher levels end up nested deeper. With
    /// mustReturnValue true the tokens are a value, "=" is always comparison, and assignment is not
    /// processed.
    /// </summary>
    private static void OpToFunc(bool mustReturnValue, List<string> tokens)
    {
        for (int i = 0; i <= operators.Count - 2; i++)
        {
            if (operators[i][string.Empty].Length == 2)
            {
                Op2ToFunc(mustReturnValue, tokens, operators[i]);
            }
            else
            {
                Op1ToFunc(tokens, operators[i]);
            }
        }

        if (mustReturnValue == false)
        {
            Dictionary<string, string> opE = operators[operators.Count - 1];
            
            for (int i = 0; i < tokens.Count; i++)
            {
                // Everything left of the first assignment operator is the target and everything
                // right of it is the value, already in prefix form from the earlier levels.
                if (tokens[i] != string.Empty && opE.ContainsKey(tokens[i]))
                {
                    List<string> rightTokens = tokens.GetRange(i + 1, tokens.Count - i - 1);
                    List<string> leftTokens = tokens.GetRange(0, i);

                    List<string> assignTokens = new List<string>(tokens.Count * 2);

                    // A plain target gives ST ( target , value ). A compound operator uses its
                    // first character to pick the operation and repeats the target inside it.
                    // Example: x += 1 becomes ST ( x , ADD ( 1 , x ) ), emitted as load x, load 1,
                    // ADD, store x; "<<=" and ">>=" pick SAL and SAR.
                    if (tokens[0] != "GetMember")
                    {
                        assignTokens.Add("ST");
                        assignTokens.Add("(");
                        assignTokens.AddRange(leftTokens);
                        assignTokens.Add(",");

                        if (tokens[i].Length == 1)
                        {
                            assignTokens.AddRange(rightTokens);
                        }
                        else
                        {
                            switch (tokens[i][0])
                            {
                                case '+':
                                    assignTokens.Add("ADD");
                                    break;
                                case '-':
                                    assignTokens.Add("SUB");
                                    break;
                                case '*':
                                    assignTokens.Add("MUL");
                                    break;
                                case '/':
                                    assignTokens.Add("DIV");
                                    break;
                                case '%':
                                    assignTokens.Add("REM");
                                    break;
                                case '<':
                                    assignTokens.Add("SAL");
                                    break;
                                case '>':
                                    assignTokens.Add("SAR");
                                    break;
                            }

                            assignTokens.Add("(");
                            assignTokens.AddRange(rightTokens);
                            assignTokens.Add(",");
                            assignTokens.AddRange(leftTokens);
                            assignTokens.Add(")");
                        }

                        assignTokens.Add(")");
                        tokens.Clear();
                        tokens.AddRange(assignTokens);
                    }
                    else
                    {
                        // A member target, already rewritten to GetMember ( obj , member. ),
                        // becomes SetMember ( obj , member. , value ); GetRange(2, Count - 3)
                        // drops GetMember, "(" and the final ")". Example: a.b = 5 becomes
                        // SetMember ( a , b. , 5 ).
                        assignTokens.Add("SetMember");
                        assignTokens.Add("(");

                        assignTokens.AddRange(leftTokens.GetRange(2, leftTokens.Count - 3));
                        assignTokens.Add(",");

                        if (tokens[i].Length == 1)
                        {
                            assignTokens.AddRange(rightTokens);
                        }
                        else
                        {
                            switch (tokens[i][0])
                            {
                                case '+':
                                    assignTokens.Add("ADD");
                                    break;
                                case '-':
                                    assignTokens.Add("SUB");
                                    break;
                                case '*':
                                    assignTokens.Add("MUL");
                                    break;
                                case '/':
                                    assignTokens.Add("DIV");
                                    break;
                                case '%':
                                    assignTokens.Add("REM");
                                    break;
                                case '<':
                                    assignTokens.Add("SAL");
                                    break;
                                case '>':
                                    assignTokens.Add("SAR");
                                    break;
                            }
                            
                            assignTokens.Add("(");
                            assignTokens.AddRange(rightTokens);
                            assignTokens.Add(",");
                            assignTokens.AddRange(leftTokens);
                            assignTokens.Add(")");
                        }

                        assignTokens.Add(")");
                        tokens.Clear();
                        tokens.AddRange(assignTokens);
                    }

                    break;
                }
            }

            // Any assignment operator still present, such as a second one, throws.
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i] != string.Empty && opE.ContainsKey(tokens[i]))
                {
                    throw new Exception("不正な代入です。");
                }
            }
        }
    }

    /// <summary>
    /// Compiles one simple statement. Return with a value compiles it as a value and emits RET 1; a
    /// bare Return loads null first, so RET always has a value. Exit and Continue jump to labels
    /// kept by ParseStatement: the last entry of lblDo or lblFor is the loop's end, and the one
    /// before it is where the next iteration is decided.
    /// </summary>
    internal void ParseExpression(List<string> tokens, List<string> lblDo, List<string> lblFor)
    {
        if (Util.CaseInsensitiveEquals(tokens[0], "Return"))
        {
            tokens.RemoveAt(0);

            if (tokens.Count > 0)
            {
                Module.ExpandAlias(this, tokens);
                OpToFunc(true, tokens);
                ParseFunc(tokens);
                Emit(Opcodes.RET, 1);
            }
            else
            {
                Emit(Opcodes.LDI, null);
                Emit(Opcodes.RET, 1);
            }
        }
        else if (Util.CaseInsensitiveEquals(tokens[0], "Exit"))
        {
            // Exit with no second word emits nothing.
            if (tokens.Count > 1)
            {
                if (Util.CaseInsensitiveEquals(tokens[1], "Do"))
                {
                    Emit(Opcodes.JMP, lblDo[lblDo.Count - 1]);
                }
                else if (Util.CaseInsensitiveEquals(tokens[1], "For"))
                {
                    Emit(Opcodes.JMP, lblFor[lblFor.Count - 1]);
                }
                else
                {
                    throw new Exception("構文エラー");
                }
            }
        }
        else if (Util.CaseInsensitiveEquals(tokens[0], "Continue"))
        {
            if (tokens.Count > 1)
            {
                if (Util.CaseInsensitiveEquals(tokens[1], "Do"))
                {
                    Emit(Opcodes.JMP, lblDo[lblDo.Count - 2]);
                }
                else if (Util.CaseInsensitiveEquals(tokens[1], "For"))
                {
                    Emit(Opcodes.JMP, lblFor[lblFor.Count - 2]);
                }
                else
                {
                    throw new Exception("構文エラー");
                }
            }
        }
        else if (Util.CaseInsensitiveEquals(tokens[0], "GoTo"))
        {
            // The label name is resolved to a line index only in RestoreStrings.
            Emit(Opcodes.JMP, tokens[1]);
        }
        else
        {
            // コールスタックに載せて 処理 して捨てる。
            Module.ExpandAlias(this, tokens);
            // Any other statement is compiled with mustReturnValue false, so a top-level "=" is an
            // assignment.
            OpToFunc(false, tokens);
            ParseFunc(tokens);
            
            // The opcodes from STL through STG are treated as stores, which relies on them being
            // adjacent in Opcodes. A statement ending in a store needs no POP; any other result,
            // such as a command call's value, is discarded.
            if (myLines[myLines.Count - 1].Opcode < Opcodes.STL || Opcodes.STG < myLines[myLines.Count - 1].Opcode)
            {
                Emit(Opcodes.POP);
            }
        }
    }

    /// <summary>
    /// Compiles the tokens as a value, so "=" means comparison and the result is left for the
    /// caller's jump or store.
    /// </summary>
    internal void ParseCondition(List<string> tokens)
    {
        Module.ExpandAlias(this, tokens);
        OpToFunc(true, tokens);

        // トークンをコールスタックに積む。
        ParseFunc(tokens);
    }

    /// <summary>
    /// Compiles one statement line, keeping open blocks across calls in the caller's collections:
    /// mode holds the kind of each open block, lblIf the labels of block Ifs, lblDo and lblFor the
    /// labels of open loops, and varFor the variables of open For loops. Anything that is not a
    /// control keyword or Dim goes to ParseExpression.
    /// </summary>
    public void ParseStatement(List<string> tokens, Stack<ModuleInfo.BlockMode> mode,
        Stack<string> lblIf, List<string> lblDo, List<string> lblFor, List<string> varFor)
    {
        if (Util.CaseInsensitiveEquals(tokens[0], "If"))
        {
            // Positions of Then and Else, checked against -1 for absence below.
            int[] index = ModuleInfo.GetIndexes(tokens, "Then", "Else");

            if (index[0] != -1)
            {
                // One-line If with Else: condition, JZ to l1, then-part, JMP to l2, l1 before the
                // else-part, l2 after it.
                if (index[1] != -1)
                {
                    string l1 = this.DefineLabel(false);
                    string l2 = this.DefineLabel(false);

                    this.ParseCondition(tokens.GetRange(1, index[0] - 1));
                    this.Emit(Opcodes.JZ, l1);
                    this.ParseExpression(tokens.GetRange(index[0] + 1, index[1] - index[0] - 1),
                        lblDo, lblFor);
                    this.Emit(Opcodes.JMP, l2);
                    this.MarkLabel(l1);
                    this.ParseExpression(tokens.GetRange(index[1] + 1, tokens.Count - index[1] - 1),
                        lblDo, lblFor);
                    this.MarkLabel(l2);
                }
                else
                {
                    // One-line If without Else: the condition's JZ jumps past the single
                    // statement.
                    if (index[0] < tokens.Count - 1)
                    {
                        string l1 = this.DefineLabel(false);

                        this.ParseCondition(tokens.GetRange(1, index[0] - 1));
                        this.Emit(Opcodes.JZ, l1);
                        this.ParseExpression(tokens.GetRange(index[0] + 1, tokens.Count - index[0] - 1),
                            lblDo, lblFor);
                        this.MarkLabel(l1);
                    }
                    else
                    {
                        // Block If, when Then is the last token: a false condition jumps to l2,
                        // and l1 is the target for the jumps out of finished branches. Three
                        // entries are pushed, so after ElseIf or Else pops the top, Peek returns
                        // l1.
                        string l1 = this.DefineLabel(false);
                        string l2 = this.DefineLabel(false);

                        this.ParseCondition(tokens.GetRange(1, index[0] - 1));
                        this.Emit(Opcodes.JZ, l2);

                        lblIf.Push(null);
                        lblIf.Push(l1);
                        lblIf.Push(l2);
                        mode.Push(ModuleInfo.BlockMode.If);
                    }
                }
            }
            else
            {
                throw new Exception("構文エラー");
            }
        }
        else if (Util.CaseInsensitiveEquals(tokens[0], "ElseIf"))
        {
            if (mode.Peek() == ModuleInfo.BlockMode.If)
            {
                int[] index = ModuleInfo.GetIndexes(tokens, "Then");

                if (index[0] != -1)
                {
                    // ElseIf closes the previous branch with a jump to the shared label, marks the
                    // popped false-case label as the start of this test, and pushes a fresh label
                    // for its own false case.
                    string l1 = lblIf.Pop();
                    string l2 = this.DefineLabel(false);

                    this.Emit(Opcodes.JMP, lblIf.Peek());
                    this.MarkLabel(l1);
                    this.ParseCondition(tokens.GetRange(1, index[0] - 1));
                    this.Emit(Opcodes.JZ, l2);
                    lblIf.Push(l2);
                }
                else
                {
                    throw new Exception("構文エラー");
                }
            }
            else
            {
                throw new Exception("構文エラー");
            }
        }
        else if (Util.CaseInsensitiveEquals(tokens[0], "Else"))
        {
            if (mode.Peek() == ModuleInfo.BlockMode.If)
            {
                // Else jumps from the previous branch to the shared label, then marks the pending
                // false-case label so the Else body follows it.
                string l1 = lblIf.Pop();
                this.Emit(Opcodes.JMP, lblIf.Peek());
                this.MarkLabel(l1);
            }
            else
            {
                throw new Exception("構文エラー");
            }
        }
        else if (Util.CaseInsensitiveEquals(tokens[0], "Do"))
        {
            if (tokens.Count > 1)
            {
                // Do While cond tests at the top: l1 is marked now, a false result jumps to l2,
                // and the closing Loop jumps back to l1 and marks l2. Two labels are added to
                // lblDo.
                string l1 = this.DefineLabel(true);
                string l2 = this.DefineLabel(false);
                if (Util.CaseInsensitiveEquals(tokens[1], "While"))
                {
                    this.ParseCondition(tokens.GetRange(2, tokens.Count - 2));
                    this.Emit(Opcodes.JZ, l2);
                }
                else
                {
                    throw new Exception("構文エラー");
                }

                lblDo.Add(l1);
                lblDo.Add(l2);
                mode.Push(ModuleInfo.BlockMode.DoWhile);
            }
            else
            {
                // A bare Do adds three labels: the start (marked now), the Loop's test point and
                // the end. Continue Do jumps to the test point and Exit Do to the end.
                lblDo.Add(this.DefineLabel(true));
                lblDo.Add(this.DefineLabel(false));
                lblDo.Add(this.DefineLabel(false));
                mode.Push(ModuleInfo.BlockMode.Do);
            }
        }
        else if (Util.CaseInsensitiveEquals(tokens[0], "Loop"))
        {
            // Closing a Do While: jump back to the top test, mark the exit, and drop its two
            // labels.
            if (mode.Peek() == ModuleInfo.BlockMode.DoWhile)
            {
                this.Emit(Opcodes.JMP, lblDo[lblDo.Count - 2]);
                this.MarkLabel(lblDo[lblDo.Count - 1]);
                lblDo.RemoveRange(lblDo.Count - 2, 2);
                mode.Pop();
            }
            else if (mode.Peek() == ModuleInfo.BlockMode.Do)
            {
                // Closing a bare Do: mark the test point, then either Loop While cond (JNZ back to
                // the start) or a plain Loop (unconditional jump back). Loop followed by any other
                // word throws.
                this.MarkLabel(lblDo[lblDo.Count - 2]);

                if (tokens.Count > 1)
                {
                    if (Util.CaseInsensitiveEquals(tokens[1], "While"))
                    {
                        this.ParseCondition(tokens.GetRange(2, tokens.Count - 2));
                        this.Emit(Opcodes.JNZ, lblDo[lblDo.Count - 3]);
                    }
                    else
                    {
                        throw new Exception("構文エラー");
                    }
                }
                else
                {
                    this.Emit(Opcodes.JMP, lblDo[lblDo.Count - 3]);
                }

                this.MarkLabel(lblDo[lblDo.Count - 1]);
                lblDo.RemoveRange(lblDo.Count - 3, 3);
                mode.Pop();
            }
            else
            {
                throw new Exception("構文エラー");
            }
        }
        else if (Util.CaseInsensitiveEquals(tokens[0], "For"))
        {
            // For v = start To limit with an optional Step; the mode is pushed before the checks,
            // and at least six tokens are needed. v is declared as a local, along with two hidden
            // locals for the limit and the step. Their names are "@F" plus varFor's count at that
            // moment, so the outermost loop gets "@F1" and "@F2" and nested loops differ.
            mode.Push(ModuleInfo.BlockMode.For);
            if (tokens.Count > 5)
            {
                varFor.Add(tokens[1]);
                this.DeclareLocal(varFor[varFor.Count - 1]);

                if (Util.CaseInsensitiveEquals(tokens[2], "="))
                {
                    int[] index = ModuleInfo.GetIndexes(tokens, "To", "Step");

                    // To must be at index 4 or later, which leaves at least one token for the
                    // start value.
                    if (index[0] >= 4)
                    {
                        varFor.Add("@F" + varFor.Count.ToString());
                        this.DeclareLocal(varFor[varFor.Count - 1]);
                        varFor.Add("@F" + varFor.Count.ToString());
                        this.DeclareLocal(varFor[varFor.Count - 1]);
                        
                        if (index[1] != -1)
                        {
                            // The limit and the step are evaluated and stored before the start
                            // value is assigned to v.
                            this.ParseCondition(tokens.GetRange(index[0] + 1, index[1] - index[0] - 1));
                            this.EmitStore(varFor[varFor.Count - 2]);
                            this.ParseCondition(tokens.GetRange(index[1] + 1, tokens.Count - index[1] - 1));
                            this.EmitStore(varFor[varFor.Count - 1]);
                        }
                        else
                        {
                            this.ParseCondition(tokens.GetRange(index[0] + 1, tokens.Count - index[0] - 1));
                            this.EmitStore(varFor[varFor.Count - 2]);
                            // Without a Step, an encoded literal is stored as the step.
                            this.Emit(Opcodes.LDI, "0I01000000");
                            this.EmitStore(varFor[varFor.Count - 1]);
                        }

                        // 初期値
                        this.ParseCondition(tokens.GetRange(3, index[0] - 3));
                        this.EmitStore(varFor[varFor.Count - 3]);

                        // Labels: the loop top (marked here, after initialisation), the increment
                        // point that Next marks and Continue For uses, and the exit.
                        lblFor.Add(this.DefineLabel(true));
                        lblFor.Add(this.DefineLabel(false));
                        lblFor.Add(this.DefineLabel(false));

                        // With a Step, v and the limit are each XORed with a mask made by shifting
                        // the step right (SAR) by a literal amount, and the masked values are
                        // compared with LE. Without a Step, v and the limit are compared directly.
                        // A false LE result leaves the loop.
                        if (index[1] != -1)
                        {
                            this.EmitLoad(varFor[varFor.Count - 1]);
                            this.Emit(Opcodes.LDI, "0I1F000000");
                            this.Emit(Opcodes.SAR);
                            this.EmitLoad(varFor[varFor.Count - 3]);
                            this.Emit(Opcodes.XOR);

                            this.EmitLoad(varFor[varFor.Count - 1]);
                            this.Emit(Opcodes.LDI, "0I1F000000");
                            this.Emit(Opcodes.SAR);
                            this.EmitLoad(varFor[varFor.Count - 2]);
                            this.Emit(Opcodes.XOR);
                        }
                        else
                        {
                            this.EmitLoad(varFor[varFor.Count - 3]);
                            this.EmitLoad(varFor[varFor.Count - 2]);
                        }

                        this.Emit(Opcodes.LE);
                        this.Emit(Opcodes.JZ, lblFor[lblFor.Count - 1]);
                    }
                    else
                    {
                        throw new Exception("構文エラー");
                    }
                }
                else
                {
                    throw new Exception("構文エラー");
                }
            }
            else
            {
                throw new Exception("構文エラー");
            }
        }
        else if (Util.CaseInsensitiveEquals(tokens[0], "Next"))
        {
            // Next pops the mode and throws unless the popped block was a For.
            if (mode.Pop() == ModuleInfo.BlockMode.For)
            {
                // Marks the increment point, adds the step to v, jumps back to the top test and
                // marks the exit, then removes this loop's three labels and its three variables.
                this.MarkLabel(lblFor[lblFor.Count - 2]);

                this.EmitLoad(varFor[varFor.Count - 3]);
                this.EmitLoad(varFor[varFor.Count - 1]);
                this.Emit(Opcodes.ADD);
                this.EmitStore(varFor[varFor.Count - 3]);

                this.Emit(Opcodes.JMP, lblFor[lblFor.Count - 3]);
                this.MarkLabel(lblFor[lblFor.Count - 1]);

                lblFor.RemoveRange(lblFor.Count - 3, 3);
                varFor.RemoveRange(varFor.Count - 3, 3);
            }
            else
            {
                throw new Exception("構文エラー");
            }
        }
        else if (Util.CaseInsensitiveEquals(tokens[0], "Dim"))
        {
            if (tokens.Count > 1)
            {
                // Dim x = expr compiles the initializer before declaring x, so an x inside it
                // resolves to any earlier declaration rather than to the new slot. Dim with
                // anything other than "=" after the name only declares it.
                if (tokens.Count > 2 && Util.CaseInsensitiveEquals(tokens[2], "="))
                {
                    if (tokens.Count > 3)
                    {
                        this.ParseCondition(tokens.GetRange(3, tokens.Count - 3));
                        this.DeclareLocal(tokens[1]);
                        this.EmitStore(tokens[1]);
                    }
                    else
                    {
                        throw new Exception("構文エラー");
                    }
                }
                else
                {
                    this.DeclareLocal(tokens[1]);
                }
            }
            else
            {
                throw new Exception("構文エラー");
            }
        }
        else
        {
            // A copy of the tokens is passed because OpToFunc and ParseFunc rewrite their list in
            // place.
            this.ParseExpression(tokens.GetRange(0, tokens.Count), lblDo, lblFor);
        }
    }
}
