using System.Collections.Generic;
using RVIILib;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;

/// <summary>
/// Contains 3D geometry texture information that is used to
/// create a three dimensional actor.
/// </summary>
public class ActorMaterial : Element, IRenderable {
	/// <summary>
	/// Maps a motion name to its frames, each frame holding its geometry elements.
	/// </summary>
	private Dictionary<string, GeometryData[][]> myMaterial;

	public ActorMaterial(string tagName) : base(tagName) {
		myMaterial = CollectionUtil.CreateCaseInsensitiveDictionary<GeometryData[][]>(4);
	}

	public override Element Duplicate(string newTag) {
		ActorMaterial clone = new ActorMaterial(newTag);
		CopyTo(clone);
		return clone;
	}

	public TextureInfo TextureInfo {
		get { return (TextureInfo)this.GetData("Texture").Instance; }
		set { this.SetData("Texture", new ScriptValue(value)); }
	}

	/// <summary>
	/// Is this actor capable of having a certain motion?
	/// If not, returns 0, otherwise the number of frames the motion has.
	/// </summary>
	public int HasMotion(string name) {
		// Counts frame slots allocated on first load, not frames actually loaded. Returns 0 until
		// LoadMaterial has run for the motion.
		if (myMaterial.ContainsKey(name)) {
			return myMaterial[name].Length;
		}
		return 0;
	}

	/// <summary>
	/// Returns the geometry at a particular frame in this motion
	/// </summary>
	public GeometryData[] GetGeometry(string motion, int frame) {
		if (motion == null || !myMaterial.ContainsKey(motion)) {
			return new GeometryData[0];
		}
		// The frame must lie in 0 to HasMotion - 1 or this throws; a slot never loaded returns
		// null.
		return myMaterial[motion][frame];
	}

	public void LoadMaterial(Stream strm, string motion, int frame) {
		if (!myMaterial.ContainsKey(motion)) {
			// The element data under the motion name must be a list. Its Count fixes the frame
			// count, and only on the first load.
			myMaterial.Add(motion, new GeometryData[((System.Collections.IList)this.GetData(motion).Instance).Count][]);
		}

		List<GeometryData> materialArray = new List<GeometryData>();

		using (StreamReader sReader = new StreamReader(strm, Encoding.ASCII)) {
			string line = sReader.ReadLine();
			while (line != null) {
				// Each line holds x, y, z, c, t, and z and c take no minus sign. Lines that don't
				// match are skipped. "-3, 4, 2, 1, 7" gives X -3, Y 4, Z 2, C 1, Tex 7.
				Match match = Regex.Match(line, @"\s*(-?\d+)\s*,\s*(-?\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*(-?\d+)", RegexOptions.Compiled);
				if (match.Success) {
					int x = Util.ParseInt32(match.Groups[1].Value);
					int y = Util.ParseInt32(match.Groups[2].Value);
					int z = Util.ParseInt32(match.Groups[3].Value);
					int c = Util.ParseInt32(match.Groups[4].Value);
					int t = Util.ParseInt32(match.Groups[5].Value);

					GeometryData geo = new GeometryData(null);
					geo.X = x;
					geo.Y = y;
					geo.Z = z;
					geo.T = new GeometryTexture();
					geo.T.M = 0;
					geo.T.C = c;
					geo.T.Tex = t;

					materialArray.Add(geo);
				}

				line = sReader.ReadLine();
			}
		}
		myMaterial[motion][frame] = materialArray.ToArray();
	}

}
