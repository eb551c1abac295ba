/*
 * Drives the game at the top level. Fire reads RVII.ini to set the window title and size, open the
 * audio engine and sound bank, map pad and keyboard input and load fonts, then registers a
 * BootEngine that runs the boot script. Each frame, Tick polls input and updates audio before
 * ticking child actions. Render draws every action into an off-screen target and copies that image
 * to the screen. LoadContent must run before the first Render and runs again on every window
 * resize. Save and Load move element data between disk and a per-slot folder under Data, choosing
 * a loader by type name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.IO;
using System.Media;


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

using RVIILib;

using Color = Microsoft.Xna.Framework.Graphics.Color;

public sealed class Johan_Sebastian_Bach : GameEngineKernel
{
  private Game myGame;

  /// <summary>
  /// Set by each constructor call, so Global returns the most recently constructed kernel; Load
  /// reaches plugins through it.
  /// </summary>
  private static Johan_Sebastian_Bach globalInstance;

  /// <summary>
  /// Off-screen target that every frame is drawn into first; LoadContent recreates it to match the
  /// back buffer.
  /// </summary>
  private RenderTarget2D myShaderRT;
  private AudioEngine myAudioEngine;
  private SoundBank mySoundBank;

  private SpriteBatch spriteBatch;
  private Texture2D planeTex;

  /// <summary>
  /// Holds every font file added in Fire; font families are matched by name across all files added
  /// so far.
  /// </summary>
  private PrivateFontCollection pfc = new PrivateFontCollection();

  public Johan_Sebastian_Bach(Action.UnregisterActionCallback unreg, Game g)
    : base(unreg)
  {
    globalInstance = this;
    myGame = g;
  }

  public static Johan_Sebastian_Bach Global
  {
    get { return globalInstance; }
  }

  public Game Game
  {
    get { return myGame; }
  }

  internal bool Save(int slotNumber, string typeName, string fileName)
  {
    // Slot numbers are padded to two digits, so slot 3 resolves to a Slot03 folder under Data in
    // the current directory.
    var path = Util.CombinePath(Environment.CurrentDirectory, "Data", String.Format("Slot{0:00}", slotNumber), fileName);
    using (var stream = GetStreamWriter(path))
    {
      Element.Save(stream, typeName);
    }
    // Returns true once the write finishes; a failure surfaces as an exception from the stream or
    // from Element.Save.
    return true;
  }

  internal Element[] Load(int slotNumber, string typeName, string fileName)
  {
    var path = Util.CombinePath(Environment.CurrentDirectory, "Data", String.Format("Slot{0:00}", slotNumber), fileName);
    using (var stream = GetStreamReader(path))
    {
      {
        // A plugin that claims the type name takes precedence over the built-in Texture, Shader
        // and WaveBank cases.
        var plugin = Johan_Sebastian_Bach.globalInstance.GetPluginElementInterface(typeName);
        if (plugin != null) return plugin.LoadElement(stream, typeName);
      }
      if (Util.CaseInsensitiveEquals(typeName, "Texture"))
      {
        return Element.Load(stream, typeName, typeof(TextureInfo));
      }
      if (Util.CaseInsensitiveEquals(typeName, "Shader"))
      {
        var ret = Element.Load(stream, typeName, typeof(ShaderInfo));
        // Each shader's Path is compiled for Windows as soon as it loads; the first failure throws
        // with the compiler's errors and warnings appended, so no shader elements are returned.
        foreach (ShaderInfo sh in ret)
        {
          var eff = Effect.CompileEffectFromFile(sh.GetData("Path").AsString(), null, null, CompilerOptions.None, TargetPlatform.Windows);
          if (eff.Success)
          {
            sh.Instance = new Effect(Global.Game.GraphicsDevice, eff.GetEffectCode(), CompilerOptions.None, null);
          }
          else
          {
            throw new Exception("エフェクトファイルに問題があります。" + eff.ErrorsAndWarnings);
          }
        }
        return ret;
      }
      if (Util.CaseInsensitiveEquals(typeName, "WaveBank"))
      {
        return Element.Load(stream, typeName, typeof(WaveInfo));
      }

      // Any other type name loads as plain UserElement data.
      return Element.Load(stream, typeName, typeof(UserElement));
    }
  }

  /// <summary>
  /// Passed to BootEngine as its unregister callback. When the boot script ends, every other
  /// registered action is ended, the finished action is unregistered, and then the kernel itself
  /// ends.
  /// </summary>
  private void EndOfTheGame(Action obj)
  {
    foreach (Action act in GetRegisteredActions())
    {
      if (act != obj)
      {
        act.EndOfAction();
      }
    }
    UnregisterAction(obj);
    EndOfAction();
  }

  public AudioEngine AudioEngine
  {
    get { return myAudioEngine; }
  }

  public SoundBank SoundBank
  {
    get { return mySoundBank; }
  }

  /// <summary>
  /// Rebuilds the sprite batch and render targets so they follow the new back buffer size.
  /// </summary>
  private void myGame_Window_ClientSizeChanged(object sender, EventArgs e)
  {
    LoadContent();
  }

  public bool ToggleFullScreen()
  {
    var gdm = (GraphicsDeviceManager) myGame.Services.GetService(typeof(IGraphicsDeviceService));
    gdm.ToggleFullScreen();
    return gdm.IsFullScreen;
  }

  public override void Fire()
  {
    base.Fire();

    Element prefs;
    // RVII.ini must exist in the current directory. Its first element supplies the title, screen
    // size, audio files, fonts and boot module.
    using (var reader = new StreamReader(new FileStream("RVII.ini", FileMode.Open, FileAccess.Read, FileShare.Read), TextEncoding))
    {
      prefs = Element.Load(reader, "RVII", typeof(UserElement))[0];
    }
    myGame.Window.ClientSizeChanged += this.myGame_Window_ClientSizeChanged;
		myGame.Window.Title = prefs.GetData("Title").AsString();
    {
      var gdm = (GraphicsDeviceManager) myGame.Services.GetService(typeof(IGraphicsDeviceService));
      gdm.PreferredBackBufferWidth = prefs.GetData("ScreenWidth").AsInt32();
      gdm.PreferredBackBufferHeight = prefs.GetData("ScreenHeight").AsInt32();
      gdm.ApplyChanges();
    }

    myAudioEngine = new AudioEngine(prefs.GetData("AudioEngine").AsString());
    mySoundBank = new SoundBank(myAudioEngine, prefs.GetData("SoundBank").AsString());

    // Bits 0 to 7 of the input state follow stick down, up, right and left, then buttons A, B, X
    // and Y, in that order; see InputUtil.GetState.
    InputUtil.MapButton(44 /* stick down */, 0);
    InputUtil.MapButton(43 /* stick up */, 1);
    InputUtil.MapButton(42 /* stick right */, 2);
    InputUtil.MapButton(41 /* stick left */, 3);
    InputUtil.MapButton(1 /* A */, 4);
    InputUtil.MapButton(2 /* B */, 5);
    InputUtil.MapButton(3 /* X */, 6);
    InputUtil.MapButton(4 /* Y */, 7);
    // These keys stand in for the pad inputs when no pad is connected.
    InputUtil.MapKeyToButton(37 /* vk left */, 41 /* stick left */);
    InputUtil.MapKeyToButton(39 /* vk right */, 42 /* stick right */);
    InputUtil.MapKeyToButton(38 /* vk up */, 43 /* stick up */);
    InputUtil.MapKeyToButton(40 /* vk down */, 44 /* stick down */);
    InputUtil.MapKeyToButton(90 /* Z key */, 1 /* A */);
    InputUtil.MapKeyToButton(88 /* X key */, 2 /* B */);
    InputUtil.MapKeyToButton(65 /* A key */, 3 /* X */);
    InputUtil.MapKeyToButton(83 /* S key */, 4 /* Y */);

    {
      // Fonts lists element names. Each element's Path is tried as given, then under the Fonts
      // folder of the Windows system root.
      foreach (string e in (System.Collections.IList) prefs.GetData("Fonts").Instance)
      {
        var info = (UserElement) Element.GetElement(e);
        {
          var s = info.GetData("Path").AsString();
          if (System.IO.File.Exists(s))
          {
            pfc.AddFontFile(s);
          }
          else
          {
            pfc.AddFontFile(Util.CombinePath(Environment.GetEnvironmentVariable("SYSTEMROOT"), "Fonts", s));
          }
        }
        var name = info.GetData("Name").AsString();
        var size = info.GetData("Size").AsSingle();
        var style = info.GetData("Style").AsInt32();
        // Matches by family name across every file added so far. On a match, the element's Data is
        // replaced by a FontInfo holding the created Font; with no match, the element stays as
        // loaded.
        foreach (FontFamily fam in pfc.Families)
        {
          if (Util.CaseInsensitiveEquals(fam.Name, name))
          {
            var fontInfo = new FontInfo(info.Tag);
            fontInfo.Instance = new Font(fam, size, (FontStyle) style);
            fontInfo.Source = info;
            info.Data = fontInfo;
            break;
          }
        }
      }

      // The boot module name is read from the RVII element; when this action ends, the game ends
      // through EndOfTheGame.
      var script = ParseModule(Element.GetElement("RVII").GetData("Boot").AsString());
      RegisterAction(new BootEngine(EndOfTheGame, null, script));
    }
  }

  public void LoadContent()
  {
    var gd = myGame.GraphicsDevice;
    // The old sprite batch and render target are disposed before being replaced, because this
    // method runs again on every resize.
    if (spriteBatch != null)
    {
      spriteBatch.Dispose();
    }
    spriteBatch = new SpriteBatch(gd);
    planeTex = myGame.Content.Load<Texture2D>("PLANE");

    if (myShaderRT != null)
    {
      myShaderRT.Dispose();
    }
    myShaderRT = new RenderTarget2D(gd, gd.PresentationParameters.BackBufferWidth, gd.PresentationParameters.BackBufferHeight, 1, gd.DisplayMode.Format, gd.PresentationParameters.MultiSampleType, gd.PresentationParameters.MultiSampleQuality, RenderTargetUsage.PreserveContents);
    // Visual receives a Color-format target of the back buffer's size on each call.
    Visual.SetWindowedRenderTarget(new RenderTarget2D(gd, gd.PresentationParameters.BackBufferWidth, gd.PresentationParameters.BackBufferHeight, 1, SurfaceFormat.Color, gd.PresentationParameters.MultiSampleType, gd.PresentationParameters.MultiSampleQuality, RenderTargetUsage.PreserveContents));
  }

  public void UnloadContent()
  {
    // no-op
  }

  public override void Extinguisher()
  {
    base.Extinguisher();
  }

  public override void Tick(TimeSpan delta)
  {
    // Input is polled before children tick, so scripts see this frame's button state.
    InputUtil.PollState();
    myAudioEngine.Update();
    base.Tick(delta);
  }

  public override void Render(IGraphicsDevice r)
  {
    var go = new GraphicsObjects();
    go.SpriteBatch = this.spriteBatch;
    go.PlaneTex = this.planeTex;

    var gd = myGame.GraphicsDevice;
    gd.Clear(Color.Black);

    Visual.TrimCache();

    // The current target is saved so the composed frame can be copied back onto it.
    RenderTarget2D bb = (RenderTarget2D) gd.GetRenderTarget(0);
    gd.SetRenderTarget(0, myShaderRT);
    gd.Clear(Color.Black);

    // Every action draws through the shared sprite batch into myShaderRT.
    go.SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None);
    base.Render(go);
    go.SpriteBatch.End();

    gd.SetRenderTarget(0, bb);

    Texture2D tex = myShaderRT.GetTexture();

    // Blending is off, so the off-screen image replaces the back buffer contents from the origin.
    go.SpriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.None);

    go.SpriteBatch.Draw(tex, Vector2.Zero, Color.White);

    go.SpriteBatch.End();
  }

  /// <summary>
  /// Root action that runs the boot script; it ticks and renders its child processes before doing
  /// its own work.
  /// </summary>
  private sealed class BootEngine : AppActionEngine
  {
    public BootEngine(Action.UnregisterActionCallback unreg, ScriptEngine parent, ModuleInfo script, params ScriptValue[] args)
      : base(unreg, script, args)
    {
    }

    protected override IDictionary<string, CommandImpl> GetCommandMap()
    {
      // Copies the base command table; the boot engine adds no commands of its own.
      var map = new Dictionary<string, CommandImpl>(base.GetCommandMap());
      return map;
    }

    public override void Render(IGraphicsDevice r)
    {
      RenderAllProcess(r);
      base.Render(r);
    }

    public override void Tick(TimeSpan delta)
    {
      TickAllProcess(delta);
      base.Tick(delta);
    }
  }
}
