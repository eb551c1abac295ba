/*
 * Writes a small game to disk with one area, a hero, a vehicle, an enemy, two actor materials and
 * a shader. It then runs engine and field scripts in RVII and checks their Trace output.
 * MakeAreaGame writes every file the boot script loads and starts the engine through
 * AreaEngineStarter.DescendToEarth, whose 1 and 2 reach the engine's Main, as "engine 1 2" shows;
 * the boot script's last "back" follows the engine's return. Field scripts begin with Wait, which
 * polls TestCollision until blocks load. FrameOf and AssertRun cut the traced draw lines after
 * each "== name" marker for ordered checks.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>Jobs 14 and 15: StdAreaEngine's data and its area engine, run in RVII on a small area.</summary>
public class AreaEngineTests
{
    /// <summary>
    /// A 128x96 screen (4x3 cells) over a 32x4-cell area in eight 4x4 blocks: floor material 1 left of x=16
    /// and 3 from there, a wall (2) at (3,0), a step (4) at (1,3), a hole at (3,3).
    /// </summary>
    static string MakeAreaGame(string field, string engine = null)
    {
        // One line per block: first column, 0, last column, 3 and the block's number, which also
        // names its cell file.
        var blockList = new StringBuilder();
        // Alternating path and content pairs, as MakeGame expects; the eight block files and
        // Block.ini are appended after the loop.
        var files = new System.Collections.Generic.List<string>
        {
            "RVII.ini", "[RVII]\nTitle=\"Area\"\nScreenWidth=128\nScreenHeight=96\nAudioEngine=\"a.xgs\"\nSoundBank=\"a.xsb\"\nFonts={}\nBoot=\"Script/Boot.txt\"\n",
            "Data/Slot01/Texture.ini", "[T_AREA]\nPath=\"Content/Area.bmp\"\n\n[T_HERO]\nPath=\"Content/Hero.bmp\"\n\n[T_CART]\nPath=\"Content/Cart.bmp\"\n",
            "Data/Slot01/Shader.ini", "[S_FX]\nPath=\"Content/Fx.fx\"\n",
            "Content/Fx.fx", "float Level = 1.0;\ntechnique T { pass P { } }\n",
            "Data/Slot01/Actor.ini", "[M_HERO]\nTexture=[T_HERO]\nMotion={\"Walk\", \"Wide\"}\nWalk={\"1.ini\", \"2.ini\"}\nWide={\"1.ini\"}\n\n"
                + "[M_CART]\nTexture=[T_CART]\nMotion={\"Roll\", \"Pass\"}\nRoll={\"1.ini\"}\nPass={\"1.ini\"}\n",
            "Actor/M_HERO/Walk/1.ini", "0,0,0,1,1\n",
            "Actor/M_HERO/Walk/2.ini", "0,0,0,1,-2\n",
            "Actor/M_HERO/Wide/1.ini", "0,0,0,1,1\n1,0,0,1,2\n",
            "Actor/M_CART/Pass/1.ini", "0,0,0,2,1\n",
            "Actor/M_CART/Roll/1.ini", "0,0,0,1,1\n",
            "Data/Slot01/Area.ini", "[A_FIELD]\nTexture=[T_AREA]\nMag=False\n",
            "Area/A_FIELD/AreaMaterial.ini", "1,0,0,0,1,1\n2,0,0,0,1,1\n2,0,0,5,2,3\n3,0,0,0,1,2\n4,0,0,0,1,1\n4,0,0,5,1,4\n",
            "Data/Slot01/Hero.ini", "[H_ONE]\nArea=[A_FIELD]\nX=1\nY=1\nZ=0\nMaterial=[M_HERO]\nMotion=\"Walk\"\nVisible=True\n",
            "Data/Slot01/Vehicle.ini", "[V_CART]\nArea=[A_FIELD]\nX=2\nY=2\nZ=0\nMaterial=[M_CART]\nMotion=\"Roll\"\nVisible=True\nIsHover=False\n",
            "Data/Slot01/Enemy.ini", "[E_SLIME]\nName=\"Slime\"\nHP=10\n",
            "Script/Engine.txt", engine ?? "Procedure Main()\n    BeginAreaProcess([A_FIELD], \"Script/Field.txt\")\nEnd Procedure\n",
            "Script/Field.txt", field,
        };
        // Eight blocks of four columns each cover x from 0 to 31 and y from 0 to 3.
        for (int b = 0; b < 8; b++)
        {
            blockList.AppendFormat("{0},0,{1},3,{2}\n", b * 4, b * 4 + 3, b);
            var cells = new StringBuilder();
            for (int y = 0; y < 4; y++)
                for (int x = b * 4; x < b * 4 + 4; x++)
                {
                    // For example, (3,0) gives 2, (1,3) gives 4, (3,3) gives 0 and (20,1) gives 3,
                    // the last being the ground the hero reports after moving to x=20.
                    int m = x == 3 && y == 0 ? 2 : x == 1 && y == 3 ? 4 : x == 3 && y == 3 ? 0 : x < 16 ? 1 : 3;
                    cells.AppendFormat("{0},{1},0,{2}\n", x, y, m);
                }
            files.Add("Area/A_FIELD/Block/" + b + ".ini");
            files.Add(cells.ToString());
        }
        files.Add("Area/A_FIELD/Block.ini");
        files.Add(blockList.ToString());
        string boot = @"
Procedure Main()
    LoadData(1, ""Texture"", ""Texture.ini"")
    LoadTexture([T_AREA])
    LoadTexture([T_HERO])
    LoadTexture([T_CART])
    LoadData(1, ""Shader"", ""Shader.ini"")
    LoadData(1, ""Actor"", ""Actor.ini"")
    LoadData(1, ""Area"", ""Area.ini"")
    LoadData(1, ""Hero"", ""Hero.ini"")
    LoadData(1, ""Vehicle"", ""Vehicle.ini"")
    LoadData(1, ""Enemy"", ""Enemy.ini"")
    AreaEngineStarter.DescendToEarth(""Script/Engine.txt"", 1, 2)
    Trace(""back"")
End Procedure
";
        string game = RVIIRunner.MakeGame(boot, files.ToArray());
        // The source rectangles in the draw checks follow from these sizes; for example, a hero
        // source starting at x 32 lies inside the 64-wide hero image.
        RVIIRunner.WriteImage(game, "Content/Area.bmp", 64, 64);
        RVIIRunner.WriteImage(game, "Content/Hero.bmp", 64, 32);
        RVIIRunner.WriteImage(game, "Content/Cart.bmp", 32, 32);
        // The first test saves Hero data to slot 2, so its folder must exist.
        Directory.CreateDirectory(Path.Combine(game, "Data", "Slot02"));
        return game;
    }

    /// <summary>
    /// Polls until the third value TestCollision gives for (x, y) equals z, for at most 300 frames;
    /// after the cap it returns silently, so a later assertion fails instead. The Import makes
    /// SpriteBatch reachable from field scripts that include this text.
    /// </summary>
    const string Wait = @"
Import
    Microsoft.Xna.Framework.Graphics
End Import

Procedure Wait(x, y, z)
    Dim i = 0
    Do While TestCollision([H_ONE], x, y)[3] <> z AndAlso i < 300
        Sleep(16)
        i = i + 1
    Loop
End Procedure
";

    [Fact]
    public void AreaActorHeroVehicleAndEnemyDataLoadAndAHeroKeepsItsPlaceThroughSaveData()
    {
        string engine = @"
Procedure Main(a, b)
    Trace(""engine {a} {b}"")
    Trace([M_HERO].Motion.Count, "" "", [M_HERO].Walk[2], "" "", [M_HERO].Texture.Tag, "" "", GetType([M_HERO]), "" "", [A_FIELD].Mag, "" "", GetType([A_FIELD]))
    Trace([H_ONE].X, [H_ONE].Y, [H_ONE].Z, "" "", [H_ONE].Area.Tag, "" "", [H_ONE].Material.Tag, "" "", [H_ONE].Motion, "" "", [H_ONE].Visible, "" "", [H_ONE].Frame, "" "", GetType([H_ONE]))
    Trace([V_CART].IsHover, "" "", [V_CART].Material.Tag, "" "", GetType([V_CART]), "" "", [E_SLIME].Name, "" "", [E_SLIME].HP, "" "", GetType([E_SLIME]))
    [H_ONE].X = 5
    [H_ONE].Y = 3
    [H_ONE].OffsetX = 4
    SaveData(2, ""Hero"", ""Hero.ini"")
    [H_ONE].X = 9
    [H_ONE].Area = Nothing
    LoadData(2, ""Hero"", ""Hero.ini"")
    Trace([H_ONE].X, [H_ONE].Y, "" "", [H_ONE].Area.Tag, "" "", [H_ONE].OffsetX)
    Dim copy = DuplicateElement([E_SLIME], ""E_SLIME2"")
    Trace(copy.Name, "" "", GetType(copy))
End Procedure
";
        // "110" is X, Y and Z traced without separators. After saving X=5, Y=3 and OffsetX=4, then
        // setting X=9 and Area=Nothing, loading slot 2 gives "53 A_FIELD 4": X, Y and Area come
        // back from element data, while OffsetX is core state and was never changed.
        Assert.Equal(new[] { "engine 1 2", "2 2.ini T_HERO Actor False Area", "110 A_FIELD M_HERO Walk True 0 Hero",
            "False M_CART Vehicle Slime 10 Enemy", "53 A_FIELD 4", "Slime Enemy", "back" },
            RVIIRunner.RunIn(MakeAreaGame("", engine)));
    }

    [Fact]
    public void TheEngineRunsAreaProcessesActorsZonesCollisionAndBlockLoading()
    {
        // Both calls return the same process, and the field's Main gets 7, not 8, as "field 7"
        // shows.
        string engine = @"
Procedure Main(a, b)
    Trace(""engine {a} {b}"")
    Dim first = BeginAreaProcess([A_FIELD], ""Script/Field.txt"", 7)
    Dim second = BeginAreaProcess([A_FIELD], ""Script/Field.txt"", 8)
    Trace(""same process "", first = second)
End Procedure
";
        // Waits for the wall cell at (3,0) to report 5 so that the blocks have loaded before any
        // collision is checked.
        string field = Wait + @"
Procedure Main(n)
    Trace(""field {n} "", GetAreaObject().Tag, "" "", GetPrimaryActor() = Nothing)
    Dim previous = SetPrimaryActor([H_ONE])
    Trace(previous = Nothing, "" "", GetPrimaryActor().Tag)
    [H_ONE].OrderInClass = 1
    Wait(3, 0, 5)
    Dim r = TestCollision([H_ONE], 2, 1)
    Trace(""floor "", r[1], "" "", r[2] = Nothing, "" "", r[3])
    r = TestCollision([H_ONE], 3, 0)
    Trace(""wall "", r[1], "" "", r[3])
    r = TestCollision([H_ONE], 1, 3)
    Trace(""step "", r[1], "" "", r[3])
    r = TestCollision([H_ONE], 3, 3)
    Trace(""cliff "", r[1], "" "", r[3])
    Dim rock = AddActor(""Rock"", 2, 1, 0)
    rock.Material = [M_CART]
    Dim guard = AddActor(""Guard"", 5, 1, 0, [M_HERO], ""Wide"")
    Trace(GetActors().Count, "" "", GetActor(""Rock"") = rock, "" "", GetActor(""None"") = Nothing, "" "", rock.OrderInClass, "" "", guard.OrderInClass, "" "", guard.Motion)
    Trace(GetAreaObject(""Guard"") = guard, "" "", GetAreaObject(""H_ONE"") = [H_ONE], "" "", GetAreaObject(""V_CART"") = [V_CART], "" "", GetAreaObject(""E_SLIME"") = Nothing)
    r = TestCollision([H_ONE], 5, 1)
    Trace(""guard "", r[1], "" "", r[2] = guard)
    r = TestCollision(guard, 0, 1)
    Trace(""wide "", r[1], "" "", r[2] = [H_ONE])
    Dim ghost = AddActor(""Ghost"", 3, 2, 0, [M_CART], ""Pass"")
    r = TestCollision([H_ONE], 3, 2)
    Trace(""ghost "", r[1], "" "", r[2] = ghost)
    ghost.Motion = ""Run""
    Trace(""no run "", TestCollision([H_ONE], 3, 2)[1])
    Trace(""around "", GetAroundActors([H_ONE])[1] = rock, "" "", GetAroundActors(guard).Count)
    Dim z1 = AddZone(""Z1"", 1, 2, 0)
    Dim z2 = AddZone(""Z2"", 0, 0, 0, 1, 1, 0)
    Trace(GetZone(""Z1"") = z1, "" "", z2.X, z2.Y, z2.Z, z2.Width, z2.Height, z2.Depth, "" "", GetZones(1, 1, 0).Count, "" "", IsInZone(z1, 1, 2, 0), "" "", IsInZone(z1, 1, 1, 0))
    [H_ONE].Y = 2
    Dim entered = GetEnteredBoundsList()
    Trace(""entered "", entered.Count, "" "", entered[1])
    [H_ONE].X = 2
    [H_ONE].Y = 1
    entered = GetEnteredBoundsList()
    Trace(""entered "", entered.Count, "" "", entered[1])
    Dim removed = RemoveActor(""Rock"")
    Trace(removed, "" "", RemoveActor(""Rock""), "" "", GetActors().Count)
    SetActorData(guard, ""Mood"", ""calm"")
    SetActorData([H_ONE], ""Mood"", ""brave"")
    SetActorData([V_CART], ""Speed"", 3)
    SetActorData([V_CART], ""Speed"", 4)
    Dim got = Nothing
    Dim found = TryGetActorData([V_CART], ""Speed"", got)
    Trace(GetActorData(guard, ""Mood""), "" "", GetActorData([H_ONE], ""Mood""), "" "", GetActorData([V_CART], ""IsHover""), "" "", found, "" "", got, "" "", TryGetActorData(guard, ""None"", got))
    guard.OffsetX = 2
    [H_ONE].Frame = 1
    Dim guard2 = DuplicateElement(guard, ""Guard2"")
    Dim hero2 = DuplicateElement([H_ONE], ""H_TWO"")
    Trace(""copies "", GetActorData(guard2, ""Mood""), "" "", guard2.Motion, "" "", guard2.OffsetX, "" "", GetActorData(hero2, ""Mood""), "" "", hero2.Frame)
    [H_ONE].Y = 2
    Trace(""ground "", GetGroundMaterial())
    ChangeGeometry(2, 2, 0, 3)
    Sleep(16)
    Trace(""changed "", GetGroundMaterial())
    [H_ONE].X = 20
    Wait(1, 3, 0)
    Trace(""moved "", GetGroundMaterial())
    r = TestCollision([H_ONE], 1, 3)
    Trace(""unloaded step "", r[1], "" "", r[3])
    [H_ONE].X = 1
    LoadGeometry()
    Wait(1, 3, 5)
    r = TestCollision([H_ONE], 1, 3)
    Trace(""reloaded step "", r[1], "" "", r[3])
End Procedure
";
        // Some expected lines in detail. "000225" is Z2's six values without separators. "entered
        // 1 Rock" comes after the hero steps onto the rock at (2,1). After removing Rock two
        // actors remain. Speed keeps its last value 4. The duplicates keep mood, motion, offset
        // and frame. ChangeGeometry turns the hero's ground at (2,2) from 1 to 3. The step reads 0
        // while the hero is at x=20 and 5 again after LoadGeometry.
        Assert.Equal(new[] { "engine 1 2", "same process True", "field 7 A_FIELD True", "True H_ONE",
            "floor True True 0", "wall False 5", "step True 5", "cliff True 0",
            "2 True True 1 2 Wide", "True True True True", "guard False True", "wide False True", "ghost True True", "no run True", "around True 0",
            "True 000225 1 True False", "entered 1 Z1", "entered 1 Rock", "True False 2", "calm brave False True 4 False", "copies calm Wide 2 brave 1",
            "ground 1", "changed 3", "moved 3", "unloaded step True 0", "reloaded step True 5", "back" },
            RVIIRunner.RunIn(MakeAreaGame(field, engine)));
    }

    /// <summary>
    /// Takes the lines after the "== name" marker up to the next marker, a "center" trace or
    /// "back". A missing marker makes IndexOf return -1, so the slice starts at the first line.
    /// </summary>
    static string[] FrameOf(string[] lines, string name)
    {
        int start = System.Array.IndexOf(lines, "== " + name) + 1;
        int end = start;
        while (end < lines.Length && !lines[end].StartsWith("==") && !lines[end].StartsWith("center") && lines[end] != "back")
            end++;
        return lines.Skip(start).Take(end - start).ToArray();
    }

    /// <summary>
    /// Finds the first line equal to run[0], then requires the following lines to match the rest of
    /// run in order.
    /// </summary>
    static void AssertRun(string[] frame, params string[] run)
    {
        int at = System.Array.IndexOf(frame, run[0]);
        Assert.True(at >= 0, run[0] + " not drawn");
        Assert.Equal(run, frame.Skip(at).Take(run.Length));
    }

    [Fact]
    public void AFrameDrawsTheAreaAndItsActorsByDepthThroughEveryViewCommand()
    {
        // Two sleeps, so that a frame drawn after the change has finished and moved into LastFrame
        // before it is traced.
        string field = Wait + @"
Procedure Frame(name)
    Sleep(16)
    Sleep(16)
    Trace(""== "" + name)
    Trace(SpriteBatch.LastFrame)
End Procedure

Procedure Main()
    [H_ONE].X = 2
    [H_ONE].Y = 2
    [H_ONE].Frame = 1
    SetPrimaryActor([H_ONE])
    AddActor(""Guard"", 2, 2, 0, [M_HERO], ""Wide"")
    Wait(3, 0, 5)
    Frame(""plain"")
    [A_FIELD].Mag = True
    Frame(""mag"")
    [A_FIELD].Mag = False
    AnimateArea(1, 1, 2)
    ChangeBGTex(1)
    ChangeVisibility(0, 0)
    Dim fx = AddAreaEffect(""S_FX"")
    Frame(""animated"")
    ChangeBGTex()
    ChangeVisibility()
    RemoveAreaEffect(fx)
    ChangeVisibility(0, 0, 1, 3)
    Frame(""columns"")
    ChangeVisibility(0, 0, 0, 3, 3, 0)
    Frame(""box"")
    ChangeVisibility()
    ShiftView(3, 4)
    SetViewCenter(100, 50)
    Dim c = GetViewCenter()
    Trace(""center "", c.X, "" "", c.Y)
    Frame(""moved view"")
    LinkView()
    ShiftView(0, 0)
    c = GetViewCenter()
    Trace(""center "", c.X, "" "", c.Y)
    Frame(""linked"")
End Procedure
";
        string[] lines = RVIIRunner.RunIn(MakeAreaGame(field));
        // The stub's colour format for Color.White.
        const string White = " color 255,255,255,255";
        string wallTop = "Area 80,-48,32,32 from 0,32,32,32" + White, step = "Area 16,48,32,32 from 32,32,32,32" + White;
        string[] plain = FrameOf(lines, "plain");
        // At one screen cell the area tile is drawn first, then the cart, then two hero-material
        // sprites, the second one flipped.
        AssertRun(plain, "Area 48,32,32,32 from 0,0,32,32" + White, "Cart 48,32,32,32 from 0,0,32,32" + White,
            "Hero 48,32,32,32 from 0,0,32,32" + White, "Hero 48,32,32,32 from 32,0,32,32" + White + " FlipHorizontally");
        // The scene goes to a render target, which is then drawn over the whole 128x96 screen.
        AssertRun(plain, wallTop, step, "RenderTarget 0,0,128,96 from 0,0,128,96" + White);
        // With Mag set, each 32x32 source is drawn at 64x64.
        AssertRun(FrameOf(lines, "mag"), "Area 32,16,64,64 from 0,0,32,32" + White, "Cart 32,16,64,64 from 0,0,32,32" + White);
        string[] animated = FrameOf(lines, "animated");
        // AnimateArea and ChangeBGTex move the area source to x 32, ChangeVisibility(0, 0) hides
        // the wall top, and the added effect brings a second render target draw.
        Assert.Contains("Area 48,32,32,32 from 32,0,32,32" + White, animated);
        Assert.Contains("Area -48,32,32,32 from 0,0,32,32" + White, animated);
        Assert.DoesNotContain(wallTop, animated);
        Assert.Equal(2, animated.Count(line => line.StartsWith("RenderTarget")));
        string[] columns = FrameOf(lines, "columns");
        // Nothing is drawn at 48,32, while the step is still drawn.
        Assert.DoesNotContain(columns, line => line.Contains(" 48,32,"));
        Assert.Contains(step, columns);
        string[] box = FrameOf(lines, "box");
        // Inside the box the cart is drawn, and the step outside it is not.
        Assert.Contains("Cart 48,32,32,32 from 0,0,32,32" + White, box);
        Assert.DoesNotContain(step, box);
        Assert.Equal("Area -39,-6,32,32 from 32,0,32,32" + White, FrameOf(lines, "moved view")[0]);
        Assert.Equal(new[] { "center 100 50", "center 80 80" }, lines.Where(line => line.StartsWith("center")));
        // Once LinkView is called, the frame has as many draw lines as the plain one.
        Assert.Equal(plain.Length, FrameOf(lines, "linked").Length);
        // The boot script's "back" comes last, so the engine returned after the field script
        // ended.
        Assert.Equal("back", lines.Last());
    }
}
