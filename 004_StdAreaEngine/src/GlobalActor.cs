/*
 * Gives heroes and vehicles their shared actor behaviour. Each Hero or Vehicle builds one
 * GlobalActorCore in its constructor with itself as owner, and every IGlobalActor member forwards
 * to that core. Area, X, Y, Z, material, motion and visibility are read from and written to the
 * owner's element data on each access. Offset, frame, order in class and declared data live only
 * in the core, and Duplicate hands them to the clone. Script member access asks the core first and
 * falls back to the base class; writing X, Y, Z or Area raises PositionChanged with the owner as
 * sender.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using RVIILib;

/// <summary>
/// Hero と Vehicle が共有する IGlobalActor の実装です。
/// エリア、位置 (X, Y, Z)、マテリアル、モーション、表示状態は所有者の要素データに置かれます。
/// </summary>
internal sealed class GlobalActorCore {
	/// <summary>
	/// The element whose data holds the persisted fields; it is also passed as the sender of
	/// PositionChanged.
	/// </summary>
	private readonly Element myOwner;
	private Point myOffset;
	private int myCurrentFrame;
	private int myOrderInClass;
	/// <summary>
	/// Holds only names added by DeclareData; values are kept unwrapped and wrapped in a
	/// ScriptValue again on each read.
	/// </summary>
	private Dictionary<string, object> myData = CollectionUtil.CreateCaseInsensitiveDictionary<object>();

	/// <summary>
	/// Raised by the Location and Area setters and by SetMember for X, Y, Z and Area; material,
	/// motion, visibility, offset and frame changes do not raise it.
	/// </summary>
	public event EventHandler PositionChanged;

	public GlobalActorCore(Element owner) {
		myOwner = owner;
	}

	/// <summary>
	/// The getter reads X, Y and Z from element data on every call; the setter writes all three
	/// before raising PositionChanged once, whereas setting X and then Y through SetMember raises
	/// it twice.
	/// </summary>
	public Cuboid Location {
		get { return new Cuboid(myOwner.GetData("X").AsInt32(), myOwner.GetData("Y").AsInt32(), myOwner.GetData("Z").AsInt32()); }
		set {
			myOwner.SetData("X", value.X.Source);
			myOwner.SetData("Y", value.Y.Source);
			myOwner.SetData("Z", value.Z.Source);
			OnPositionChanged();
		}
	}

	public Area Area {
		// The cast gives null when the slot holds nothing, and throws if the slot holds something
		// other than an Area.
		get { return (Area)myOwner.GetData("Area").Instance; }
		set {
			myOwner.SetData("Area", new ScriptValue(value));
			OnPositionChanged();
		}
	}

	public ActorMaterial Material {
		get { return (ActorMaterial)myOwner.GetData("Material").Instance; }
		set { myOwner.SetData("Material", new ScriptValue(value)); }
	}

	public string Motion {
		get { return myOwner.GetData("Motion").AsString(); }
		set { myOwner.SetData("Motion", value); }
	}

	public bool Visible {
		get { return myOwner.GetData("Visible").AsBoolean(); }
		set { myOwner.SetData("Visible", value); }
	}

	public TextureInfo TextureInfo {
		// Null while no material is set, so callers must expect no texture.
		get { return Material != null ? Material.TextureInfo : null; }
	}

	public Point Offset {
		get { return myOffset; }
		set { myOffset = value; }
	}

	public int Frame {
		get { return myCurrentFrame; }
		set { myCurrentFrame = value; }
	}

	public int OrderInClass {
		get { return myOrderInClass; }
		set { myOrderInClass = value; }
	}

	public GeometryData[] GetCurrentGeometry() {
		ActorMaterial material = Material;
		// With no material the result is an empty array rather than null; otherwise the geometry
		// of the current motion at myCurrentFrame, and Frame's setter applies no range check.
		return material != null ? material.GetGeometry(Motion, myCurrentFrame) : new GeometryData[0];
	}

	public void DeclareData(string name) {
		// Dictionary.Add throws when the name is already declared under the dictionary's comparer;
		// a new name starts with a null value.
		myData.Add(name, null);
	}

	/// <summary>
	/// 要素データに無い状態 (宣言されたデータ、オフセット、フレーム、順位) を複製先へ写します。
	/// </summary>
	public void CopyTo(GlobalActorCore dest) {
		dest.myOffset = myOffset;
		dest.myCurrentFrame = myCurrentFrame;
		dest.myOrderInClass = myOrderInClass;
		dest.myData = CollectionUtil.CreateCaseInsensitiveDictionary(myData);
	}

	private void OnPositionChanged() {
		if (PositionChanged != null) {
			PositionChanged(myOwner, EventArgs.Empty);
		}
	}

	/// <summary>
	/// DeclareData で宣言されたデータと、要素データに無いメンバーを取得します。
	/// </summary>
	public bool GetMember(string name, out ScriptValue result) {
		// Declared data is checked before the fixed names, so declaring a name such as "Frame"
		// hides the frame counter from scripts.
		object value = null;
		if (myData.TryGetValue(name, out value)) {
			result = new ScriptValue(value);
		} else if (Util.CaseInsensitiveEquals(name, "OffsetX")) {
			result = myOffset.X;
		} else if (Util.CaseInsensitiveEquals(name, "OffsetY")) {
			result = myOffset.Y;
		} else if (Util.CaseInsensitiveEquals(name, "Frame")) {
			result = myCurrentFrame;
		} else if (Util.CaseInsensitiveEquals(name, "OrderInClass")) {
			result = myOrderInClass;
		} else {
			// On a miss, result holds a null string; Hero and Vehicle then ask their base class,
			// which assigns result again.
			result = (string)null;
			return false;
		}
		return true;
	}

	/// <summary>
	/// メンバーを設定します。位置とエリアの変更は PositionChanged を発生させます。
	/// </summary>
	public bool SetMember(string name, ScriptValue[] @params) {
		// Only @params[0] is used, with no length check, so an empty array throws here and in each
		// branch below.
		if (myData.ContainsKey(name)) {
			myData[name] = @params[0].Instance;
		} else if (Util.CaseInsensitiveEquals(name, "X") || Util.CaseInsensitiveEquals(name, "Y")
			|| Util.CaseInsensitiveEquals(name, "Z") || Util.CaseInsensitiveEquals(name, "Area")) {
			// The name is passed on as the caller spelled it, so element data receives that
			// spelling.
			myOwner.SetData(name, @params[0]);
			OnPositionChanged();
		} else if (Util.CaseInsensitiveEquals(name, "OffsetX")) {
			// Point is replaced whole; only X changes and the current Y is kept.
			myOffset = new Point(@params[0].AsInt32(), myOffset.Y);
		} else if (Util.CaseInsensitiveEquals(name, "OffsetY")) {
			myOffset = new Point(myOffset.X, @params[0].AsInt32());
		} else if (Util.CaseInsensitiveEquals(name, "Frame")) {
			myCurrentFrame = @params[0].AsInt32();
		} else if (Util.CaseInsensitiveEquals(name, "OrderInClass")) {
			myOrderInClass = @params[0].AsInt32();
		} else {
			// False lets Hero and Vehicle pass the name to their base class.
			return false;
		}
		return true;
	}
}

/// <summary>
/// プレイヤーが操作する主人公です。
/// </summary>
public class Hero : Fighter, IGlobalActor {
	private readonly GlobalActorCore myCore;

	public Hero(string tagName)
		: base(tagName) {
		// The core must be bound to this element so that its reads and writes use this element's
		// data.
		myCore = new GlobalActorCore(this);
	}

	public override Element Duplicate(string newTag) {
		// The clone's constructor gives it its own core bound to the clone; Element's CopyTo runs
		// first, then the core state outside element data is copied, and no PositionChanged
		// subscribers are carried over.
		Hero clone = new Hero(newTag);
		CopyTo(clone);
		myCore.CopyTo(clone.myCore);
		return clone;
	}

	public event EventHandler PositionChanged { add { myCore.PositionChanged += value; } remove { myCore.PositionChanged -= value; } }
	public Area Area { get { return myCore.Area; } set { myCore.Area = value; } }
	public Cuboid Location { get { return myCore.Location; } set { myCore.Location = value; } }
	/// <summary>
	/// Same cuboid as Location; the material adds no size here.
	/// </summary>
	public Cuboid Bounds { get { return myCore.Location; } }
	public Point Offset { get { return myCore.Offset; } set { myCore.Offset = value; } }
	public ActorMaterial Material { get { return myCore.Material; } set { myCore.Material = value; } }
	public string Motion { get { return myCore.Motion; } set { myCore.Motion = value; } }
	public int Frame { get { return myCore.Frame; } set { myCore.Frame = value; } }
	public bool Visible { get { return myCore.Visible; } set { myCore.Visible = value; } }
	public int OrderInClass { get { return myCore.OrderInClass; } set { myCore.OrderInClass = value; } }
	public TextureInfo TextureInfo { get { return myCore.TextureInfo; } }
	public GeometryData[] GetCurrentGeometry() { return myCore.GetCurrentGeometry(); }
	public void DeclareData(string name) { myCore.DeclareData(name); }

	public override bool GetMember(string name, ScriptValue[] @params, out ScriptValue result) {
		// With ||, the base class is asked only when the core does not know the name, so core
		// names win over same-named base members.
		return myCore.GetMember(name, out result) || base.GetMember(name, @params, out result);
	}

	public override bool SetMember(string name, ScriptValue[] @params) {
		return myCore.SetMember(name, @params) || base.SetMember(name, @params);
	}
}

/// <summary>
/// 主人公が乗ることのできる乗り物です。IsHover が真の時は地形の段差を無視します。
/// </summary>
public class Vehicle : Element, IGlobalActor {
	private readonly GlobalActorCore myCore;

	public Vehicle(string tagName)
		: base(tagName) {
		myCore = new GlobalActorCore(this);
	}

	public override Element Duplicate(string newTag) {
		Vehicle clone = new Vehicle(newTag);
		CopyTo(clone);
		myCore.CopyTo(clone.myCore);
		return clone;
	}

	public bool IsHover {
		// Read-only here; the value comes from the "IsHover" entry of the element data, for
		// example IsHover=False in a loaded ini.
		get { return GetData("IsHover").AsBoolean(); }
	}

	public event EventHandler PositionChanged { add { myCore.PositionChanged += value; } remove { myCore.PositionChanged -= value; } }
	public Area Area { get { return myCore.Area; } set { myCore.Area = value; } }
	public Cuboid Location { get { return myCore.Location; } set { myCore.Location = value; } }
	public Cuboid Bounds { get { return myCore.Location; } }
	public Point Offset { get { return myCore.Offset; } set { myCore.Offset = value; } }
	public ActorMaterial Material { get { return myCore.Material; } set { myCore.Material = value; } }
	public string Motion { get { return myCore.Motion; } set { myCore.Motion = value; } }
	public int Frame { get { return myCore.Frame; } set { myCore.Frame = value; } }
	public bool Visible { get { return myCore.Visible; } set { myCore.Visible = value; } }
	public int OrderInClass { get { return myCore.OrderInClass; } set { myCore.OrderInClass = value; } }
	public TextureInfo TextureInfo { get { return myCore.TextureInfo; } }
	public GeometryData[] GetCurrentGeometry() { return myCore.GetCurrentGeometry(); }
	public void DeclareData(string name) { myCore.DeclareData(name); }

	public override bool GetMember(string name, ScriptValue[] @params, out ScriptValue result) {
		return myCore.GetMember(name, out result) || base.GetMember(name, @params, out result);
	}

	public override bool SetMember(string name, ScriptValue[] @params) {
		return myCore.SetMember(name, @params) || base.SetMember(name, @params);
	}
}
