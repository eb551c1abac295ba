// Stand-in for XNA Framework 3.1: the value types RVII calls (Point, Vector2, Vector3, Rectangle, PlayerIndex).
using System;

namespace Microsoft.Xna.Framework
{
    public enum PlayerIndex { One }

    /// <summary>
    /// This Point has no Equals override and no == operator, both of which XNA's Point provides.
    /// </summary>
    public struct Point
    {
        public int X;
        public int Y;

        public Point(int x, int y) { X = x; Y = y; }

        public static Point Zero { get { return new Point(); } }
    }

    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public static Vector2 Zero { get { return new Vector2(); } }
        public static Vector2 One { get { return new Vector2(1, 1); } }

        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() * 397; }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public override int GetHashCode() { return (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode(); }
    }

    public struct Rectangle : IEquatable<Rectangle>
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }

        public static Rectangle Empty { get { return new Rectangle(); } }

        public int Left { get { return X; } }
        public int Right { get { return X + Width; } }
        public int Top { get { return Y; } }
        public int Bottom { get { return Y + Height; } }

        public Point Location { get { return new Point(X, Y); } }

        public bool Contains(int x, int y) { return X <= x && x < Right && Y <= y && y < Bottom; }

        public bool Intersects(Rectangle value)
        {
            return value.X < Right && X < value.Right && value.Y < Bottom && Y < value.Bottom;
        }

        public void Offset(Point amount) { X += amount.X; Y += amount.Y; }
        public void Offset(int offsetX, int offsetY) { X += offsetX; Y += offsetY; }

        public void Inflate(int horizontalAmount, int verticalAmount)
        {
            X -= horizontalAmount;
            Y -= verticalAmount;
            Width += horizontalAmount * 2;
            Height += verticalAmount * 2;
        }

        public static Rectangle Intersect(Rectangle value1, Rectangle value2)
        {
            int left = Math.Max(value1.X, value2.X);
            int top = Math.Max(value1.Y, value2.Y);
            int right = Math.Min(value1.Right, value2.Right);
            int bottom = Math.Min(value1.Bottom, value2.Bottom);
            return right > left && bottom > top ? new Rectangle(left, top, right - left, bottom - top) : Empty;
        }

        public static Rectangle Union(Rectangle value1, Rectangle value2)
        {
            int left = Math.Min(value1.X, value2.X);
            int top = Math.Min(value1.Y, value2.Y);
            return new Rectangle(left, top, Math.Max(value1.Right, value2.Right) - left, Math.Max(value1.Bottom, value2.Bottom) - top);
        }

        /// <summary>
        /// Only this typed Equals is defined: there is no == or != operator, and Equals(object) and
        /// GetHashCode keep the default struct versions, whereas XNA's Rectangle defines all of
        /// them.
        /// </summary>
        public bool Equals(Rectangle other) { return X == other.X && Y == other.Y && Width == other.Width && Height == other.Height; }
    }
}
