/*
 * Declares the actor contract: a renderable, bounded member holder with location, offset,
 * material, motion, frame, visibility and class ordering. Global actors also belong to an area and
 * raise position-change events.
 */
using System;

using Microsoft.Xna.Framework;
using RVIILib;

public interface IActor : IRenderable, IBounds, IHasMember {

	Cuboid Location { get; set; }
	Point Offset { get; set; }

	ActorMaterial Material { get; set; }
	string Motion { get; set; }

	int Frame { get; set; }
	bool Visible { get; set; }

	/// <summary>
	/// “同类的物体从下往上、从前往后依次排列”
	/// </summary>
	int OrderInClass { get; set; }

	GeometryData[] GetCurrentGeometry();

	void DeclareData(string name);

}

public interface IBounds {
	Cuboid Bounds { get; }
}

public interface IGlobalActor : IActor {
	event EventHandler PositionChanged;
	Area Area { get; set; }
}
