/*
 * Declares instruction codes numbered consecutively from one, plus two static string-to-integer
 * tables shared across the assembly; the tables are not initialized here, so they stay null until
 * something assigns them.
 */
using System.Collections.Generic;

internal class SymbolTables {
	internal static Dictionary<string, int> Names;
	internal static Dictionary<string, int> Aliases;
}

#region {O}
internal enum Opcodes {
	// Null command
	NOP = 1, // DECLARE OPERATION CODES FROM HERE 

	// Control-Flow Instructions
	DBG,
	CALL, RET, JMP, JZ, JNZ,

	// Data Manipulation Instructions
	POP,

	LDL, LDA, LDG, LDI,

	STL, STA, STG, 

	// Arithmetic operations
	NEG, 

	/// <summary>
	/// Each group below spans five consecutive values, so inserting an entry anywhere renumbers
	/// every later opcode.
	/// </summary>
	ADD, ADDL, ADDA, ADDG, ADDI,

	SUB, SUBL, SUBA, SUBG, SUBI,

	MUL, MULL, MULA, MULG, MULI,

	DIV, DIVL, DIVA, DIVG, DIVI,
	REM, REML, REMA, REMG, REMI,

	SAL, SALL, SALA, SALG, SALI,
	SAR, SARL, SARA, SARG, SARI,

	// Logical operations
	NOT, 

	AND, ANDL, ANDA, ANDG, ANDI,
	OR,  ORL,  ORA,  ORG,  ORI,
	XOR, XORL, XORA, XORG, XORI,

	EQ, EQL, EQA, EQG, EQI,
	NE, NEL, NEA, NEGC, NEI,
	LT, LTL, LTA, LTG, LTI,
	GT, GTL, GTA, GTG, GTI,
	LE, LEL, LEA, LEG, LEI,
	GE, GEL, GEA, GEG, GEI,
}
#endregion
