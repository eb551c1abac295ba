using Microsoft.Xna.Framework;
using RVIILib;
using System.Collections.Generic;

/// <summary>
/// Represents any 3D actor (character or object) in the world
/// </summary>
public class Actor : Element, IActor, IRenderable, IBounds, IHasMember {
	private GeometryData myGeometry;
	private Point myOffset;
	private bool myVisible = true;
	private ActorMaterial myMaterial;
	private string myCurrentMotion;
	private int myCurrentFrame;
	private int myOrderInClass;
	private Dictionary<string, object> myData = CollectionUtil.CreateCaseInsensitiveDictionary<object>();

	/// <summary>
	/// Construct a new actor
	/// </summary>
	public Actor(string tagName, Cuboid loc) : base(tagName) {
		// Must run before Location is assigned, because the Location setter writes into
		// myGeometry.
		myGeometry = new GeometryData(this);
		this.Location = loc;
	}

	/// <summary>
	/// The texture assigned to this actor by its ActorMaterial
	/// </summary>
	public TextureInfo TextureInfo {
		// Null when no material is assigned; the setter has no such check, so Material must be set
		// first.
		get { return myMaterial != null ? myMaterial.TextureInfo : null; }
		set { myMaterial.TextureInfo = value; }
	}

	/// <summary>
	/// The size and location of the actor
	/// </summary>
	public Cuboid Bounds {
		get { return this.Location; }
	}

	/// <summary>
	/// The location of the actor, in game units within the game world
	/// </summary>
	public Cuboid Location {
		// Only positions survive a round trip, since each axis is rebuilt with length 1. Setting X
		// to Source 5, Length 10 reads back as Source 5, Length 1.
		get { return new Cuboid(myGeometry); }
		set {
			myGeometry.X = value.X.Source;
			myGeometry.Y = value.Y.Source;
			myGeometry.Z = value.Z.Source;
		}
	}

	/// <summary>
	/// The draw offset of the actor, relative to the center of its bounding
	/// rectangle
	/// </summary>
	public Point Offset {
		get { return myOffset; }
		set { myOffset = value; }
	}

	/// <summary>
	/// Get the material that the actor is using
	/// </summary>
	public ActorMaterial Material {
		get { return myMaterial; }
		set { myMaterial = value; }
	}

	/// <summary>
	/// The current motion, which is the motion being displayed from the
	/// actor's material
	/// </summary>
	public string Motion {
		get { return myCurrentMotion; }
		set { myCurrentMotion = value; }
	}

	/// <summary>
	/// The frame that the actor is currently displaying.
	/// Combined with CurrentMotion, it defines the graphics the actor uses
	/// </summary>
	public int Frame {
		get { return myCurrentFrame; }
		set { myCurrentFrame = value; }
	}

	/// <summary>
	/// Returns the geometry of the Actor in its current motion and frame
	/// </summary>
	public GeometryData[] GetCurrentGeometry() {
		if (myMaterial != null) {
			return myMaterial.GetGeometry(myCurrentMotion, myCurrentFrame);
		} else {
			// Empty rather than null, so callers can loop over the result without a check.
			return new GeometryData[0];
		}
	}

	/// <summary>
	/// When false, the actor will not be drawn
	/// </summary>
	public bool Visible {
		get { return myVisible; }
		set { myVisible = value; }
	}

	/// <summary>
	/// The AreaActor will use this as a drawing priority when drawing
	/// many actors to the 3D depth buffer. Lower numbers will be drawn first
	/// </summary>
	public int OrderInClass {
		get { return myOrderInClass; }
		set { myOrderInClass = value; }
	}

	/// <summary>
	/// Declares arbitrary member data, mainly for compiled script.
	/// If a script tries to get/set a member that was not declared as data,
	/// it will be treated as a script function.
	/// </summary>
	public void DeclareData(string name) {
		// Add throws if the name is already declared. A declared name also shadows any built-in
		// member of that name in GetMember and SetMember.
		myData.Add(name, null);
	}

	public override Element Duplicate(string newTag) {
		// The clone shares the same ActorMaterial instance but gets its own data dictionary built
		// from this one, so declaring data on one leaves the other's keys alone.
		Actor clone = new Actor(newTag, Location);
		CopyTo(clone);
		clone.myOffset = myOffset;
		clone.myVisible = myVisible;
		clone.myMaterial = myMaterial;
		clone.myCurrentMotion = myCurrentMotion;
		clone.myCurrentFrame = myCurrentFrame;
		clone.myOrderInClass = myOrderInClass;
		clone.myData = CollectionUtil.CreateCaseInsensitiveDictionary(myData);
		return clone;
	}

	public override bool GetMember(string name, ScriptValue[] @params, out ScriptValue result) {
		object value = null;
		// Declared data is checked before the built-in names, so it wins on a clash.
		if (myData.TryGetValue(name, out value)) {
			result = new ScriptValue(value);
			return true;
		}

		if (Util.CaseInsensitiveEquals(name, "X")) {
			// Only the start of each axis is exposed; Location always reports length 1.
			result = Location.X.Source;
		} else if (Util.CaseInsensitiveEquals(name, "Y")) {
			result = Location.Y.Source;
		} else if (Util.CaseInsensitiveEquals(name, "Z")) {
			result = Location.Z.Source;
		} else if (Util.CaseInsensitiveEquals(name, "OffsetX")) {
			result = Offset.X;
		} else if (Util.CaseInsensitiveEquals(name, "OffsetY")) {
			result = Offset.Y;
		} else if (Util.CaseInsensitiveEquals(name, "Material")) {
			result = new ScriptValue(Material);
		} else if (Util.CaseInsensitiveEquals(name, "Motion")) {
			result = Motion;
		} else if (Util.CaseInsensitiveEquals(name, "Frame")) {
			result = Frame;
		} else if (Util.CaseInsensitiveEquals(name, "Visible")) {
			result = Visible;
		} else if (Util.CaseInsensitiveEquals(name, "OrderInClass")) {
			result = OrderInClass;
		} else {
			// Names not handled here fall through to the base element.
			return base.GetMember(name, @params, out result);
		}

		return true;
	}

	public override bool SetMember(string name, ScriptValue[] @params) {
		if (myData.ContainsKey(name)) {
			// Every branch reads only the first parameter, so an empty array throws.
			myData[name] = @params[0].Instance;
			return true;
		}

		if (Util.CaseInsensitiveEquals(name, "X")) {
			// The other two axes keep their current positions.
			Location = new Cuboid(@params[0].AsInt32(), Location.Y.Source, Location.Z.Source);
		} else if (Util.CaseInsensitiveEquals(name, "Y")) {
			Location = new Cuboid(Location.X.Source, @params[0].AsInt32(), Location.Z.Source);
		} else if (Util.CaseInsensitiveEquals(name, "Z")) {
			Location = new Cuboid(Location.X.Source, Location.Y.Source, @params[0].AsInt32());
		} else if (Util.CaseInsensitiveEquals(name, "OffsetX")) {
			Offset = new Point(@params[0].AsInt32(), Offset.Y);
		} else if (Util.CaseInsensitiveEquals(name, "OffsetY")) {
			Offset = new Point(Offset.X, @params[0].AsInt32());
		} else if (Util.CaseInsensitiveEquals(name, "Material")) {
			// Null clears the material; any other instance that is not an ActorMaterial throws
			// InvalidCastException.
			Material = (ActorMaterial)@params[0].Instance;
		} else if (Util.CaseInsensitiveEquals(name, "Motion")) {
			Motion = @params[0].AsString();
		} else if (Util.CaseInsensitiveEquals(name, "Frame")) {
			Frame = @params[0].AsInt32();
		} else if (Util.CaseInsensitiveEquals(name, "Visible")) {
			Visible = @params[0].AsBoolean();
		} else if (Util.CaseInsensitiveEquals(name, "OrderInClass")) {
			OrderInClass = @params[0].AsInt32();
		} else {
			return base.SetMember(name, @params);
		}

		return true;
	}

}
