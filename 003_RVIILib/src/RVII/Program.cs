/*
 * Hosts the kernel inside an XNA Game: each Game hook forwards to the matching kernel call, with
 * Update passing only the elapsed time and Draw passing null. After Run returns, Main calls
 * Extinguisher before the game is disposed.
 */
using System;
using Microsoft.Xna.Framework;

/// <summary>
/// RVII の開始点です。Game を作成し、Johan_Sebastian_Bach カーネルを駆動します。
/// ブートスクリプトが終わるとカーネルが終了し、ゲームを終了します。
/// </summary>
public sealed class Program : Game
{
  private Johan_Sebastian_Bach kernel;

  private Program()
  {
    new GraphicsDeviceManager(this);
    Content.RootDirectory = "Content";
    kernel = new Johan_Sebastian_Bach(obj => Exit(), this);
  }

  protected override void Initialize()
  {
    // Fire runs before base.Initialize, which calls LoadContent, so the kernel is already fired
    // when its LoadContent runs.
    kernel.Fire();
    base.Initialize();
  }

  protected override void LoadContent()
  {
    kernel.LoadContent();
  }

  protected override void UnloadContent()
  {
    kernel.UnloadContent();
  }

  protected override void Update(GameTime gameTime)
  {
    kernel.Tick(gameTime.ElapsedGameTime);
  }

  protected override void Draw(GameTime gameTime)
  {
    kernel.Render(null);
  }

  [STAThread]
  private static void Main()
  {
    using (var game = new Program())
    {
      game.Run();
      game.kernel.Extinguisher();
    }
  }
}
