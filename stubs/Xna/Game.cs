// Stand-in for XNA Framework 3.1: a headless Game loop, its window, services, graphics device manager and content manager.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public class GameTime
    {
        public GameTime(TimeSpan elapsedGameTime)
        {
            ElapsedGameTime = elapsedGameTime;
        }

        public TimeSpan ElapsedGameTime { get; private set; }
    }

    public class GameServiceContainer : IServiceProvider
    {
        private Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService(Type type, object provider) { services.Add(type, provider); }

        public object GetService(Type type)
        {
            object provider;
            services.TryGetValue(type, out provider);
            return provider;
        }
    }

    /// <summary>A window that is never shown: it keeps the title and the client size.</summary>
    public class GameWindow
    {
        public string Title { get; set; }
        public Rectangle ClientBounds { get; private set; }
        public event EventHandler ClientSizeChanged;

        internal void SetClientSize(int width, int height)
        {
            if (ClientBounds.Width == width && ClientBounds.Height == height)
                return;
            ClientBounds = new Rectangle(0, 0, width, height);
            if (ClientSizeChanged != null)
                ClientSizeChanged(this, EventArgs.Empty);
        }
    }

    public interface IGraphicsDeviceService
    {
        GraphicsDevice GraphicsDevice { get; }
    }

    public class GraphicsDeviceManager : IGraphicsDeviceService
    {
        private Game game;

        public GraphicsDeviceManager(Game game)
        {
            this.game = game;
            PreferredBackBufferWidth = 800;
            PreferredBackBufferHeight = 600;
            // The device is made in this constructor, so Game.GraphicsDevice works before Run; XNA
            // creates it only when the game starts running.
            GraphicsDevice = new GraphicsDevice(PreferredBackBufferWidth, PreferredBackBufferHeight);
            game.Window.SetClientSize(PreferredBackBufferWidth, PreferredBackBufferHeight);
            game.Services.AddService(typeof(IGraphicsDeviceService), this);
        }

        public GraphicsDevice GraphicsDevice { get; private set; }
        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public bool IsFullScreen { get; set; }

        public void ApplyChanges()
        {
            GraphicsDevice.PresentationParameters.BackBufferWidth = PreferredBackBufferWidth;
            GraphicsDevice.PresentationParameters.BackBufferHeight = PreferredBackBufferHeight;
            game.Window.SetClientSize(PreferredBackBufferWidth, PreferredBackBufferHeight);
        }

        public void ToggleFullScreen()
        {
            // Only the flag flips; unlike in XNA, no mode change happens, and ApplyChanges ignores
            // IsFullScreen.
            IsFullScreen = !IsFullScreen;
        }
    }

    /// <summary>Runs Update and Draw once a frame with a fixed 1/60 s step, as fast as it can, until Exit.</summary>
    public class Game : IDisposable
    {
        private bool exiting;

        public Game()
        {
            Window = new GameWindow();
            Services = new GameServiceContainer();
            Content = new ContentManager(Services);
        }

        public GameWindow Window { get; private set; }
        public GameServiceContainer Services { get; private set; }
        public ContentManager Content { get; }

        public GraphicsDevice GraphicsDevice
        {
            get { return ((IGraphicsDeviceService)Services.GetService(typeof(IGraphicsDeviceService))).GraphicsDevice; }
        }

        public void Run()
        {
            Initialize();
            // TicksPerSecond / 60 is 10,000,000 / 60 = 166,666 ticks after integer division, so
            // every Update sees about 16.67 ms however long the frame really took.
            GameTime time = new GameTime(TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60));
            while (!exiting)
            {
                Update(time);
                if (exiting)
                    break;
                SpriteBatch.BeginFrame();
                Draw(time);
            }
            UnloadContent();
        }

        public void Exit()
        {
            exiting = true;
        }

        protected virtual void Initialize() { LoadContent(); }
        protected virtual void LoadContent() { }
        protected virtual void UnloadContent() { }
        protected virtual void Update(GameTime gameTime) { }
        protected virtual void Draw(GameTime gameTime) { }

        public void Dispose() { }
    }
}

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        private IServiceProvider services;

        public ContentManager(IServiceProvider serviceProvider)
        {
            services = serviceProvider;
            RootDirectory = string.Empty;
        }

        public string RootDirectory { get; set; }

        /// <summary>Loads a Texture2D from the image file of that name (any extension) under RootDirectory.</summary>
        public T Load<T>(string assetName)
        {
            string folder = Path.Combine(RootDirectory, Path.GetDirectoryName(assetName));
            string[] files = Directory.GetFiles(folder, Path.GetFileName(assetName) + ".*");
            if (files.Length == 0)
                throw new FileNotFoundException("Content not found.", Path.Combine(RootDirectory, assetName));
            GraphicsDevice device = ((IGraphicsDeviceService)services.GetService(typeof(IGraphicsDeviceService))).GraphicsDevice;
            // Every call reads the file anew, without XNA's caching of loaded assets, and the
            // result is a Texture2D, so any T that a Texture2D cannot be cast to fails here.
            return (T)(object)Texture2D.FromFile(device, files[0]);
        }
    }
}
