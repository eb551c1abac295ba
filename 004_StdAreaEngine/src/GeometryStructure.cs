using Microsoft.Xna.Framework;

using Microsoft;


public class GeometryTexture {
	public int M;

	public int C;

	public int Tex;

	public GeometryTexture() {
	}
}

public class GeometryData {
	//point in 3D space this geometry element sits at
	public int X, Y, Z;
	public GeometryTexture T;

	/// <summary>
	/// Set once at construction; geometry loaded by ActorMaterial has it null.
	/// </summary>
	public readonly IRenderable R;

	public GeometryData(IRenderable @ref) {
		this.R = @ref;
	}
}
