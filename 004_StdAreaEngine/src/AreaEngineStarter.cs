/*
 * Exposes one script command, DescendToEarth, that starts an AreaEngine as a thread action on the
 * target script engine. SetTarget must run first, or myTarget stays null.
 */
using Microsoft.Xna.Framework;
using RVIILib;
using System.Collections.Generic;

/// <summary>
/// 备注：必须在类里面用@param变量，用params会提示缺引用，让ENGINE里自动new个的那种用法也很奇怪……
/// </summary>
public class AreaEngineStarter : IHasCommand {
	#region const

	private const string CMD_DESCEND_TO_EARTH = "DescendToEarth";

	#endregion

	#region functions

	private ScriptEngine myTarget;

	public void SetTarget(ScriptEngine obj) {
		myTarget = obj;
	}

	private ScriptValue cmdDescendToEarth(ScriptValue[] @params) { 
		// The first argument names a module, and the remaining arguments pass on;
		// UnregisterThreadAction lets the engine remove itself.
		myTarget.RegisterThreadAction(new AreaEngine(myTarget.UnregisterThreadAction,
			Johan_Sebastian_Bach.Global.ParseModule(@params[0].AsString()),
			CollectionUtil.ToArray<ScriptValue>(@params, 1)));
		return null;
	}

	public IDictionary<string, CommandImpl> GetCommandMap() {
		Dictionary<string, CommandImpl> map = new Dictionary<string, CommandImpl>();
		map.Add(CMD_DESCEND_TO_EARTH, cmdDescendToEarth);
		return map;
	}

	#endregion
}
