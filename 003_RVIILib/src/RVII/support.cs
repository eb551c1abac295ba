/*
 * Defines three text alignment positions, Near, Center and Far, with fixed integer values 0 to 2.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Media;


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;


public enum StringAlignment : int
{
  Near = 0,
  Center = 1,
  Far = 2,
}
