/*
 * ColorHelper converts between packed ARGB integers and XNA colors, and Visual draws filled
 * rectangles, text and offscreen window regions through the SpriteBatch in a GraphicsObjects. Text
 * is rasterized with GDI into a texture whose sides are rounded up to powers of two, cached by
 * text and font, and marked as used on every draw. TrimCache disposes every cached texture not
 * drawn since the previous trim. Window drawing is a pair of calls: BeginWindowMode redirects
 * drawing into the target given to SetWindowedRenderTarget, and EndWindowMode switches back and
 * copies a region of it out. Drawing methods expect the SpriteBatch to be begun already.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Graphics;
using GdiColor = System.Drawing.Color;
using XnaRect = Microsoft.Xna.Framework.Rectangle;
using XnaColor = Microsoft.Xna.Framework.Graphics.Color;
using XnaVec2 = Microsoft.Xna.Framework.Vector2;

namespace RVIILib
{
    public static class ColorHelper
    {
        public static XnaColor FromArgb(int a, int r, int g, int b)
        {
            // Each channel is cast to byte, so a value outside 0-255 keeps only its low eight
            // bits; for example, 256 becomes 0.
            return new XnaColor((byte)r, (byte)g, (byte)b, (byte)a);
        }
        public static XnaColor FromArgb(int argb)
        {
            // Bits 24-31 give alpha, 16-23 red, 8-15 green and 0-7 blue; a packed value 0x80FF0000
            // gives A=0x80, R=0xFF, G=0, B=0.
            return new XnaColor((byte)((argb & 0xFF0000) >> 16), (byte)((argb & 0xFF00) >> 8), (byte)(argb & 0xFF), (byte)((argb & 0xFF000000) >> 24));
        }
        public static XnaColor FromArgb(int a, XnaColor c)
        {
            return new XnaColor(c, (byte)a);
        }
        public static int ToArgb(XnaColor c)
        {
            // Packs with the same bit layout as FromArgb(int). An alpha of 128 or more sets the
            // sign bit, so the result is negative.
            return (c.A << 24) | (c.R << 16) | (c.G << 8) | c.B;
        }
    }

    /// <summary>
    /// 簡単に図形及び文字を描画するヘルパクラスです。
    /// </summary>
    public static class Visual
    {
        /// <summary>
        /// 指定の色で、単色ポリゴンを描画します。
        /// </summary>
        /// <param name="go">描画を行うレンダラ</param>
        /// <param name="bounds">描画する長方形の範囲</param>
        /// <param name="c">描画する色</param>
        public static void Paint(GraphicsObjects go, XnaRect bounds, XnaColor c)
        {
            // Stretches the single-color PlaneTex over bounds and tints it with c.
            go.SpriteBatch.Draw(go.PlaneTex, bounds, c);
        }

        //
        // 文字列描画関連
        //
        #region string

        private static Dictionary<SpriteTextKey, SpriteTextData> tmap = new Dictionary<SpriteTextKey, SpriteTextData>(128);

        /// <summary>
        /// Visual.DrawString で使用された SpriteTextData の結果をクリーンアップします。
        /// </summary>
        public static void TrimCache()
        {
            while (true)
            {
                bool rescan = false;

                // Removing an entry invalidates the foreach enumerator, so each removal breaks out
                // and the scan restarts from the beginning. This repeats until a full pass finds
                // no unused entry.
                foreach (var kv in tmap)
                {
                    if (!kv.Value.Used)
                    {
                        kv.Value.Tex.Dispose();
                        tmap.Remove(kv.Key);
                        rescan = true;
                        break;
                    }
                }

                if (rescan)
                    continue;

                // Only then are all survivors marked unused, so an entry lives through the next
                // trim only if DrawString draws it in between.
                foreach (var kv in tmap)
                {
                    kv.Value.Used = false;
                }
                break;
            }
        }

        /// <summary>
        /// Cache key pairing the text with the Font. Equals compares both with their own Equals, so
        /// Text must not be null.
        /// </summary>
        private struct SpriteTextKey : IEquatable<SpriteTextKey>
        {
            public string Text;
            public Font Font;

            public SpriteTextKey(string t, Font f)
            {
                this.Text = t;
                this.Font = f;
            }

            public bool Equals(SpriteTextKey other)
            {
                return this.Text.Equals(other.Text) && this.Font.Equals(other.Font);
            }
        }

        private class SpriteTextData
        {
            public Texture2D Tex { get; set; }
            /// <summary>
            /// Set by every draw and cleared by TrimCache.
            /// </summary>
            public bool Used { get; set; }
        }

        private static int NormalizeLengthForTexture(int length)
        {
            // Returns the smallest power of two that is at least length: 100 gives 128, 64 stays
            // 64, and 0 or a negative value gives 1.
            int r = 1;
            while (length > r)
                r *= 2;
            return r;
        }

        private static void DrawString(GraphicsObjects go, Font f, string text, XnaVec2 location, XnaRect? bounds, XnaColor textColor)
        {
            var key = new SpriteTextKey(text, f);
            SpriteTextData stdata;

            if (!Visual.tmap.TryGetValue(key, out stdata))
            {
                // 文字列用テクスチャ作成
                var ctBounds = TextRenderer.MeasureText(text, f);
                // Sides are padded up to powers of two; for example, a 100 x 19 measurement makes
                // a 128 x 32 texture, and the extra area stays transparent.
                ctBounds.Width = NormalizeLengthForTexture(ctBounds.Width);
                ctBounds.Height = NormalizeLengthForTexture(ctBounds.Height);

                var ary = new int[ctBounds.Width * ctBounds.Height];

                using (var bmp = new Bitmap(ctBounds.Width, ctBounds.Height))
                {
                    using (var tgr = Graphics.FromImage(bmp))
                    {
                        // Clearing to an empty color leaves a transparent background. The text is
                        // drawn in white so the tint passed to SpriteBatch.Draw sets the final
                        // color.
                        tgr.Clear(GdiColor.Empty);
                        TextRenderer.DrawText(tgr, text, f, System.Drawing.Point.Empty, GdiColor.White);
                    }

                    // Locking as 32bppArgb gives one int per pixel with unpadded rows, so Width x
                    // Height ints copy in one block. UnlockBits runs in finally even if the copy
                    // fails.
                    var lk = bmp.LockBits(new Rectangle(0, 0, ctBounds.Width, ctBounds.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        Marshal.Copy(lk.Scan0, ary, 0, ary.Length);
                    }
                    finally
                    {
                        bmp.UnlockBits(lk);
                    }
                }

                stdata = new SpriteTextData();
                stdata.Tex = new Texture2D(go.SpriteBatch.GraphicsDevice, ctBounds.Width, ctBounds.Height);
                // The texture has the padded size, and SetData fills it from the pixel array in
                // the same order.
                stdata.Tex.SetData(ary);

                Visual.tmap.Add(key, stdata);
            }

            //
            // 生成されたテクスチャを描画する
            //
            go.SpriteBatch.Draw(stdata.Tex, location, bounds, textColor);
            // Marks the entry so the next TrimCache keeps it. Every public overload passes a null
            // source rectangle, so the whole padded texture is drawn.
            stdata.Used = true;
        }

        /// <summary>
        /// 指定のフォント、色で文字列を描画します。
        /// </summary>
        /// <param name="go">描画を行うレンダラ</param>
        /// <param name="f">使用するフォント</param>
        /// <param name="text">描画する文字列</param>
        /// <param name="location">描画の始点</param>
        public static void DrawString(GraphicsObjects go, RVIILib.FontInfo f, string text, Microsoft.Xna.Framework.Point location)
        {
            DrawString(go, f.Instance, text, new XnaVec2(location.X, location.Y), null, XnaColor.White);
        }

        /// <summary>
        /// 指定のフォント、色で文字列を描画します。
        /// </summary>
        /// <param name="go">描画を行うレンダラ</param>
        /// <param name="f">使用するフォント</param>
        /// <param name="text">描画する文字列</param>
        /// <param name="location">描画の始点</param>
        /// <param name="c">描画する色</param>
        public static void DrawString(GraphicsObjects go, FontInfo f, string text, Microsoft.Xna.Framework.Point location, XnaColor c)
        {
            DrawString(go, f.Instance, text, new XnaVec2(location.X, location.Y), null, c);
        }

        /// <summary>
        /// 指定のフォント、色で文字列を描画します。
        /// </summary>
        /// <param name="go">描画を行うレンダラ</param>
        /// <param name="f">使用するフォント</param>
        /// <param name="text">描画する文字列</param>
        /// <param name="bounds">描画する長方形の範囲</param>
        /// <param name="c">描画する色</param>
        public static void DrawString(GraphicsObjects go, FontInfo f, string text, XnaRect bounds, XnaColor c, StringAlignment vertical, StringAlignment horizontal)
        {
            // Measures the unpadded text size and computes its top-left corner. With bounds X=0,
            // Width=200 and a text width of 80, Center gives X=60 and Far gives X=120. The text is
            // not clipped to bounds.
            var cm = TextRenderer.MeasureText(text, f.Instance);
            var pt = new XnaVec2(cm.Width, cm.Height);

            switch (vertical)
            {
                case StringAlignment.Near:
                    pt.Y = bounds.Y;
                    break;
                case StringAlignment.Center:
                    pt.Y = bounds.Y + (bounds.Height - pt.Y) / 2;
                    break;
                case StringAlignment.Far:
                    pt.Y = bounds.Y + bounds.Height - pt.Y;
                    break;
            }

            switch (horizontal)
            {
                case StringAlignment.Near:
                    pt.X = bounds.X;
                    break;
                case StringAlignment.Center:
                    pt.X = bounds.X + (bounds.Width - pt.X) / 2;
                    break;
                case StringAlignment.Far:
                    pt.X = bounds.X + bounds.Width - pt.X;
                    break;
            }

            DrawString(go, f.Instance, text, pt, null, c);
        }

        #endregion
        //
        // ウィンドウ描画関連
        //
        #region window
        private static Microsoft.Xna.Framework.Graphics.RenderTarget2D wnd_rt = null;
	    private static Microsoft.Xna.Framework.Graphics.RenderTarget2D parent_rt = null;

	    internal static void SetWindowedRenderTarget(Microsoft.Xna.Framework.Graphics.RenderTarget2D rt)
	    {
		    // Visual owns the window target, so the previous one is disposed when a new one is
		    // set.
		    if (Visual.wnd_rt != null)
		    {
			    Visual.wnd_rt.Dispose();
		    }
            Visual.wnd_rt = rt;
	    }

        /// <summary>
        /// 以降の描画要求をウィンドウ用のバッファへ描画するよう切り替えます。
        /// </summary>
        /// <param name="go"></param>
        public static void BeginWindowMode(GraphicsObjects go)
        {
		    // parent_rt doubles as the window-mode flag, so a second Begin before End throws.
		    if (Visual.parent_rt == null)
		    {
                Visual.parent_rt = (Microsoft.Xna.Framework.Graphics.RenderTarget2D)go.SpriteBatch.GraphicsDevice.GetRenderTarget(0);
                // Ending the batch first flushes pending draws into the parent target before
                // switching. The window buffer is then cleared to transparent black so earlier
                // window contents don't show through.
                go.SpriteBatch.End();
			    go.SpriteBatch.GraphicsDevice.SetRenderTarget(0, Visual.wnd_rt);
				go.SpriteBatch.GraphicsDevice.Clear(XnaColor.TransparentBlack);
			
			    go.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteBlendMode.AlphaBlend);
		    }
		    else
		    {
			    throw new InvalidOperationException("Visual.BeginWindowMode is already called.");
		    }
	    }

        /// <summary>
        /// 前回の BeginWindowMode 以降に発生した描画要求でウィンドウをレンダリングし、バッファを現在のレンダターゲットへ転写します。
        /// </summary>
        /// <param name="go"></param>
        /// <param name="bounds">ウィンドウの描画範囲。座標系は BeginWindowMode 時点の物と同一。</param>
        /// <param name="c">描画色</param>
        public static void EndWindowMode(GraphicsObjects go, XnaRect bounds, XnaColor c)
        {
		    if (Visual.parent_rt != null)
		    {
			    // Ending the batch writes the window drawing into wnd_rt. Switching back to the
			    // parent target lets GetTexture return that drawing below.
			    go.SpriteBatch.End();
                go.SpriteBatch.GraphicsDevice.SetRenderTarget(0, Visual.parent_rt);
			    // Clearing parent_rt lets BeginWindowMode be called again.
			    Visual.parent_rt = null;

			    //
			    // 出力先へウィンドウを描画する
			    //
			    go.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteBlendMode.AlphaBlend);
			    // Copies the window buffer's top-left bounds.Width x bounds.Height area to
			    // bounds.X, bounds.Y, tinted by c, so window content should be drawn from the
			    // buffer's origin. The batch is left begun for the caller.
			    go.SpriteBatch.Draw(Visual.wnd_rt.GetTexture(),  new XnaVec2(bounds.X, bounds.Y), new XnaRect(0, 0, bounds.Width, bounds.Height), c);
		    }
		    else
		    {
			    throw new InvalidOperationException("Visual.BeginWindowMode is not called yet.");
		    }
	    }
        #endregion
    }
}
