/// <summary>
/// Holds one opcode together with up to two untyped arguments, all readable and replaceable through
/// properties. Every shorter constructor chains to the three-argument one, leaving missing
/// arguments null, and the parameterless form starts as Opcodes.NOP.
/// </summary>
internal class ScriptCommand
{
    private Opcodes   myOpcode;
    private object    myArgument1 = null;
    private object    myArgument2 = null;

    public ScriptCommand() : this(Opcodes.NOP, null, null) { }
    public ScriptCommand(Opcodes opcode) : this(opcode, null, null) { }
    public ScriptCommand(Opcodes opcode, object arg1) : this(opcode, arg1, null) { }
    public ScriptCommand(Opcodes opcode, object arg1, object arg2)
    {
        myOpcode = opcode;
        myArgument1 = arg1;
        myArgument2 = arg2;
    }

    public Opcodes Opcode
    {
        get { return myOpcode; }
        set { myOpcode = value; }
    }
    public object Argument1
    {
        get { return myArgument1; }
        set { myArgument1 = value; }
    }
    public object Argument2
    {
        get { return myArgument2; }
        set { myArgument2 = value; }
    }
}
