// Stand-in for XNA Framework 3.1: a graphics device that draws nothing. SpriteBatch keeps a line for each
// Draw of the last frame (SpriteBatch.LastFrame) so that a test can read what was drawn.
using System;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Xna.Framework.Graphics
{
    public struct Color
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public Color(byte r, byte g, byte b, byte a) { R = r; G = g; B = b; A = a; }
        public Color(Color rgb, byte a) : this(rgb.R, rgb.G, rgb.B, a) { }

        public static Color White { get { return new Color(255, 255, 255, 255); } }
        public static Color Black { get { return new Color(0, 0, 0, 255); } }
        public static Color TransparentBlack { get { return new Color(0, 0, 0, 0); } }

        /// <summary>
        /// Prints A,R,G,B joined by commas, unlike XNA's Color.ToString, which gives the labelled
        /// {R:.. G:.. B:.. A:..} form; the draw lines recorded by SpriteBatch depend on this
        /// format.
        /// </summary>
        public override string ToString() { return string.Format("{0},{1},{2},{3}", A, R, G, B); }
    }

    public enum SurfaceFormat { Color }
    public enum MultiSampleType { None }
    public enum RenderTargetUsage { PreserveContents }
    public enum TextureFilter { None }
    public enum SpriteBlendMode { None, AlphaBlend }
    public enum SpriteSortMode { Deferred, Immediate }
    public enum SaveStateMode { None }
    [Flags]
    public enum SpriteEffects { None = 0, FlipHorizontally = 1 }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public MultiSampleType MultiSampleType { get; set; }
        public int MultiSampleQuality { get; set; }
    }

    public class DisplayMode
    {
        public SurfaceFormat Format { get { return SurfaceFormat.Color; } }
    }

    public class SamplerState
    {
        public TextureFilter MagFilter { get; set; }
    }

    public class SamplerStateCollection
    {
        private SamplerState[] states = { new SamplerState(), new SamplerState(), new SamplerState(), new SamplerState() };

        public SamplerState this[int index] { get { return states[index]; } }
    }

    public class GraphicsDevice
    {
        private RenderTarget[] targets = new RenderTarget[4];

        internal GraphicsDevice(int width, int height)
        {
            PresentationParameters = new PresentationParameters { BackBufferWidth = width, BackBufferHeight = height };
            DisplayMode = new DisplayMode();
            SamplerStates = new SamplerStateCollection();
        }

        public PresentationParameters PresentationParameters { get; private set; }
        public DisplayMode DisplayMode { get; private set; }
        public SamplerStateCollection SamplerStates { get; private set; }

        /// <summary>
        /// Does nothing, while XNA's Clear fills the current render target with the colour.
        /// </summary>
        public void Clear(Color color) { }

        /// <summary>Returns null while the back buffer is the target.</summary>
        public RenderTarget GetRenderTarget(int renderTargetIndex) { return targets[renderTargetIndex]; }

        public void SetRenderTarget(int renderTargetIndex, RenderTarget2D renderTarget) { targets[renderTargetIndex] = renderTarget; }
    }

    public abstract class Texture : IDisposable
    {
        public void Dispose() { }
    }

    public class Texture2D : Texture
    {
        public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>The file or asset it came from; null for a texture made in code.</summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Keeps no pixels, whereas XNA copies the array into the texture.
        /// </summary>
        public void SetData<T>(T[] data) where T : struct { }

        /// <summary>Reads the image's size with System.Drawing.</summary>
        public static Texture2D FromFile(GraphicsDevice graphicsDevice, string filename)
        {
            // Only the image size is read; XNA's FromFile builds a texture that holds the image's
            // pixels.
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(filename))
            {
                return new Texture2D(graphicsDevice, image.Width, image.Height) { Name = System.IO.Path.GetFileNameWithoutExtension(filename) };
            }
        }
    }

    public abstract class RenderTarget : IDisposable
    {
        public int Width { get; protected set; }
        public int Height { get; protected set; }
        public void Dispose() { }
    }

    public class RenderTarget2D : RenderTarget
    {
        private Texture2D texture;

        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format,
            MultiSampleType multiSampleType, int multiSampleQuality, RenderTargetUsage usage)
        {
            Width = width;
            Height = height;
            texture = new Texture2D(graphicsDevice, width, height) { Name = "RenderTarget" };
        }

        public Texture2D GetTexture() { return texture; }
    }

    public class SpriteBatch
    {
        private static List<string> drawing = new List<string>();
        private static string lastFrame = string.Empty;
        private bool begun;

        public SpriteBatch(GraphicsDevice graphicsDevice) { GraphicsDevice = graphicsDevice; }

        public GraphicsDevice GraphicsDevice { get; private set; }

        public void Dispose() { }

        /// <summary>One line a Draw of the last whole frame: texture, destination, source and colour.</summary>
        public static string LastFrame { get { return lastFrame; } }

        internal static void BeginFrame()
        {
            lastFrame = string.Join("\n", drawing.ToArray());
            drawing.Clear();
        }

        public void Begin(SpriteBlendMode blendMode) { Begin(blendMode, SpriteSortMode.Deferred, SaveStateMode.None); }

        public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode)
        {
            if (begun)
                throw new InvalidOperationException("End must be called before Begin can be called again.");
            begun = true;
        }

        public void End()
        {
            if (!begun)
                throw new InvalidOperationException("Begin must be called before End.");
            begun = false;
        }

        /// <summary>
        /// Instead of drawing, each Draw adds a text line to a static list shared by every
        /// SpriteBatch; XNA draws the sprite, and in Deferred mode not until End.
        /// </summary>
        private void Record(Texture2D texture, Rectangle destination, Rectangle? source, Color color, SpriteEffects effects)
        {
            if (!begun)
                throw new InvalidOperationException("Begin must be called before Draw.");
            Rectangle src = source ?? new Rectangle(0, 0, texture.Width, texture.Height);
            drawing.Add(string.Format("{0} {1},{2},{3},{4} from {5},{6},{7},{8} color {9}{10}",
                texture.Name ?? ("Texture" + texture.Width + "x" + texture.Height),
                destination.X, destination.Y, destination.Width, destination.Height,
                src.X, src.Y, src.Width, src.Height, color, effects == SpriteEffects.None ? "" : " " + effects));
        }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color)
        {
            Record(texture, destinationRectangle, null, color, SpriteEffects.None);
        }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color)
        {
            Record(texture, destinationRectangle, sourceRectangle, color, SpriteEffects.None);
        }

        public void Draw(Texture2D texture, Vector2 position, Color color)
        {
            Draw(texture, position, null, color);
        }

        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
        {
            Draw(texture, position, sourceRectangle, color, 0f, Vector2.Zero, Vector2.One, SpriteEffects.None, 0f);
        }

        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation,
            Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
            // Rotation, origin and layerDepth are ignored here, while XNA rotates about origin and
            // can sort by depth.
            Rectangle src = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
            Record(texture, new Rectangle((int)position.X, (int)position.Y, (int)(src.Width * scale.X), (int)(src.Height * scale.Y)), src, color, effects);
        }
    }
}
