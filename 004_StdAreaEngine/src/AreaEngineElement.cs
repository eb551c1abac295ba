/*
 * Registers five element type names with the engine, maps each to its class, and reads or writes
 * lists of those elements through Element.Load and Element.Save. After the list is read, areas and
 * actor materials load extra files per item, while the other three types load nothing more.
 * Unknown type names give null from GetType and LoadElement, and SaveElement ignores them.
 */
using System;
using System.IO;
using System.Collections;
using RVIILib;

/// <summary>
/// 让ENGINE能加载AREA的类
/// </summary>
public class AreaEngineElement : IHasElement {
	#region impl IHasElement

	private const string TN_AREA = "Area";
	private const string TN_ACTOR = "Actor";
	private const string TN_VEHICLE = "Vehicle";
	private const string TN_HERO = "Hero";
	private const string TN_ENEMY = "Enemy";

	public string[] GetTypeNames() {
		// Keep these names in step with the cases in GetType, LoadElement and SaveElement.
		return new string[] { TN_AREA, TN_ACTOR, TN_VEHICLE, TN_HERO, TN_ENEMY };
	}

	public Type GetType(string typeName) {
		switch(typeName) {
			case TN_AREA: return typeof(Area);
			case TN_ACTOR: return typeof(ActorMaterial);
			case TN_VEHICLE: return typeof(Vehicle);
			case TN_HERO: return typeof(Hero);
			case TN_ENEMY: return typeof(Enemy);
			default: return null;
		}
	}

	public Element[] LoadElement(TextReader reader, string typeName) {
		Element[] array = null;

		switch(typeName) {
			case TN_AREA:
				array = Element.Load(reader, typeName, typeof(Area));
				// Each area needs both files under the path formed from Area, its tag and the file
				// name, or OpenRead throws.
				foreach(Area area in array) {
					area.LoadMaterial(File.OpenRead(Util.CombinePath(new string[] {
						TN_AREA, area.Tag, "AreaMaterial.ini"
					})));
					area.LoadBlocks(File.OpenRead(Util.CombinePath(new string[] {
						TN_AREA, area.Tag, "Block.ini"
					})));
				}
				return array;
			case TN_ACTOR:
				array = Element.Load(reader, typeName, typeof(ActorMaterial));
				foreach(ActorMaterial material in array) {
					// "Motion" holds a list of motion names, and each name is itself a data key
					// holding a list of file names.
					ScriptValue motionTypes = material.GetData("Motion");
					foreach(string motionName in (IList) motionTypes.Instance) {
						IList motions =
							(IList) material.GetData(motionName).Instance;
						// The index i tells LoadMaterial which position the file takes in the
						// motion; for example, files [a, b] under motion Walk load
						// Actor/tag/Walk/a as 0 and Actor/tag/Walk/b as 1.
						for(int i = 0; i < motions.Count; i++) {
							material.LoadMaterial(File.OpenRead(Util.CombinePath(new string[] {
							TN_ACTOR, material.Tag, motionName, (string) motions[i]
						})), motionName, i);
						}
					}
				}
				return array;
			case TN_VEHICLE:
				return Element.Load(reader, typeName, typeof(Vehicle));
			case TN_HERO:
				return Element.Load(reader, typeName, typeof(Hero));
			case TN_ENEMY:
				return Element.Load(reader, typeName, typeof(Enemy));
		}
		return null;
	}

	public void SaveElement(TextWriter writer, string typeName) {
		switch(typeName) {
			case TN_AREA:
			case TN_ACTOR:
			case TN_VEHICLE:
			case TN_HERO:
			case TN_ENEMY:
				Element.Save(writer, typeName);
				return;
		}
	}

	#endregion
}
