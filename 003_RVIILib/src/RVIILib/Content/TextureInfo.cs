/*
 * ContentInfo<T> keeps a loaded content object in Instance under a tag and refuses Duplicate with
 * NotSupportedException; TextureInfo fixes T to Texture2D.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

namespace RVIILib
{
    public abstract class ContentInfo<T> : Element
    {
        public T Instance { get; set; }

        protected ContentInfo(string tagName) : base(tagName)
        {
        }

        public override Element Duplicate(string newTag)
        {
            throw new NotSupportedException();
        }
    }

    public sealed class TextureInfo : ContentInfo<Texture2D>
    {
        public TextureInfo(string tagName) : base(tagName)
        {
        }
    }
}
