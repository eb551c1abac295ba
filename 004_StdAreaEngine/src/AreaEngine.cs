/*
 * Runs a scripted area engine: it keeps per-process actor and zone lists, answers script commands
 * about actors, zones, collisions, the view and effects, and draws map geometry and actors in
 * depth order. The primary actor drives loading. Setting it, or moving it, calls LoadIt, which
 * queues a pair of block arrays (load, unload) and signals a background thread. That thread loads
 * block files, combines them and publishes the result through myLoadedBlock, which Tick swaps into
 * myCurrentBlock on the game thread. Loader exceptions travel the same way and are rethrown by
 * Tick. Render and the collision queries read map geometry from myCurrentBlock, so loaded blocks
 * appear from the next Tick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

using Microsoft.Xna.Framework;
using RVIILib;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Most commands below act on the AreaInfo of the calling script thread's process; GetCommandMap
/// registers them by name.
/// </summary>
public class AreaEngine : AppActionEngine {

	/// <summary>
	/// The actor the camera follows and that block loading centres on. Its PositionChanged event is
	/// subscribed while it is set; with it null, CurrentArea is null and LoadIt does nothing.
	/// </summary>
	private IGlobalActor myPrimaryActor;
	/// <summary>
	/// Starts at 0, so the loader thread blocks until LoadIt or EndOfAction releases it. More than
	/// 100 outstanding releases makes Semaphore.Release throw.
	/// </summary>
	private Semaphore myLoadingSignal = new Semaphore(0, 100);
	/// <summary>
	/// Holds requests as consecutive pairs, a load array followed by an unload array, so the loader
	/// dequeues two at a time; guarded by locking this queue.
	/// </summary>
	private Queue<Area.AreaBlock[]> myLoadingBlocks = new Queue<Area.AreaBlock[]>(4);
	private Thread myBlockLoadingThread;
	/// <summary>
	/// Set by the loader thread when it dies; Tick takes and clears it atomically.
	/// </summary>
	private Exception myBlockLoadingThreadException;
	/// <summary>
	/// Pixel shift added to the camera rectangle after centring; set by ShiftView.
	/// </summary>
	private Point myViewShift = Point.Zero;
	/// <summary>
	/// Geometry read by Render and the collision tests. It starts as an empty block with no area,
	/// so the first LoadIt with a primary actor sees a new area and resets it.
	/// </summary>
	private Area.AreaBlock myCurrentBlock = new Area.AreaBlock(null, null);
	/// <summary>
	/// Combined block published by the loader; Tick swaps it out for null, so each published block
	/// is installed once.
	/// </summary>
	private Area.AreaBlock myLoadedBlock;
	/// <summary>
	/// When set, the camera centres on this pixel point instead of following the primary actor.
	/// </summary>
	private Point? myViewCenter = null;
	/// <summary>
	/// Cell rectangles that Tick writes into the current block with SetThere on every tick; cleared
	/// when the area changes.
	/// </summary>
	private List<Rectangle> geo_overwrite = new List<Rectangle>();
	private List<ShaderInfo> myEffects = new List<ShaderInfo>();
	/// <summary>
	/// Default spans 0 to int.MaxValue on each axis, so nothing at non-negative coordinates is
	/// hidden.
	/// </summary>
	private Cuboid myVisibility = new Cuboid(new Vector(0, int.MaxValue), new Vector(0, int.MaxValue), new Vector(0, int.MaxValue));
	private IList<GeometryData> myPrevVisibleGeometry;
	/// <summary>
	/// Background texture number passed to GetVisibleGeometry; ChangeBGTex with no arguments sets
	/// 0.
	/// </summary>
	private int myBackground;

	/// <summary>
	/// One entry per process started by cmdBeginAreaProcess, removed in EndProcess.
	/// </summary>
	private Dictionary<ActionProcessInfo, AreaInfo> myAreaInfoMap =
		new Dictionary<ActionProcessInfo, AreaInfo>();

	/// <summary>
	/// The loader thread starts at once and waits on myLoadingSignal; as a background thread it
	/// does not keep the application alive.
	/// </summary>
	public AreaEngine(UnregisterActionCallback unreg, ModuleInfo script, ScriptValue[] args)
		: base(unreg, script, args) {
		myBlockLoadingThread = new Thread(new ThreadStart(BlockLoadingThreadProc));
		myBlockLoadingThread.IsBackground = true;
		myBlockLoadingThread.Name = "Block Loading Thread";
		myBlockLoadingThread.Start();
	}

	/// <summary>
	/// The queue is cleared before the release, so unless another pair is queued in between, the
	/// loader wakes to an empty queue and leaves its loop.
	/// </summary>
	public override void EndOfAction() {
		lock (myLoadingBlocks) {
			myLoadingBlocks.Clear();
			myLoadingSignal.Release();
		}
		base.EndOfAction();
	}

	/// <summary>
	/// Throws KeyNotFoundException if the process has no AreaInfo, and Dictionary.Add throws on a
	/// duplicate tag (case-insensitive) before the list changes. OrderInClass is one more than the
	/// current last actor's, so numbers keep rising after removals: with A=1, B=2, C=3, removing A
	/// and adding D gives D=4.
	/// </summary>
	private void AddActor(ActionProcessInfo api, Actor theActor) {
		AreaInfo areaInfo = myAreaInfoMap[api];
		areaInfo.ActorDic.Add(theActor.Tag, theActor);
		areaInfo.Actors.Add(theActor);
		if (areaInfo.Actors.Count > 1) {
			theActor.OrderInClass = areaInfo.Actors[areaInfo.Actors.Count - 2].OrderInClass + 1;
		}
		else {
			theActor.OrderInClass = 1;
		}
	}

	/// <summary>
	/// Removes from both the list and the tag dictionary; the other actors keep their OrderInClass.
	/// </summary>
	private void RemoveActor(ActionProcessInfo api, Actor theActor) {
		AreaInfo areaInfo = myAreaInfoMap[api];
		areaInfo.Actors.Remove(theActor);
		areaInfo.ActorDic.Remove(theActor.Tag);
	}

	/// <summary>
	/// Returns null when the calling thread's process was not started by BeginAreaProcess.
	/// </summary>
	private AreaInfo ActorInCurrentProcess {
		get {
			if (!myAreaInfoMap.ContainsKey(CurrentThread.Process)) {
				return null;
			}

			return myAreaInfoMap[CurrentThread.Process];
		}
	}

	/// <summary>
	/// Linear search by reference. With a null area (no primary actor) it matches only an AreaInfo
	/// whose Area is null.
	/// </summary>
	private AreaInfo GetAreaInfo(Area a) {
		foreach (AreaInfo ai in myAreaInfoMap.Values) {
			if (ReferenceEquals(ai.Area, a)) {
				return ai;
			}
		}
		return null;
	}

	private Area CurrentArea {
		get {
			return myPrimaryActor != null ? myPrimaryActor.Area : null;
		}
	}

	/// <summary>
	/// The process's AreaInfo is dropped after the base class ends the process.
	/// </summary>
	protected override void EndProcess(ActionProcessInfo api) {
		base.EndProcess(api);

		myAreaInfoMap.Remove(api);
	}

	/// <summary>
	/// Comparison for List.Sort. Null comes first, then items sort by ascending Z, then Y, then X,
	/// so later items draw over earlier ones. On a full position tie the renderer's type decides,
	/// and Area geometry goes under the other types. Within Actors, Heroes or Vehicles the higher
	/// OrderInClass sorts first: orders 1 and 2 give 2 - 1 = 1, so order 1 is drawn later, on top.
	/// </summary>
	private static int GeometryOrdering(GeometryData g1, GeometryData g2) {
		if (ReferenceEquals(g1, g2)) {
			return 0;
		}
		if (g1 == null && g2 != null) {
			return -1;
		}
		if (g1 != null && g2 == null) {
			return 1;
		}

		if (g1.Z != g2.Z) {
			return g1.Z - g2.Z;
		}
		if (g1.Y != g2.Y) {
			return g1.Y - g2.Y;
		}
		if (g1.X != g2.X) {
			return g1.X - g2.X;
		}

		IRenderable r1 = g1.R;
		IRenderable r2 = g2.R;

		if (r1 is Hero) {
			if (r2 is Hero) {
				return ((Hero)g2.R).OrderInClass - ((Hero)g1.R).OrderInClass;
			}
			else {
				return 1;
			}
		}
		else if (r1 is Actor) {
			if (r2 is Actor) {
				return ((Actor)r2).OrderInClass - ((Actor)r1).OrderInClass;
			}
			else if (r2 is Hero) {
				return -1;
			}
			else {
				return 1;
			}
		}
		else if (r1 is Vehicle) {
			if (r2 is Vehicle) {
				return ((Vehicle)r2).OrderInClass - ((Vehicle)r1).OrderInClass;
			} else if (r2 is Area) {
				return 1;
			}
			else {
				return -1;
			}
		}
		else if (r1 is Area) {
			if (!(r2 is Area)) {
				return -1;
			}
			else {
				return 0;
			}
		}
		else {
			return 0;
		}
	}

	/// <summary>
	/// tex is a 1-based cell index into a row-major texture sheet; its sign is ignored here because
	/// Render uses it to choose flipping. Example: tex = -7 and 4 cells per line gives index 6,
	/// column 2, row 1, so the source is at (2*CellWidth, 1*CellHeight).
	/// </summary>
	private static Rectangle CalcSourceBounds(int tex, int cellsInLine) {
		return new Rectangle(
			(Math.Abs(tex) - 1) % cellsInLine * Area.CellWidth,
			(Math.Abs(tex) - 1) / cellsInLine * Area.CellHeight,
			Area.CellWidth, Area.CellHeight);
	}

	/**
	 * !< GeometryTexture.T を使用して各ジオメトリのテクスチャを決定する．
	 * !< ジオメトリのソートはジオメトリの実体ではなく，参照に対して
	 * !< 報告されたのでスピード上の問題はないはず．
	 */
	public override void Render(IGraphicsDevice r) {
		// The device must be a GraphicsObjects or the cast throws. The map and actors are drawn
		// only when the current area has an AreaInfo; effects and process rendering run either
		// way.
		GraphicsObjects rs = (GraphicsObjects)r;

		AreaInfo ai = GetAreaInfo(CurrentArea);
		if (ai != null) {
			// Only the window's width and height are kept; X and Y are overwritten below.
			Rectangle scrPos = Johan_Sebastian_Bach.Global.Game.Window.ClientBounds;
			if (!myViewCenter.HasValue) {
				Point p = myPrimaryActor.Bounds.Location;
				// Puts the centre of the primary actor's cell at the centre of the screen. With
				// 16-pixel cells, a 640-pixel window and p.X = 10: 160 + (16 - 640) / 2 = -152,
				// and cell pixels 160..176 have their centre 168 at screen x 320.
				scrPos.X = p.X * Area.CellWidth + (Area.CellWidth - scrPos.Width) / 2;
				scrPos.Y = p.Y * Area.CellHeight + (Area.CellHeight - scrPos.Height) / 2;
				// Each 5 Z units lift the view by 16 pixels, using integer division: Z 0 to 4
				// gives no lift and Z 10 gives -32. The actor's pixel Offset is then added.
				scrPos.Offset(0, myPrimaryActor.Bounds.Z.Source / 5 * -16);
				scrPos.Offset(myPrimaryActor.Offset);
			}
			else {
				scrPos.X = myViewCenter.Value.X - scrPos.Width / 2;
				scrPos.Y = myViewCenter.Value.Y - scrPos.Height / 2;
			}
			scrPos.Offset(myViewShift);
			// Copy of the camera rectangle grown to whole cells, so the geometry query covers
			// partly shown cells. Example with 16-pixel cells: X = 168 and Width = 640 give Width
			// 656 and X 160.
			Rectangle scrPos_with_cood = scrPos;
			if (scrPos_with_cood.X % Area.CellWidth != 0) {
				scrPos_with_cood.Width += Area.CellWidth - scrPos_with_cood.Width % Area.CellWidth;
				scrPos_with_cood.X -= scrPos_with_cood.X % Area.CellWidth;
			}
			if (scrPos_with_cood.Width % Area.CellWidth != 0) {
				scrPos_with_cood.Width += Area.CellWidth - scrPos_with_cood.Width % Area.CellWidth;
			}
			if (scrPos_with_cood.Y % Area.CellHeight != 0) {
				scrPos_with_cood.Height += Area.CellHeight - scrPos_with_cood.Height % Area.CellHeight;
				scrPos_with_cood.Y -= scrPos_with_cood.Y % Area.CellHeight;
			}
			if (scrPos_with_cood.Height % Area.CellHeight != 0) {
				scrPos_with_cood.Height += Area.CellHeight - scrPos_with_cood.Height % Area.CellHeight;
			}
			// One extra cell on every side keeps sprites that straddle the screen edge.
			scrPos_with_cood.Inflate(Area.CellWidth, Area.CellHeight);

			// リストの確保と初期化
			myPrevVisibleGeometry = myCurrentBlock.GetVisibleGeometry(scrPos_with_cood, myBackground, myVisibility);
			List<GeometryData> thisVisibleGeometry;
			if (myPrevVisibleGeometry != null) {
				// Capacity is doubled to leave room for actor geometry without regrowing.
				thisVisibleGeometry = new List<GeometryData>(myPrevVisibleGeometry.Count * 2);
				thisVisibleGeometry.AddRange(myPrevVisibleGeometry);
			}
			else {
				thisVisibleGeometry = new List<GeometryData>(256);
			}
			// Collects this process's actors, then every Vehicle and Hero element in the current
			// area; each needs Visible, a Material and a TextureInfo.
			List<IActor> onScreen = new List<IActor>(ai.Actors.Count + 8);

			// Actor
			foreach (IActor a in ai.Actors) {
				if (a.Visible && a.Material != null && a.TextureInfo != null)
					// scrPos_with_cood を使って画面外のアクターの描画をセーブする場面かもしれないが
					// マップ サイズが 999x999 を超えられるかどうか判らないので当面の oK MEMO
					onScreen.Add(a);
			}

			// Vehicle
			foreach (Element e in Element.GetElements("Vehicle")) {
				Vehicle v = (Vehicle)e;
				if (v.Area == CurrentArea && v.Visible && v.Material != null && v.TextureInfo != null)
					onScreen.Add(v);
			}

			// Hero
			foreach (Element e in Element.GetElements("Hero")) {
				Hero h = (Hero)e;
				if (h.Area == CurrentArea && h.Visible && h.Material != null && h.TextureInfo != null)
					onScreen.Add(h);
			}

			// Actors outside myVisibility are skipped whole. Each geometry cell is tested in
			// pixels, with the Z lift applied only for this test; the stored Y stays unlifted
			// because the draw step applies the lift.
			foreach (IActor a in onScreen) {
				Cuboid cb = a.Bounds;
				if (!myVisibility.IntersectsWith(cb)) continue;
				foreach (GeometryData geo in a.GetCurrentGeometry()) {
					if (!scrPos_with_cood.Intersects(new Rectangle(
					    (cb.X.Source + geo.X) * Area.CellWidth + a.Offset.X,
					    (cb.Y.Source + geo.Y) * Area.CellHeight + a.Offset.Y - (cb.Z.Source + geo.Z) / 5 * 16,
					    Area.CellWidth, Area.CellHeight)))
						continue;
					// Actor geometry is stored in pixels, in the same units the draw loop
					// subtracts scrPos from for map geometry.
					GeometryData g = new GeometryData(a);
					g.X = (cb.X.Source + geo.X) * Area.CellWidth + a.Offset.X;
					g.Y = (cb.Y.Source + geo.Y) * Area.CellHeight + a.Offset.Y;
					g.Z = cb.Z.Source + geo.Z;
					g.T = geo.T;
					thisVisibleGeometry.Add(g);
				}
			}

			// Sorting after the merge interleaves actors with map tiles by Z, Y and X.
			thisVisibleGeometry.Sort(GeometryOrdering);

			// Source rectangle and flip are recomputed only when the sheet or tex number differs
			// from the previous item, which is cheap when sorted runs share a texture.
			TextureInfo prevImage = null;
			int prevTexNum = 0;
			Rectangle sourceBounds = Rectangle.Empty;
			SpriteEffects spriteEffects = SpriteEffects.None;

			// Point sampling keeps pixels sharp when magnified.
			rs.SpriteBatch.GraphicsDevice.SamplerStates[0].MagFilter = TextureFilter.None;

			for (int i = 0; i < thisVisibleGeometry.Count; i++) {
				GeometryData geo = thisVisibleGeometry[i];
				// Items with no sheet or tex 0 are not drawn.
				if (geo.R.TextureInfo == null || geo.T.Tex == 0) continue;
				if (!ReferenceEquals(prevImage, geo.R.TextureInfo) || geo.T.Tex != prevTexNum) {
					prevImage = geo.R.TextureInfo;
					prevTexNum = geo.T.Tex;
					// Cells per line come from the sheet's pixel width divided by CellWidth.
					sourceBounds = CalcSourceBounds(prevTexNum, prevImage.Instance.Width / Area.CellWidth);
					// A negative tex draws the cell mirrored horizontally.
					spriteEffects = prevTexNum > 0 ? SpriteEffects.None : SpriteEffects.FlipHorizontally;
				}
			    // The area's "Mag" data is read per item. When true, the position is doubled and
			    // shifted by half the screen, which scales about the screen centre: in a 640x480
			    // window, a point at (320, 240) relative to the camera stays at (320, 240).
			    if(CurrentArea.GetData("Mag").AsBoolean()) {
			        //2x
			        Vector2 p = new Vector2((geo.X - scrPos.X) * 2 - scrPos.Width / 2,
			                                (geo.Y - geo.Z / 5 * 16 - scrPos.Y)
			                                * 2 - scrPos.Height / 2);
				    rs.SpriteBatch.Draw(prevImage.Instance, p, sourceBounds, Color.White, 0.0f, Vector2.Zero,
				                        new Vector2(2,2), spriteEffects, 0.0f);
			    } else {
			        //~1x
			        Vector2 p = new Vector2(geo.X - scrPos.X, geo.Y - geo.Z / 5 * 16 - scrPos.Y);
				    rs.SpriteBatch.Draw(prevImage.Instance, p, sourceBounds, Color.White, 0.0f, Vector2.Zero,
				                        Vector2.One, spriteEffects, 0.0f);
			    }
			}
		}

		// Full-screen effects run in list order after the map, before the processes and the base
		// class render.
		foreach (ShaderInfo s in myEffects)
			ApplyFullScreenEffect(r, s.Instance);

		RenderAllProcess(r);

		base.Render(r);
	}

	/// <summary>
	/// Returns copies of the actor's geometry in absolute cell coordinates, with Z rounded down to
	/// a multiple of 5 (Z source 12 plus geo.Z 4 gives 15). The out values are the lowest and
	/// highest of those Zs; they start at 99 and 0, which an actor with no geometry returns
	/// unchanged. Because the copies are new objects, callers may shift them freely.
	/// </summary>
	private IList<GeometryData> GetActorGeometry(IActor theActor, out int moverFloor, out int moverCeiling) {
		moverCeiling = 0;
		moverFloor = 99;
		List<GeometryData> ret = new List<GeometryData>(4);
		
		Cuboid actorBounds = theActor.Bounds;
		foreach (GeometryData geo in theActor.GetCurrentGeometry()) {
			// act like 0x0x0!
			GeometryData actual = new GeometryData(theActor);
			actual.X = actorBounds.X.Source + geo.X;
			actual.Y = actorBounds.Y.Source + geo.Y;
			actual.Z = (actorBounds.Z.Source + geo.Z) / 5 * 5;
			actual.T = geo.T;

			moverCeiling = Math.Max(actual.Z, moverCeiling);
			moverFloor = Math.Min(actual.Z, moverFloor);
			ret.Add(actual);
		}

		return ret;
	}

	/// <summary>
	/// Builds a search box from the actor's geometry, grown by one cell in X and Y on each side and
	/// widened to whole 5-unit Z layers. A single cell at (0,0,0) gives X from -1 with length 3 and
	/// Z from 0 with length 5. The box is placed at center.Location, and only this process's actors
	/// are tested against it by their Bounds.
	/// </summary>
	private IActor[] GetAroundActors(IActor center) {
		List<IActor> ret = new List<IActor>(4);
		int wx_min = int.MaxValue;
		int wx_max = int.MinValue;
		int wy_min = int.MaxValue;
		int wy_max = int.MinValue;
		int wz_min = int.MaxValue;
		int wz_max = int.MinValue;

		foreach (GeometryData geo in center.GetCurrentGeometry()) {
			wx_min = Math.Min(geo.X - 1, wx_min);
			wx_max = Math.Max(geo.X + 1 + 1, wx_max);
			wy_min = Math.Min(geo.Y - 1, wy_min);
			wy_max = Math.Max(geo.Y + 1 + 1, wy_max);
			wz_min = Math.Min(geo.Z / 5 * 5, wz_min);
			wz_max = Math.Max((geo.Z / 5 + 1) * 5, wz_max);
		}

		Cuboid centerBounds = center.Location;
		Cuboid aroundBounds = new Cuboid(
			new Vector(centerBounds.X.Source + wx_min, wx_max - wx_min),
			new Vector(centerBounds.Y.Source + wy_min, wy_max - wy_min),
			new Vector(centerBounds.Z.Source / 5 * 5 + wz_min, wz_max - wz_min));
		
		foreach (Actor a in ActorInCurrentProcess.Actors) {
			if (ReferenceEquals(a, center)) continue;
			if (aroundBounds.IntersectsWith(a.Bounds)) {
				ret.Add(a);
			}
		}

		return ret.ToArray();
	}

	/// <summary>
	/// 地面のz座標を取得する．
	/// </summary>
	private int GetGroundLevel(Area theArea, IActor theActor) {
		int ceiling, floor;
		IList<GeometryData> actorGeo = GetActorGeometry(theActor, out floor, out ceiling);
		foreach (GeometryData geo in actorGeo) {
			if (geo.Z != floor) continue;
			for (int i = floor; i >= 0; i -= 5) {
				if (myCurrentBlock.GetThere(geo.X, geo.Y, i) != null)
					return i;
			}
		}

		return 0;
	}

	/// <summary>
	/// Candidates are the first visible Hero with OrderInClass 1 in the area, every visible Vehicle
	/// there, and this process's actors, minus the mover. Returns true when some mover cell shares
	/// a cell with a candidate and their C masks share a bit; false when cells overlap but no masks
	/// do; null when no cells overlap. thereActor holds the last overlapping actor seen.
	/// </summary>
	private bool? TestCollisionWithActor(IActor theActor, IList<GeometryData> moverGeo, out IActor thereActor) {
		thereActor = null;

		List<IActor> actors = new List<IActor>(100);
		
		foreach (Element e in Element.GetElements("Hero")) {
			Hero h = (Hero)e;
			if (h.OrderInClass == 1 && h.Area == ActorInCurrentProcess.Area && h.Visible) {
				actors.Add(h);
				break;
			}
		}

		foreach (Element e in Element.GetElements("Vehicle")) {
			Vehicle v = (Vehicle)e;
			if (v.Area == ActorInCurrentProcess.Area && v.Visible) {
				actors.Add(v);
			}
		}

		foreach (Actor a in ActorInCurrentProcess.Actors) {
			actors.Add(a);
		}

		// List.Remove drops only the first match, so a mover found in both the element and process
		// lists would still appear once.
		actors.Remove(theActor);

		foreach (GeometryData moverGeo_p in moverGeo) {
			int x = moverGeo_p.X;
			int y = moverGeo_p.Y;
			int z = moverGeo_p.Z;
			int moverAtt = moverGeo_p.T.C;
			
			foreach (IActor actor in actors) {
				Cuboid actorBounds = actor.Bounds;
				foreach (GeometryData actorGeoRel in actor.GetCurrentGeometry()) {
					int gx = actorBounds.X.Source + actorGeoRel.X;
					if (gx != x)
						continue;
					int gy = actorBounds.Y.Source + actorGeoRel.Y;
					if (gy != y)
						continue;
					// Snapped to 5-unit layers, as the mover's Z already is.
					int gz = (actorBounds.Z.Source + actorGeoRel.Z) / 5 * 5;
					if (gz != z)
						continue;

					thereActor = actor;
					// No shared C bits means the two pass through each other; the break leaves
					// this actor's geometry and goes on to the next actor.
					if ((moverAtt & actorGeoRel.T.C) == 0) {
						// do not collide
						break;
					}
					else {
						return true;
					}
				}
			}
		}

		return (thereActor == null) ? (bool?) null : false;
	}

	/** !< ignoreCollision: 強制移動の時は true にしてアクター間の当たり判定しない． */
	private bool CheckGroundCollision(Area theArea, IActor theActor, bool ignoreCollision, ref GeometryData thereGeo) {
		// Under each of the mover's lowest cells, scans down in steps of 5 and records the hit as
		// thereGeo and thereZ. With ignoreCollision, refuseToMove becomes true on any hit, so the
		// method returns false once ground is found; cmdGetGroundMaterial uses only thereGeo.
		// Otherwise refusal means the ground's and mover's C masks share no bit, and the actor
		// test, when cells overlap, overrides that ground verdict.
		int ceiling, floor;
		IList<GeometryData> moverGeo = GetActorGeometry(theActor, out floor, out ceiling);
		int thereZ = 0;
		bool refuseToMove = false;
		// 一番の足元を調査する
		foreach (GeometryData moverGeo_p in moverGeo) {
			if (moverGeo_p.Z != floor) continue;
			for (int i = floor; i >= 0; i -= 5) {
				// 足元より上にジオメトリが無いことは自明
				if (i < thereZ) continue;
				GeometryTexture there = myCurrentBlock.GetThere(moverGeo_p.X, moverGeo_p.Y, i);
				if (there != null) {
					GeometryData thereGeo_opt = new GeometryData(myCurrentBlock.Area);
					thereGeo_opt.X = moverGeo_p.X;
					thereGeo_opt.Y = moverGeo_p.Y;
					thereGeo_opt.Z = i;
					thereGeo_opt.T = there;
					thereGeo = thereGeo_opt;
					thereZ = i;
					refuseToMove = ignoreCollision || (there.C & moverGeo_p.T.C) == 0;
					break;
				}
			}
		}

		if (!ignoreCollision) {
			foreach (GeometryData geo in moverGeo) {
				// Lowers or raises the copied geometry so its floor sits on the found ground
				// before testing actors; the actor itself is not moved.
				geo.Z += thereZ - floor;
			}

			bool? actorTest = TestCollisionWithActor(theActor, moverGeo, out var _);
			return !(actorTest ?? refuseToMove);
		}
		return !refuseToMove;
	}

	/// <summary>
	/// Moves copies of the actor's geometry to the target cell. It returns true at once if any
	/// moved cell has no map geometry at Z 0. Otherwise thereZ becomes the highest step found at
	/// Z+5, Z or Z-5 under the bottom cells; a hovering Vehicle keeps its floor. The result is the
	/// actor test at that height when cells overlap, and else the negated refusal.
	/// </summary>
	private bool TestCollision(IActor theActor, Point location, out IActor thereActor, out int thereZ) {
		int ceiling, floor;
		IList<GeometryData> moverGeo = GetActorGeometry(theActor, out floor, out ceiling);
		
		thereActor = null;
		thereZ = 0;
		if (ReferenceEquals(theActor, myPrimaryActor)) {
			thereZ = 0;
		}

		Cuboid actorBounds = theActor.Bounds;

		Point shift = new Point(location.X - actorBounds.Location.X, location.Y - actorBounds.Location.Y);
		foreach (GeometryData geo in moverGeo) {
			geo.X += shift.X;
			geo.Y += shift.Y;

			// no cliff collision
			if (myCurrentBlock.GetThere(geo.X, geo.Y, 0) == null) {
				return true;
			}
		}
		
		bool refuseToMove = false;
		if (!(theActor is Vehicle) || !((Vehicle)theActor).IsHover) {
			foreach (GeometryData geo in moverGeo) {
				if (geo.Z != floor) continue;
				// The step up is tried first, so with floor 10 and geometry at both 15 and 10,
				// thereZ becomes 15.
				foreach (int i in new int[] { geo.Z + 5, geo.Z, geo.Z - 5 }) {
					if (i < thereZ) continue;
					GeometryTexture there = myCurrentBlock.GetThere(geo.X, geo.Y, i);
					if (there != null) {
						// feel like levitation!
						thereZ = Math.Max(thereZ, i);
						refuseToMove = true;
						break;
					}
				}
			}
		}
		else {
			thereZ = floor;
			refuseToMove = true;
		}

		// Refusal is cleared when any mover cell, raised to the new height, meets map geometry
		// within the next 5 Z units whose C mask shares a bit with its own.
		if (refuseToMove) {
			foreach (GeometryData moverGeo_p in moverGeo) {
				for (int j = 0; j < 5; j += 1) {
					//上っぱり保全
					int k = moverGeo_p.Z - floor + thereZ + j;
					GeometryTexture there = myCurrentBlock.GetThere(moverGeo_p.X, moverGeo_p.Y, k);
					if (there != null && (there.C & moverGeo_p.T.C) != 0) {
						refuseToMove = false;
						break;
					}
				}
				if (!refuseToMove) {
					break;
				}
			}
		}

		// The copies are placed at the found height, so the actor test sees the mover where it
		// would stand.
		foreach (GeometryData moverGeo_p in moverGeo) {
			moverGeo_p.Z += (thereZ - floor);
		}
		bool? actorTest = TestCollisionWithActor(theActor, moverGeo, out thereActor);
		return !(actorTest ?? refuseToMove);
	}

	/// <summary>
	/// Reads x, y and z from three consecutive parameters and builds one cell with one 5-unit Z
	/// layer.
	/// </summary>
	private static Cuboid ParseCuboid(ScriptValue[] @params, int start) {
		return new Cuboid(new Vector(@params[start].AsInt32(), 1),
						  new Vector(@params[start + 1].AsInt32(), 1),
						  new Vector(@params[start + 2].AsInt32(), 5));
	}

	/// <summary>
	/// Converts an inclusive start and end into source and length: 3 to 7 gives length 5.
	/// </summary>
	private static Vector ParseVectorST(ScriptValue[] @params, int source_index, int target_index) {
		int source = @params[source_index].AsInt32();
		return new Vector(source, @params[target_index].AsInt32() - source + 1);
	}

	#region Commands

	/// <summary>
	/// Returns the existing process if one is already bound to the same Area instance. Otherwise it
	/// starts the module named by params[1], passing the remaining parameters, and maps the new
	/// process to a fresh AreaInfo.
	/// </summary>
	private ScriptValue cmdBeginAreaProcess(ScriptValue[] @params) {
		Area area = (Area)@params[0].Instance;
		foreach (KeyValuePair<ActionProcessInfo, AreaInfo> pair in myAreaInfoMap) {
			if (ReferenceEquals(pair.Value.Area, area)) {
				return new ScriptValue(pair.Key);
			}
		}

		ActionProcessInfo api = base.BeginProcess(
			Johan_Sebastian_Bach.Global.ParseModule(@params[1].AsString()),
			CollectionUtil.ToArray(@params, 2));

		AreaInfo ai = new AreaInfo();
		myAreaInfoMap.Add(api, ai);

		ai.Area = area;

		return new ScriptValue(api);
	}

	/// <summary>
	/// With no arguments, returns the area. Otherwise the tag is looked up among the calling
	/// process's actors, then its zones, and then as a global element, which is returned only if it
	/// is a Hero or Vehicle; anything else returns null.
	/// </summary>
	private ScriptValue cmdGetAreaObject(ScriptValue[] @params) {
		AreaInfo ai = ActorInCurrentProcess;

		if(ai != null && @params.Length==0) {
			return new ScriptValue(ai.Area);
		}

		string tag = @params[0].AsString();
		if(ai != null) {
			if(ai.ActorDic.ContainsKey(tag)) {
				return new ScriptValue(ai.ActorDic[tag]);
			}
			if(ai.ZoneDic.ContainsKey(tag)) {
				return new ScriptValue(ai.ZoneDic[tag]);
			}
		}

		Element e = Element.GetElement(tag);
		if (e is Hero || e is Vehicle) {
			return new ScriptValue(e);
		}

		return null;
	}

	/// <summary>
	/// Rebuilds EnteringBounds with the process's actors and zones whose bounds intersect the
	/// primary actor's, then queues loading for the new position. Which AreaInfo is used depends on
	/// the script thread current when the event is raised.
	/// </summary>
	private void PrimaryActor_Moved(object sender, System.EventArgs e) {
		AreaInfo ai = ActorInCurrentProcess;
		if (ai != null) {
			ai.EnteringBounds.Clear();
			foreach (IBounds actor in ai.Actors) {
				if (actor.Bounds.IntersectsWith(myPrimaryActor.Bounds)) {
					ai.EnteringBounds.Add(actor);
				}
			}
			foreach (IBounds zone in ai.Zones) {
				if (zone.Bounds.IntersectsWith(myPrimaryActor.Bounds)) {
					ai.EnteringBounds.Add(zone);
				}
			}
		}
		LoadIt();
	}

	private ScriptValue cmdGetPrimaryActor(ScriptValue[] @params) {
		return new ScriptValue(myPrimaryActor);
	}

	/// <summary>
	/// Moves the PositionChanged handler from the old actor to the new one; either may be null.
	/// Loading is queued only when the area or location differs, and the previous actor is
	/// returned.
	/// </summary>
	private ScriptValue cmdSetPrimaryActor(ScriptValue[] @params) {
		Area prevArea = null;
		Cuboid prevLocation = Cuboid.Zero;
		IGlobalActor prevPrimaryActor = myPrimaryActor;
		if (myPrimaryActor != null) {
			prevArea = myPrimaryActor.Area;
			prevLocation = myPrimaryActor.Location;
			myPrimaryActor.PositionChanged -= new EventHandler(PrimaryActor_Moved);
		}

		myPrimaryActor = (IGlobalActor)@params[0].Instance;

		Area newArea = null;
		Cuboid newLocation = Cuboid.Zero;
		if (myPrimaryActor != null) {
			newArea = myPrimaryActor.Area;
			newLocation = myPrimaryActor.Location;
			myPrimaryActor.PositionChanged += new EventHandler(PrimaryActor_Moved);
		}

		if (prevArea != newArea || prevLocation != newLocation) {
			LoadIt();
		}

		return new ScriptValue(prevPrimaryActor);
	}

	/// <summary>
	/// Parameters are tag, x, y and z; exactly six parameters also set a material (index 4) and a
	/// motion name (index 5).
	/// </summary>
	private ScriptValue cmdAddActor(ScriptValue[] @params) {
		Actor theActor = new Actor(@params[0].AsString(), ParseCuboid(@params, 1));
		if (@params.Length == 6) {
			theActor.Material = (ActorMaterial)@params[4].Instance;
			theActor.Motion = @params[5].AsString();
		}
		AddActor(CurrentThread.Process, theActor);

		return new ScriptValue(theActor);
	}

	/// <summary>
	/// Returns a bool, converted to a ScriptValue, that says whether the tag was found.
	/// </summary>
	private ScriptValue cmdRemoveActor(ScriptValue[] @params) {
		Actor theActor = null;
		if (ActorInCurrentProcess.ActorDic.TryGetValue(@params[0].AsString(), out theActor)) {
			RemoveActor(CurrentThread.Process, theActor);
			return true;
		}
		else {
			return false;
		}
	}

	/// <summary>
	/// A missing tag yields a ScriptValue wrapping null.
	/// </summary>
	private ScriptValue cmdGetActor(ScriptValue[] @params) {
		Actor theActor = null;
		ActorInCurrentProcess.ActorDic.TryGetValue(@params[0].AsString(), out theActor);
		return new ScriptValue(theActor);
	}

	private ScriptValue cmdGetActors(ScriptValue[] @params) {
		return new ScriptValue(CollectionUtil.CreateStdList(ActorInCurrentProcess.Actors));
	}

	/// <summary>
	/// Four parameters give a single cell. Otherwise the six coordinates are inclusive corners, and
	/// the Z length adds 5 so the top layer counts: z1 = 0 and z2 = 10 give length 15, three
	/// layers.
	/// </summary>
	private ScriptValue cmdAddZone(ScriptValue[] @params) {
		Cuboid bounds;
		if (@params.Length == 4) {
			bounds = ParseCuboid(@params, 1);
		}
		else {
			int x1 = @params[1].AsInt32();
			int y1 = @params[2].AsInt32();
			int z1 = @params[3].AsInt32();
			int x2 = @params[4].AsInt32();
			int y2 = @params[5].AsInt32();
			int z2 = @params[6].AsInt32();
			bounds = new Cuboid(new Vector(x1, x2 - x1 + 1),
								new Vector(y1, y2 - y1 + 1),
								new Vector(z1, z2 - z1 + 5));
		}

		Zone ret = new Zone(@params[0].AsString(), bounds);
		ActorInCurrentProcess.Zones.Add(ret);
		ActorInCurrentProcess.ZoneDic.Add(ret.Tag, ret);
		return new ScriptValue(ret);
	}

	private ScriptValue cmdGetZone(ScriptValue[] @params) {
		Zone zone = null;
		ActorInCurrentProcess.ZoneDic.TryGetValue(@params[0].AsString(), out zone);
		return new ScriptValue(zone);
	}

	/// <summary>
	/// The region is the single cell at the given x, y and z; every zone of the process that
	/// intersects it is returned.
	/// </summary>
	private ScriptValue cmdGetZones(ScriptValue[] @params) {
		Cuboid region = ParseCuboid(@params, 0);
		IList thoseZones = CollectionUtil.CreateStdList();
		foreach (Zone zone in ActorInCurrentProcess.Zones) {
			if (zone.Bounds.IntersectsWith(region)) {
				thoseZones.Add(zone);
			}
		}
		return new ScriptValue(thoseZones);
	}

	private ScriptValue cmdIsInZone(ScriptValue[] @params) {
		Zone zone = (Zone)@params[0].Instance;
		Cuboid actorBounds = ParseCuboid(@params, 1);
		return zone.Bounds.IntersectsWith(actorBounds);
	}

	/// <summary>
	/// Returns a three-item list: the collision result, the actor involved (or null) and the
	/// resolved Z.
	/// </summary>
	private ScriptValue cmdTestCollision(ScriptValue[] @params) {
		IList ret = CollectionUtil.CreateStdList(3);
		IActor thereActor;
		int thereZ;
		ret.Add(TestCollision((IActor)@params[0].Instance,
			new Point(@params[1].AsInt32(), @params[2].AsInt32()), out thereActor, out thereZ));
		ret.Add(thereActor);
		ret.Add(thereZ);
		return new ScriptValue(ret);
	}

	private ScriptValue cmdGetAroundActors(ScriptValue[] @params) {
		IList ret = CollectionUtil.CreateStdList();
		foreach (IActor a in GetAroundActors((IActor)@params[0].Instance)) {
			ret.Add(a);
		}
		return new ScriptValue(ret);
	}

	/// <summary>
	/// Returns the tags of the bounds recorded by the last primary actor move; each entry must be
	/// an Element.
	/// </summary>
	private ScriptValue cmdGetEnteredBoundsList(ScriptValue[] @params)
	{
		IList ret = CollectionUtil.CreateStdList();
		foreach (IBounds a in ActorInCurrentProcess.EnteringBounds) {
			ret.Add(((Element)a).Tag);
		}
		return new ScriptValue(ret);
	}

	/// <summary>
	/// Returns the M value of the ground cell found under the primary actor, or 0 when there is
	/// none.
	/// </summary>
	private ScriptValue cmdGetGroundMaterial(ScriptValue[] @params) {
		GeometryData thereGeo = null;
		CheckGroundCollision(myPrimaryActor.Area, myPrimaryActor, true, ref thereGeo);
		return thereGeo != null ? thereGeo.T.M : 0;
	}

	/// <summary>
	/// Rectangle equality keeps duplicates out; Tick reapplies each stored rectangle until the area
	/// changes.
	/// </summary>
	private ScriptValue cmdChangeGeometry(ScriptValue[] @params) {
		Rectangle r = new Rectangle(@params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32());
		if (!geo_overwrite.Contains(r)) geo_overwrite.Add(r);

		return null;
	}

	private ScriptValue cmdLoadGeometry(ScriptValue[] @params) {
		LoadIt();
		return null;
	}

	/// <summary>
	/// The second argument is converted from 1-based before it is passed on.
	/// </summary>
	private ScriptValue cmdAnimateArea(ScriptValue[] @params) {
		ActorInCurrentProcess.Area.SetAreaMaterial(@params[0].AsInt32(), @params[1].AsInt32() - 1, @params[2].AsInt32());
		return null;
	}

	/// <summary>
	/// Member arguments start at index 2; a missing member throws.
	/// </summary>
	private ScriptValue cmdGetActorData(ScriptValue[] @params) {
		IActor a = (IActor)@params[0].Instance;
		string name = @params[1].AsString();
		ScriptValue value = null;
		if (!a.GetMember(name, CollectionUtil.ToArray(@params, 2, @params.Length - 2), out value)) {
			throw new Exception("指定されたデータは存在しません。");
		}
		return value;
	}

	/// <summary>
	/// params[2] receives the value only when it is a variable reference; member arguments start at
	/// index 3.
	/// </summary>
	private ScriptValue cmdTryGetActorData(ScriptValue[] @params) {
		IActor a = (IActor)@params[0].Instance;
		string name = @params[1].AsString();
		ScriptValue value = null;
		if (a.GetMember(name, CollectionUtil.ToArray(@params, 3, @params.Length - 3), out value)) {
			if (ScriptEngine.IsVarRef(@params[2])) {
				ScriptEngine.SetToVariable(@params[2], value.Instance);
			}
			
			return true;
		}
		else {
			return false;
		}
	}

	/// <summary>
	/// Declares the member first when it is missing, then sets it; returns the previous value,
	/// which is null for a new member.
	/// </summary>
	private ScriptValue cmdSetActorData(ScriptValue[] @params) {
		IActor a = (IActor)@params[0].Instance;
		string name = @params[1].AsString();
		ScriptValue value = null;
		if (!a.GetMember(name, CollectionUtil.ToArray(@params, 2, @params.Length - 3), out value)) {
			a.DeclareData(name);
		}
		a.SetMember(name, CollectionUtil.ToArray(@params, 2, @params.Length - 2));
		return value;
	}

	/// <summary>
	/// The tag must name a ShaderInfo element; adding it again draws it again.
	/// </summary>
	private ScriptValue cmdAddAreaEffect(ScriptValue[] @params) {
		ShaderInfo ret = (ShaderInfo)Element.GetElement(@params[0].AsString());
		myEffects.Add(ret);
		return new ScriptValue(ret);
	}

	private ScriptValue cmdRemoveAreaEffect(ScriptValue[] @params) {
		return myEffects.Remove((ShaderInfo)@params[0].Instance);
	}

	/// <summary>
	/// 0 arguments reset visibility to everything; 2 set the Z range; 4 set X and Y as x1, y1, x2,
	/// y2; 6 set all three. Ranges are inclusive, and other counts leave visibility unchanged.
	/// </summary>
	private ScriptValue cmdChangeVisibility(ScriptValue[] @params) {
		if (@params.Length == 0) {
			myVisibility = new Cuboid(new Vector(0, int.MaxValue), new Vector(0, int.MaxValue), new Vector(0, int.MaxValue));
		}
		else if (@params.Length == 2) {
			myVisibility.Z = ParseVectorST(@params, 0, 1);
		}
		else if (@params.Length == 4) {
			myVisibility.X = ParseVectorST(@params, 0, 2);
			myVisibility.Y = ParseVectorST(@params, 1, 3);
		}
		else if (@params.Length == 6) {
			myVisibility.X = ParseVectorST(@params, 0, 3);
			myVisibility.Y = ParseVectorST(@params, 1, 4);
			myVisibility.Z = ParseVectorST(@params, 2, 5);
		}
		return null;
	}
	
	private ScriptValue cmdChangeBGTex(ScriptValue[] @params) {
		if (@params.Length == 0) {
			myBackground = 0;
		}
		else if (@params.Length == 1) {
			myBackground = @params[0].AsInt32();
		}
		return null;
	}
	
	private ScriptValue cmdShiftView(ScriptValue[] @params) {
		myViewShift.X = @params[0].AsInt32();
		myViewShift.Y = @params[1].AsInt32();
		return null;
	}

	/// <summary>
	/// Returns the camera to following the primary actor.
	/// </summary>
	private ScriptValue cmdLinkView(ScriptValue[] @params) {
		myViewCenter = null;
		return null;
	}

	/// <summary>
	/// In follow mode, returns the pixel centre of the actor's cell plus its Offset, raised 16
	/// pixels per 5 Z units, matching the centre Render uses.
	/// </summary>
	private ScriptValue cmdGetViewCenter(ScriptValue[] @params) {
		Point pos;
		if (myViewCenter == null) {
			Point p = myPrimaryActor.Bounds.Location;
			pos = new Point(
					p.X * Area.CellWidth + Area.CellWidth / 2 + myPrimaryActor.Offset.X,
					p.Y * Area.CellHeight + Area.CellHeight / 2 + myPrimaryActor.Offset.Y
						- myPrimaryActor.Bounds.Z.Source / 5 * 16);
		}
		else {
			pos = myViewCenter.Value;
		}
		return new ScriptValue(new PointWrapper(pos));
	}

	private ScriptValue cmdSetViewCenter(ScriptValue[] @params) {
		myViewCenter = new Point(@params[0].AsInt32(), @params[1].AsInt32());
		return null;
	}

	/// <summary>
	/// The base commands are copied first; Add throws if the base already defines one of these
	/// names.
	/// </summary>
	protected override IDictionary<string, CommandImpl> GetCommandMap() {
		Dictionary<string, CommandImpl> ret = new Dictionary<string, CommandImpl>(
			base.GetCommandMap());

		ret.Add("BeginAreaProcess", cmdBeginAreaProcess);
		ret.Add("GetAreaObject", cmdGetAreaObject);
		ret.Add("GetPrimaryActor", cmdGetPrimaryActor);
		ret.Add("SetPrimaryActor", cmdSetPrimaryActor);
		ret.Add("AddActor", cmdAddActor);
		ret.Add("RemoveActor", cmdRemoveActor);
		ret.Add("GetActor", cmdGetActor);
		ret.Add("GetActors", cmdGetActors);
		ret.Add("AddZone", cmdAddZone);
		ret.Add("GetZone", cmdGetZone);
		ret.Add("GetZones", cmdGetZones);
		ret.Add("IsInZone", cmdIsInZone);
		ret.Add("TestCollision", cmdTestCollision);
		ret.Add("GetAroundActors", cmdGetAroundActors);
		ret.Add("GetEnteredBoundsList", cmdGetEnteredBoundsList);
		ret.Add("GetGroundMaterial", cmdGetGroundMaterial);
		ret.Add("ChangeGeometry", cmdChangeGeometry);
		ret.Add("AnimateArea", cmdAnimateArea);
		ret.Add("LoadGeometry", cmdLoadGeometry);
		ret.Add("GetActorData", cmdGetActorData);
		ret.Add("TryGetActorData", cmdTryGetActorData);
		ret.Add("SetActorData", cmdSetActorData);
		ret.Add("AddAreaEffect", cmdAddAreaEffect);
		ret.Add("RemoveAreaEffect", cmdRemoveAreaEffect);
		ret.Add("ChangeVisibility", cmdChangeVisibility);
		ret.Add("ChangeBGTex", cmdChangeBGTex);
		ret.Add("ShiftView", cmdShiftView);
		ret.Add("LinkView", cmdLinkView);
		ret.Add("GetViewCenter", cmdGetViewCenter);
		ret.Add("SetViewCenter", cmdSetViewCenter);

		return ret;
	}

	#endregion
	#region Thread And Loading

	/// <summary>
	/// Each pass waits for a signal and takes a load/unload pair, and an empty queue ends the
	/// thread. Blocks in the second array are unloaded before the first array's missing blocks are
	/// loaded, so a block in both is reloaded. A new combined block is published only when the set
	/// changed. Any exception ends the thread and is stored for Tick, tagged with the last area
	/// touched.
	/// </summary>
	private void BlockLoadingThreadProc() {
		Area loadingArea = null;
		Area.AreaBlock[] previousBlocks = new Area.AreaBlock[] { };
		try {
			while (true) {
				myLoadingSignal.WaitOne();
				Area.AreaBlock[] next1, next2;
				lock (myLoadingBlocks) {
					if (myLoadingBlocks.Count > 0) {
						next1 = myLoadingBlocks.Dequeue();
						next2 = myLoadingBlocks.Dequeue();
					}
					else {
						break;
					}
				}

				foreach (Area.AreaBlock b in next2) {
					if (b.IsLoaded) {
						b.Unload();
					}
				}

				foreach (Area.AreaBlock b in next1) {
					loadingArea = b.Area;
					if (!b.IsLoaded) {
						try {
							// Each block's file is read from the path built from "Area", the area
							// tag, "Block" and the block name plus ".ini".
							b.LoadGeometry(File.OpenRead(Util.CombinePath(
								"Area", b.Area.Tag, "Block", b.Name + ".ini")));
						}
						catch (Exception e) {
							throw new Exception(string.Format("ブロック {0} の読み込みに失敗しました。",
								b.Name), e);
						}
					}
				}

				// Test previous and next set are different
				if (next1.Length == previousBlocks.Length) {
					foreach (Area.AreaBlock n in next1) {
						if (Array.IndexOf(previousBlocks, n) == -1) {
							// Modified
							Interlocked.Exchange(ref myLoadedBlock, Area.AreaBlock.Combine(next1));
							break;
						}
					}
				}
				else {
					Interlocked.Exchange(ref myLoadedBlock, Area.AreaBlock.Combine(next1));
				}
				previousBlocks = next1;
			}
		}
		catch (Exception e) {
			Interlocked.Exchange(ref myBlockLoadingThreadException, loadingArea != null ?
				new Exception(string.Format("エリア {0} を構築中に問題が発生しました。", loadingArea.Tag), e) : e);
		}
	}

	/// <summary>
	/// Works in cells. The screen rectangle is centred on the primary actor, grown by half its size
	/// into the load region, and that is grown by half again into the invalidate region. With
	/// 640x480 pixels, 16-pixel cells and the actor at (100, 50), the screen is 40x30 cells at (80,
	/// 35), the load region is 80x60 at (60, 20), and the invalidate region is 160x120 at (20,
	/// -10).
	/// </summary>
	private void LoadIt() {
		if (CurrentArea != null) {
			Rectangle screenBounds = Johan_Sebastian_Bach.Global.Game.Window.ClientBounds;
			screenBounds.Width = screenBounds.Width / Area.CellWidth;
			screenBounds.Height = screenBounds.Height / Area.CellHeight;

			Cuboid b =  myPrimaryActor.Bounds;
			screenBounds.X = b.Location.X - screenBounds.Width / 2;
			screenBounds.Y = myPrimaryActor.Bounds.Location.Y - screenBounds.Height / 2;
			Rectangle loadRegion = screenBounds;
			loadRegion.Inflate(screenBounds.Width / 2, screenBounds.Height / 2);
			Rectangle invalidateRegion = loadRegion;
			invalidateRegion.Inflate(loadRegion.Width / 2, loadRegion.Height / 2);

			List<Area.AreaBlock> loadBlocks = new List<Area.AreaBlock>(4);
			List<Area.AreaBlock> invalidateBlocks = new List<Area.AreaBlock>(4);

			IList<Area.AreaBlock> blocks = CurrentArea.GetBlocks();
			// In the same area, blocks wholly outside the invalidate region are unloaded and those
			// touching the load region are loaded; blocks in between keep their state.
			if (CurrentArea == myCurrentBlock.Area) {
				for (int i = 0; i < blocks.Count; i++) {
					Area.AreaBlock block = blocks[i];
					if (!invalidateRegion.Intersects(block.GeometryBounds)) {
						invalidateBlocks.Add(block);
						continue;
					}
					if (loadRegion.Intersects(block.GeometryBounds)) {
						loadBlocks.Add(block);
					}
				}
			}
			else {
				// For a new area, the overwrites are dropped and the current block becomes empty
				// until the loader publishes. Every block is queued for unloading, and those in
				// the load region are reloaded.
				geo_overwrite.Clear();
				myCurrentBlock = new Area.AreaBlock(null, CurrentArea);
				for (int i = 0; i < blocks.Count; i++) {
					Area.AreaBlock block = blocks[i];
					invalidateBlocks.Add(block);
					if (loadRegion.Intersects(block.GeometryBounds)) {
						loadBlocks.Add(block);
					}
				}
			}

			// Both arrays are queued under one lock so the loader's two dequeues stay paired, with
			// one release per pair.
			if (loadBlocks.Count > 0 || invalidateBlocks.Count > 0) {
				lock (myLoadingBlocks) {
					myLoadingBlocks.Enqueue(loadBlocks.ToArray());
					myLoadingBlocks.Enqueue(invalidateBlocks.ToArray());
				}
				myLoadingSignal.Release();
			}
		}
	}

	#endregion

	/// <summary>
	/// Rethrows a stored loader exception, wrapped, on the game thread. It then installs any newly
	/// published block and reapplies every geometry overwrite to it before ticking the processes
	/// and the base class.
	/// </summary>
	public override void Tick(TimeSpan delta) {
		// Test Exception
		Exception ex = Interlocked.Exchange<Exception>(ref myBlockLoadingThreadException, null);
		if (ex != null) {
			throw new Exception("エリア ブロックの読み込みスレッドで問題が発生しました。", ex);
		}
		Area.AreaBlock b = Interlocked.Exchange<Area.AreaBlock>(ref myLoadedBlock, null);
		if (b != null) {
			myCurrentBlock = b;
		}

		// Overwrite
		for (int i = 0; i < geo_overwrite.Count; i++) {
			Rectangle overwrite = geo_overwrite[i];
			myCurrentBlock.SetThere(overwrite.X, overwrite.Y, overwrite.Width, overwrite.Height);
		}

		TickAllProcess(delta);

		base.Tick(delta);
	}

	/// <summary>
	/// A named cuboid. Scripts can read its position and size as members, and every other member
	/// goes to Element.
	/// </summary>
	private class Zone : Element, IBounds {
		
		private Cuboid myBounds = Cuboid.Zero;

		public Zone(string tagName, Cuboid bounds) : base(tagName) {
			myBounds = bounds;
		}

		/// <summary>
		/// The clone shares the same bounds value, and CopyTo carries over the base element's data.
		/// </summary>
		public override Element Duplicate(string newTag) {
			Zone clone = new Zone(newTag, myBounds);
			CopyTo(clone);
			return clone;
		}

		public Cuboid Bounds {
			get {
				return myBounds;
			}
		}

		/*
		members:
			X			int
			Y			int
			Z			int
			Width		int
			Height		int
			Depth		int
		*/
		public override bool GetMember(string name, ScriptValue[] @params, out ScriptValue result) {
			// Names are matched case-insensitively; X, Y and Z are sources, and Width, Height and
			// Depth are the lengths of those axes.
			if (Util.CaseInsensitiveEquals(name, "X")) {
				result = myBounds.X.Source;
			}
			else if (Util.CaseInsensitiveEquals(name, "Y")) {
				result = myBounds.Y.Source;
			}
			else if (Util.CaseInsensitiveEquals(name, "Z")) {
				result = myBounds.Z.Source;
			}
			else if (Util.CaseInsensitiveEquals(name, "Width")) {
				result = myBounds.X.Length;
			}
			else if (Util.CaseInsensitiveEquals(name, "Height")) {
				result = myBounds.Y.Length;
			}
			else if (Util.CaseInsensitiveEquals(name, "Depth")) {
				result = myBounds.Z.Length;
			}
			else {
				return base.GetMember(name, @params, out result);
			}
			return true;
		}

		public override bool SetMember(string name, ScriptValue[] @params) {
			return base.SetMember(name, @params);
		}
	}

	/// <summary>
	/// Per-process state. The lists and the case-insensitive dictionaries are filled together by
	/// AddActor and cmdAddZone, and EnteringBounds is rebuilt on each primary actor move.
	/// </summary>
	private class AreaInfo {
		public Area Area;
		public Dictionary<string, Actor> ActorDic = CollectionUtil.CreateCaseInsensitiveDictionary<Actor>(128);
		public List<Actor> Actors = new List<Actor>(128);
		public Dictionary<string, Zone> ZoneDic = CollectionUtil.CreateCaseInsensitiveDictionary<Zone>(16);
		public List<Zone> Zones = new List<Zone>(16);
		public List<IBounds> EnteringBounds = new List<IBounds>(4);
	}	
}
