/*
 * Shows a Point to scripts as read-only members: GetMember answers "X" and "Y" with the stored
 * coordinates, and SetMember refuses every name, so the wrapped point never changes after
 * construction.
 */
using Microsoft.Xna.Framework;

namespace RVIILib
{
    /// <summary>
    /// スクリプトに公開される Point 構造体のラッパーです。
    /// </summary>
    public class PointWrapper : IHasMember
    {
        private Point p;

        public PointWrapper(int x, int y)
            : this(new Point(x, y))
        {
        }

        public PointWrapper(Point p)
        {
            this.p = p;
        }

        public bool GetMember(string name, ScriptValue[] @params, out ScriptValue result)
        {
            // Any other name, matched case-sensitively, returns false with result left as a null
            // string.
            result = (string)null;

            switch (name)
            {
                case "X":
                    result = p.X;
                    return true;
                case "Y":
                    result = p.Y;
                    return true;
            }

            return false;
        }

        public bool SetMember(string name, ScriptValue[] @params)
        {
            return false;
        }
    }
}
