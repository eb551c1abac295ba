/*
 * Integer one-axis spans (Vector) and three-axis boxes (Cuboid) built from them, as used for actor
 * bounds and overlap tests. A Vector covers Source up to but not including Target, which is Source
 * + Length. Cuboid keeps one Vector per axis and runs every test axis by axis. Its int and
 * GeometryData constructors give each axis length 1. Both are mutable structs, so Offset and the
 * setters change only the copy they are called on.
 */
using System;
using System.Linq;
using Microsoft;
using Microsoft.Xna.Framework;

public struct Vector {
	public static Vector Zero = new Vector(0, 0);

	public int Source;

	public int Length;

	public Vector(int source, int length) {
		Source = source;
		Length = length;
	}

	public int Target {
		get { return Source + Length; }
		// Moves the end and keeps Source fixed by recomputing Length.
		set { Length = value - Source; }
	}

	/// <summary>
	/// True when either span's start lies inside the other. For example, [2,5) and [4,6) overlap
	/// because 2 &lt;= 4 &lt; 5, but [2,5) and [5,7) do not, since the end is exclusive.
	/// </summary>
	public bool IntersectsWith(Vector vec) {
		return (
			(Source <= vec.Source && vec.Source < Target) ||
			(vec.Source <= Source && Source < vec.Target)
		);
	}

	/// <summary>
	/// Non-strict: vec must start at or after Source and end at or before Target.
	/// </summary>
	public bool Contains(Vector vec) {
		return (Source <= vec.Source && !(vec.Target > Target));
	}

	public void Offset(int v) {
		Source += v;
	}

	public static bool operator ==(Vector a, Vector b) {
		return a.Source == b.Source && a.Length == b.Length;
	}

	public static bool operator !=(Vector a, Vector b) {
		return a.Source != b.Source || a.Length != b.Length;
	}

	public override bool Equals(object obj) {
		return obj is Vector && this == (Vector)obj;
	}

	public override int GetHashCode() {
		// Hashes the same two fields that == compares, so equal spans hash equally.
		return new Microsoft.Xna.Framework.Vector2(Source, Length).GetHashCode();
	}
}
public struct Cuboid {
	public static Cuboid Zero = new Cuboid(Vector.Zero, Vector.Zero, Vector.Zero);

	public Vector X;
	public Vector Y;
	public Vector Z;

	public Cuboid(Vector x, Vector y, Vector z) {
		X = x;
		Y = y;
		Z = z;
	}

	public Cuboid(int posX, int posY, int posZ) {
		X = new Vector(posX, 1);
		Y = new Vector(posY, 1);
		Z = new Vector(posZ, 1);
	}

	public Cuboid(GeometryData geo) {
		X = new Vector(geo.X, 1);
		Y = new Vector(geo.Y, 1);
		Z = new Vector(geo.Z, 1);
	}

	public bool IntersectsWith(Cuboid cube) {
		return (
			X.IntersectsWith(cube.X) &&
			Y.IntersectsWith(cube.Y) &&
			Z.IntersectsWith(cube.Z)
		);
	}

	/// <summary>
	/// Passes if either cuboid encloses the other on all three axes, so swapping the arguments
	/// gives the same answer.
	/// </summary>
	public bool Contains(Cuboid cube) {
		return (
			(X.Contains(cube.X) && Y.Contains(cube.Y) && Z.Contains(cube.Z)) ||
			(cube.X.Contains(X) && cube.Y.Contains(Y) && cube.Z.Contains(Z))
		);
	}

	public void Offset(int x, int y, int z) {
		X.Offset(x);
		Y.Offset(y);
		Z.Offset(z);
	}

	/// <summary>
	/// Reads and writes only the X and Y sources. Z and all lengths stay unchanged.
	/// </summary>
	public Point Location {
		get {
			return new Point(X.Source, Y.Source);
		}
		set {
			X.Source = value.X;
			Y.Source = value.Y;
		}
	}

	public static bool operator ==(Cuboid a, Cuboid b) {
		return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
	}

	public static bool operator !=(Cuboid a, Cuboid b) {
		return a.X != b.X || a.Y != b.Y || a.Z != b.Z;
	}

	public override bool Equals(object obj) {
		return obj is Cuboid && this == (Cuboid)obj;
	}

	public override int GetHashCode() {
		return new Microsoft.Xna.Framework.Vector3(X.GetHashCode(), Y.GetHashCode(), Z.GetHashCode()).GetHashCode();
	}
}
