/*
 * Holds a tile-based area split into named rectangular blocks measured in cells; each block can
 * hold, per cell, a vertical stack of textures indexed by layer. LoadMaterial fills a table that
 * maps each material number to a set of offset pieces, and LoadBlocks defines the block
 * rectangles. A block's LoadGeometry needs that table and expands each placed material through it
 * into the block's stacks. SetThere stamps materials through the same table later, and GetThere
 * reads one layer. GetVisibleGeometry turns the stacks into pixel-positioned draw entries, filling
 * cells outside the sight window with a background tile.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.Xna.Framework;
using RVIILib;

public class Area : Element, IRenderable
{
	/// <summary>
	/// Pixel size of one cell; GetVisibleGeometry multiplies cell coordinates by these values and
	/// divides the vision rectangle by them.
	/// </summary>
	public const int CellWidth = 32;
	public const int CellHeight = 32;

	/// <summary>
	/// A named cell rectangle of the parent area whose geometry is loaded and dropped separately
	/// from other blocks.
	/// </summary>
	public class AreaBlock
	{
		private string myName;
		private Area myArea;
		/// <summary>
		/// Bounds are in cell units and are left empty by the public constructor. The stacks field
		/// below is a row-major array with one entry per cell at index Width * (y - Top) + (x -
		/// Left), and each entry is indexed by layer z.
		/// </summary>
		private Rectangle myGeometryBounds = new Rectangle();
		// myTowers content must be sorted from bottom to top
		private GeometryTexture[][] myTowers;

		public AreaBlock(string name, Area parent)
		{
			this.myName = name;
			this.myArea = parent;
		}

		internal AreaBlock(string name, Area parent, Rectangle bounds)
		{
			this.myName = name;
			this.myArea = parent;
			this.myGeometryBounds = bounds;
		}

		public string Name
		{
			get { return myName; }
		}

		public Area Area
		{
			get { return myArea; }
		}

		public Rectangle GeometryBounds
		{
			get { return myGeometryBounds; }
		}

		/// <summary>
		/// A block counts as loaded exactly while its stacks exist, which the constructors and
		/// Unload leave unset.
		/// </summary>
		public bool IsLoaded
		{
			get { return myTowers != null; }
		}

		/// <summary>
		/// Builds one loaded block covering the union of the given blocks' bounds and copies each
		/// block's rows into place. Union cells covered by no block keep null stacks, which
		/// GetThere and SetThere skip. Every input block's stacks are read, so each must be loaded.
		/// Example: blocks at (0,0,4,2) and (4,0,4,2) give bounds (0,0,8,2), and row k of the
		/// second lands at index 8 * k + 4.
		/// </summary>
		public static AreaBlock Combine(AreaBlock[] blocks)
		{
			// An empty input yields an unloaded block with no name, area or bounds.
			AreaBlock result = new AreaBlock(null, null);
			if (blocks.Length == 0)
				return result;

			result.myArea = blocks[0].myArea;
			result.myGeometryBounds = blocks[0].myGeometryBounds;
			for (int i = 1; i < blocks.Length; i++)
				result.myGeometryBounds = Rectangle.Union(result.myGeometryBounds, blocks[i].myGeometryBounds);
			result.myTowers = new GeometryTexture[result.myGeometryBounds.Width * result.myGeometryBounds.Height][];
			// Rows are copied one at a time because a block's row is contiguous in its own array
			// but lands at a wider stride in the result.
			for (int i = 0; i < blocks.Length; i++)
				for (int j = 0; j < blocks[i].myTowers.Length; j++)
					for (int k = 0; k < blocks[i].myGeometryBounds.Height; k++)
						Array.Copy(blocks[i].myTowers,
							blocks[i].myGeometryBounds.Width * k,
							result.myTowers,
							result.myGeometryBounds.Width * (blocks[i].myGeometryBounds.Top - result.myGeometryBounds.Top + k)
								+ (blocks[i].myGeometryBounds.Left - result.myGeometryBounds.Left),
							blocks[i].myGeometryBounds.Width);

			return result;
		}

		/// <summary>
		/// Returns null when the block is unloaded, the cell lies outside the bounds, the stack is
		/// missing or shorter than z, or that layer is empty.
		/// </summary>
		public GeometryTexture GetThere(int x, int y, int z)
		{
			if (!IsLoaded)
				return null;

			if (myGeometryBounds.Left <= x && x < myGeometryBounds.Right
				&& myGeometryBounds.Top <= y && y < myGeometryBounds.Bottom)
			{
				int rx = x - myGeometryBounds.Left;
				int ry = y - myGeometryBounds.Top;
				GeometryTexture[] s = myTowers[myGeometryBounds.Width * ry + rx];
				if (s != null && 0 <= z && z < s.Length)
				{
					GeometryTexture result = s[z];
					if (result != null)
					{
						return result;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Places material m with its origin at cell (x, y) and layer z, shifting each of its
		/// pieces by the piece's own offset. Pieces landing outside the bounds, on a null stack or
		/// below layer zero are dropped, and a stack that is too short is grown. An unknown m makes
		/// the dictionary lookup throw.
		/// </summary>
		public void SetThere(int x, int y, int z, int m)
		{
			if (!IsLoaded)
				return;

			foreach (GeometryData gd in myArea.myMaterialTable[m])
			{
				int cx = x + gd.X;
				int cy = y + gd.Y;
				int cz = z + gd.Z;
				if (myGeometryBounds.Left <= cx && cx < myGeometryBounds.Right
					&& myGeometryBounds.Top <= cy && cy < myGeometryBounds.Bottom)
				{
					int rx = cx - myGeometryBounds.Left;
					int ry = cy - myGeometryBounds.Top;
					GeometryTexture[] s = myTowers[myGeometryBounds.Width * ry + rx];
					if (s != null && 0 <= cz)
					{
						if (s.Length <= cz)
						{
							// Array.Resize hands back a new array, so it must be stored back into
							// the block or the write below would be lost.
							Array.Resize(ref s, cz + 1);
							myTowers[myGeometryBounds.Width * ry + rx] = s;
						}

						s[cz] = gd.T;
					}
				}
			}
		}

		/// <summary>
		/// Lists what to draw for the pixel rectangle vision. Cells inside the sight window, or the
		/// whole block when sight is null, yield their non-empty layers within the height range.
		/// Cells of vision outside that window yield one background entry at layer 0 with texture
		/// bg_tex. Entries carry pixel X and Y, with the layer in Z.
		/// </summary>
		public IList<GeometryData> GetVisibleGeometry(Rectangle vision, int bg_tex, Cuboid? sight)
		{
			if (!IsLoaded)
				return null;

			List<GeometryData> result = new List<GeometryData>(myTowers.Length * 2);

			// One background texture object is shared by every filler entry; M of 0 and C of -1
			// match the filler LoadGeometry puts in each stack.
			GeometryTexture bg_data = new GeometryTexture();
			bg_data.M = 0;
			bg_data.C = -1;
			bg_data.Tex = bg_tex;

			// Integer division drops partial cells: a vision of width 100 at X 10 gives cell X 0
			// and cell width 3.
			Rectangle visionCells = new Rectangle(
				vision.X / Area.CellWidth,
				vision.Y / Area.CellHeight,
				vision.Width / Area.CellWidth,
				vision.Height / Area.CellHeight);

			Rectangle sightCells;
			Vector height_range;
			if (sight.HasValue)
			{
				// The sight window is clipped to the block, so the background fill also covers
				// everything outside the block. The sight's Z is a half-open layer range from
				// Source to Target.
				sightCells = Rectangle.Intersect(
					myGeometryBounds,
					new Rectangle(sight.Value.X.Source, sight.Value.Y.Source, sight.Value.X.Length, sight.Value.Y.Length));
				height_range = sight.Value.Z;
			}
			else
			{
				sightCells = myGeometryBounds;
				// With no sight, every layer from 0 upward counts.
				height_range = new Vector(0, int.MaxValue);
			}

			// top '[]'
			for (int y = visionCells.Top; y < sightCells.Top; y++)
			{
				for (int x = visionCells.Left; x < visionCells.Right; x++)
				{
					GeometryData gData = new GeometryData(myArea);
					gData.X = x * CellWidth;
					gData.Y = y * CellHeight;
					gData.Z = 0;
					gData.T = bg_data;
					result.Add(gData);
				}
			}

			// Each sight row emits left filler, then the stacks, then right filler, so entries
			// come out row by row between the top and bottom bands.
			for (int cy = sightCells.Top; cy < sightCells.Bottom; cy++)
			{
				int ry = cy - myGeometryBounds.Top;
				// left '[]'
				for (int x = visionCells.Left; x < sightCells.Left; x++)
				{
					GeometryData gData = new GeometryData(myArea);
					gData.X = x * CellWidth;
					gData.Y = cy * CellHeight;
					gData.Z = 0;
					gData.T = bg_data;
					result.Add(gData);
				}

				// actual geometry
				for (int cx = sightCells.Left; cx < sightCells.Right; cx++)
				{
					int rx = cx - myGeometryBounds.Left;
					GeometryTexture[] gdt = myTowers[myGeometryBounds.Width * ry + rx];

					for (int cz = 0; cz < gdt.Length; cz++)
					{
						if (height_range.Source <= cz && cz < height_range.Target
							&& gdt[cz] != null)
						{
							// Higher layers are drawn raised, with every five layers moving the
							// tile up 16 pixels: layer 12 gives 12 / 5 = 2 and an offset of 32.
							// The shifted tile must touch vision to be listed.
							Rectangle vision2 = new Rectangle(
								cx * CellWidth, cy * CellHeight - cz / 5 * 16,
								CellWidth, CellHeight);

							if (vision.Intersects(vision2))
							{
								GeometryData gData = new GeometryData(myArea);
								gData.X = cx * CellWidth;
								gData.Y = cy * CellHeight;
								gData.Z = cz;
								gData.T = gdt[cz];
								result.Add(gData);
							}
						}
					}
				}

				// right '[]'
				for (int x = sightCells.Right; x < visionCells.Right; x++)
				{
					GeometryData gData = new GeometryData(myArea);
					gData.X = x * CellWidth;
					gData.Y = cy * CellHeight;
					gData.Z = 0;
					gData.T = bg_data;
					result.Add(gData);
				}
			}

			// bottom '[]'
			for (int y = sightCells.Bottom; y < visionCells.Bottom; y++)
			{
				for (int x = visionCells.Left; x < visionCells.Right; x++)
				{
					GeometryData gData = new GeometryData(myArea);
					gData.X = x * CellWidth;
					gData.Y = y * CellHeight;
					gData.Z = 0;
					gData.T = bg_data;
					result.Add(gData);
				}
			}

			return result;
		}

		/// <summary>
		/// Reads the whole stream and rebuilds the block's stacks. Every cell first gets a single
		/// background layer. Then each placement record is expanded through the material table and
		/// written at its cell and layer, with later pieces overwriting earlier ones at the same
		/// spot. Pieces whose cell lies outside the bounds are ignored, and the stream is closed
		/// once read.
		/// </summary>
		public void LoadGeometry(Stream strm)
		{
			List<GeometryData> geom;

			// Determine if stream is binary (compacted) or text geometry (digits)
			bool isBinary = false;
			byte[] source = null;
			using (BinaryReader parser = new BinaryReader(strm))
			{
				source = parser.ReadBytes((int)parser.BaseStream.Length);
				// Digit, comma, space, tab and line-break bytes all exceed 8, so any of the first
				// four bytes at or below 8 marks binary data. A stream shorter than four bytes is
				// read as text.
				if (source.Length >= 4)
				{
					for (int b = 0; b < 4; b++)
						if (source[b] <= 8)
						{
							isBinary = true;
							break;
						}
				}
			}

			if (isBinary)
			{
				// Binary records are 16 bytes: four 32-bit integers for x, y, layer and material,
				// in BitConverter's machine byte order. The capacity guesses two pieces per
				// record.
				geom = new List<GeometryData>(source.Length * 2 / 16);
				for (int i = 0; i < source.Length; i += 16)
				{
					int tx = BitConverter.ToInt32(source, i);
					int ty = BitConverter.ToInt32(source, i + 4);
					int tz = BitConverter.ToInt32(source, i + 8);
					int M = BitConverter.ToInt32(source, i + 12);

					foreach (GeometryData gds in myArea.myMaterialTable[M])
					{
						GeometryData gd = new GeometryData(myArea);
						gd.X = gds.X + tx;
						gd.Y = gds.Y + ty;
						gd.Z = gds.Z + tz;
						gd.T = gds.T;
						geom.Add(gd);
					}
				}
			}
			else
			{
				using (StreamReader parser = new StreamReader(new MemoryStream(source, false), Encoding.ASCII))
				{
					geom = new List<GeometryData>(65536);
					string line = parser.ReadLine();
					while (line != null)
					{
						// Text lines give x, y, layer and material as unsigned numbers, and lines
						// that don't match are skipped.
						Match cm = Regex.Match(line, @"\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)", RegexOptions.Compiled);
						if (cm.Success)
						{
							int tx = Util.ParseInt32(cm.Groups[1].Value);
							int ty = Util.ParseInt32(cm.Groups[2].Value);
							int tz = Util.ParseInt32(cm.Groups[3].Value);
							int M = Util.ParseInt32(cm.Groups[4].Value);

							foreach (GeometryData gds in myArea.myMaterialTable[M])
							{
								GeometryData gd = new GeometryData(myArea);
								gd.X = gds.X + tx;
								gd.Y = gds.Y + ty;
								gd.Z = gds.Z + tz;
								gd.T = gds.T;
								geom.Add(gd);
							}
						}
						line = parser.ReadLine();
					}
				}
			}

			// Stacks are rebuilt from scratch, so anything placed earlier with SetThere is lost on
			// reload.
			myTowers = new GeometryTexture[myGeometryBounds.Width * myGeometryBounds.Height][];
			GeometryTexture bg = new GeometryTexture();
			bg.M = 0;
			bg.C = -1;
			bg.Tex = 0;
			for (int y = myGeometryBounds.Top; y < myGeometryBounds.Bottom; y++)
			{
				int ry = y - myGeometryBounds.Top;
				for (int x = myGeometryBounds.Left; x < myGeometryBounds.Right; x++)
				{
					int rx = x - myGeometryBounds.Left;
					myTowers[myGeometryBounds.Width * ry + rx] = new GeometryTexture[] { bg };
				}
			}
			for (int i = 0; i < geom.Count; i++)
			{
				GeometryData gdata = geom[i];
				if (myGeometryBounds.Contains(gdata.X, gdata.Y))
				{
					int gi = myGeometryBounds.Width * (gdata.Y - myGeometryBounds.Top) + (gdata.X - myGeometryBounds.Left);
					GeometryTexture[] gsrta = myTowers[gi];
					// A stack grows to exactly Z + 1 layers, and any layers skipped in between
					// stay null.
					if (gsrta.Length < gdata.Z + 1)
					{
						Array.Resize(ref gsrta, gdata.Z + 1);
						myTowers[gi] = gsrta;
					}
					gsrta[gdata.Z] = gdata.T;
				}
			}
		}

		/// <summary>
		/// The bounds stay, so LoadGeometry can load the block again.
		/// </summary>
		public void Unload()
		{
			myTowers = null;
		}
	}

	/// <summary>
	/// Maps a material number to its pieces, each an offset from the placement point plus the
	/// texture to use there. The constructor resets it to an empty table, so LoadMaterial must run
	/// before any geometry is placed.
	/// </summary>
	private Dictionary<int, GeometryData[]> myMaterialTable = new Dictionary<int, GeometryData[]>();
	/// <summary>
	/// Empty until LoadBlocks replaces it.
	/// </summary>
	private AreaBlock[] myBlocks;

	public Area(string tagName)
		: base(tagName)
	{
		myMaterialTable = new Dictionary<int, GeometryData[]>();
		myBlocks = new AreaBlock[0];
	}

	public override Element Duplicate(string newTag)
	{
		Area clone = new Area(newTag);
		CopyTo(clone);
		return clone;
	}

	/// <summary>
	/// Parses lines of the form ID, X, Y, Z, C, T, where X, Y and T may be negative. Lines naming
	/// the same ID add pieces to it in file order, and lines that don't match are skipped.
	/// </summary>
	private static Dictionary<int, GeometryData[]> ParseMaterialDictionary(Stream strm)
	{
		// Material 0 starts with one default piece, so a line with ID 0 adds to it rather than
		// replacing it.
		Dictionary<int, List<GeometryData>> pre_mtable = new Dictionary<int, List<GeometryData>>(100);

		// first, set up '_' as the 0 material
		pre_mtable[0] = new List<GeometryData>(new GeometryData[] { new GeometryData(null) });

		using (StreamReader parser = new StreamReader(strm, Encoding.ASCII))
		{
			string line;
			while ((line = parser.ReadLine()) != null)
			{
				Match mm = Regex.Match(line,
					@"\s*(\d+)\s*,\s*(-?\d+)\s*,\s*(-?\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*(-?\d+)",
					RegexOptions.Compiled);
				if (mm.Success)
				{
					int ID = Util.ParseInt32(mm.Groups[1].Value);
					int X = Util.ParseInt32(mm.Groups[2].Value);
					int Y = Util.ParseInt32(mm.Groups[3].Value);
					int Z = Util.ParseInt32(mm.Groups[4].Value);
					int C = Util.ParseInt32(mm.Groups[5].Value);
					int T = Util.ParseInt32(mm.Groups[6].Value);

					GeometryData gd = new GeometryData(null);
					gd.X = X; gd.Y = Y; gd.Z = Z;
					gd.T = new GeometryTexture();
					gd.T.M = ID;
					gd.T.C = C;
					gd.T.Tex = T;

					List<GeometryData> slot = null;
					if (!pre_mtable.TryGetValue(ID, out slot))
					{
						slot = new List<GeometryData>(4);
						pre_mtable.Add(ID, slot);
					}
					slot.Add(gd);
				}
			}
		}

		Dictionary<int, GeometryData[]> mtable = new Dictionary<int, GeometryData[]>(pre_mtable.Count);
		foreach (int k in pre_mtable.Keys)
			mtable[k] = pre_mtable[k].ToArray();
		return mtable;
	}

	public TextureInfo TextureInfo
	{
		// Stored as script data under the key Texture; the getter casts whatever instance is
		// stored there.
		get { return (TextureInfo)this.GetData("Texture").Instance; }
		set { this.SetData("Texture", new ScriptValue(value)); }
	}

	/// <summary>
	/// Sets the texture number of piece i of material m; an unknown m throws, and i must index that
	/// material's pieces.
	/// </summary>
	public void SetAreaMaterial(int m, int i, int t)
	{
		myMaterialTable[m][i].T.Tex = t;
	}

	public void LoadMaterial(Stream strm)
	{
		myMaterialTable = ParseMaterialDictionary(strm);
	}

	/// <summary>
	/// Callers get a read-only view of the current array, which LoadBlocks replaces rather than
	/// changes.
	/// </summary>
	public IList<AreaBlock> GetBlocks()
	{
		return Array.AsReadOnly(myBlocks);
	}

	/// <summary>
	/// Replaces the block list with one unloaded block per line of the form x, y, right, bottom,
	/// name, where right and bottom are inclusive cell coordinates. Example: 2, 3, 9, 7, hall gives
	/// w = 10 and h = 8, so the rectangle is (2, 3, 8, 5).
	/// </summary>
	public void LoadBlocks(Stream strm)
	{
		List<AreaBlock> ab = new List<AreaBlock>(4);
		using (StreamReader parser = new StreamReader(strm, Encoding.ASCII))
		{
			string line;
			while ((line = parser.ReadLine()) != null)
			{
				Match cm = Regex.Match(line, @"\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*(\w+)", RegexOptions.Compiled);
				if (cm.Success)
				{
					int x = Util.ParseInt32(cm.Groups[1].Value);
					int y = Util.ParseInt32(cm.Groups[2].Value);
					int w = Util.ParseInt32(cm.Groups[3].Value) + 1;
					int h = Util.ParseInt32(cm.Groups[4].Value) + 1;
					string name = cm.Groups[5].Value;
					ab.Add(new AreaBlock(name, this, new Rectangle(x, y, w - x, h - y)));
				}
			}
		}
		myBlocks = ab.ToArray();
	}
}
