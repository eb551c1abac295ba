/*
 * Holds a System.Drawing Font as loaded content under a tag name. It also keeps one shared default
 * entry tagged "F_DEF", which the static constructor builds once as a 14-point generic monospace
 * font.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RVIILib
{
    public class FontInfo : ContentInfo<Font>
    {
        static FontInfo myDefaultFont;

        /// <summary>
        /// 既定のフォントを取得します。
        /// </summary>
        public static FontInfo DefaultFont { get { return FontInfo.myDefaultFont; } }

        static FontInfo()
        {
            FontInfo.myDefaultFont = new FontInfo("F_DEF");
            FontInfo.myDefaultFont.Instance = new Font(FontFamily.GenericMonospace, 14);
        }

        /// <summary>
        /// FontInfo クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="tagName">ショートカット名</param>
        public FontInfo(string tagName) : base(tagName)
        {
        }

        private Element mySource;

        /// <summary>
        /// Only code in this assembly can attach the source element.
        /// </summary>
        public Element Source { get { return this.mySource; } internal set { this.mySource = value; } }
    }
}
