using System;
using System.Collections.Generic;
using System.IO;

#region CommandHost, Property, Script, Script[]Reader
public interface IHasCommand {
	/// <summary>
	/// set the target engine to obtain script file
	/// </summary>
	/// <param name="obj"></param>
	void SetTarget(ScriptEngine obj);

	/// <summary>
	/// get the internal linkings from command strings to delegates
	/// </summary>
	IDictionary<string, CommandImpl> GetCommandMap();
}

/// <summary>
/// An implementer still has the parameterless object.GetType(); this string overload sits beside it
/// and does not replace it.
/// </summary>
public interface IHasElement {
	/// <summary>
	/// get the names of the element types this object provides
	/// </summary>
	string[] GetTypeNames();

	/// <summary>
	/// get the type registered under the indicated name
	/// </summary>
	Type GetType(string typeName);

	/// <summary>
	/// load the elements of the indicated type from a reader
	/// </summary>
	Element[] LoadElement(TextReader reader, string typeName);

	/// <summary>
	/// save the elements of the indicated type to a writer
	/// </summary>
	void SaveElement(TextWriter writer, string typeName);
}

public interface IHasMember {
	/// <summary>
	/// get the indicated mamber
	/// </summary>
	bool GetMember(string name, ScriptValue[] @params, out ScriptValue result);

	/// <summary>
	/// set the indicated mamber
	/// </summary>
	bool SetMember(string name, ScriptValue[] @params);
}

public interface IActionResultReceiver {
	/// <summary>
	/// receive the variable from caller
	/// this receiver is assumed to be stateless
	/// </summary>
	/// <param name="state">the source value</param>
	void SetResult(ScriptValue state);
}

public interface IActionResultSender {
	/// <summary>
	/// send the result value to caller
	/// </summary>
	/// <returns>the returned value</returns>
	ScriptValue GetResult();
}
#endregion

/// <summary>
/// the definition of a function command belonging to a flow script
/// </summary>
/// <param name="params">a sequence of values representing the command parameters</param>
/// <returns>the result of the command</returns>
public delegate ScriptValue CommandImpl(ScriptValue[] @params);
