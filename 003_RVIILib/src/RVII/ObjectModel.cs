/*
 * Declares a contract for objects that expose the TextureInfo they are drawn with.
 */
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Media;


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

using RVIILib;

public interface IRenderable
{
  TextureInfo TextureInfo { get; }
}
