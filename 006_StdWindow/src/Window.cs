/*
 * Exposes four script commands that build a tree of drawable window objects (panels, solid fills,
 * text labels and images) and hand each one back to the script engine as a value. Each object
 * keeps a parent link and a child list, and Add registers every child as a sub-action of its
 * parent, so children tick and render through that parent. Scripts read and change an object's
 * properties by name through GetMember and SetMember, with each subclass handling its own names
 * before falling back to the shared ones. SetTarget must supply the engine before any Create
 * command runs, because every object is built against myTarget.
 */
using System;
using System.Collections.Generic;
using static Johan_Sebastian_Bach;
using RVIILib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class Window : IHasCommand
{
    /// <summary>
    /// Base of every drawable object. It holds the shared visual properties, the parent link and
    /// the child list, and maps the common script member names.
    /// </summary>
    private abstract class WindowObject : Action, IHasMember
    {
        protected WindowObject(ScriptEngine engine, UnregisterActionCallback unreg)
            : base(unreg)
        {
            // Defaults are visible, empty bounds, white, the default font and empty text, so a new
            // object has no size until its bounds are set.
            myEngine = engine;
            Visible = true;
            Bounds = Rectangle.Empty;
            ClientBounds = Rectangle.Empty;
            Color = Color.White;
            Font = FontInfo.DefaultFont;
            Text = string.Empty;
        }

        public ScriptEngine Engine
        {
            get
            {
                return myEngine;
            }
        }

        public void Add(WindowObject wo)
        {
            // The parent link is set before registration, so the child's later EndOfAction can
            // find this parent and detach itself. Adding the same object twice lists it twice.
            wo.Parent = this;

            myChildren.Add(wo);
            RegisterAction(wo);
        }

        public void Remove(WindowObject wo)
        {
            // Reverse of Add. It unregisters first, then drops the child from the list and clears
            // its parent link.
            UnregisterAction(wo);
            myChildren.Remove(wo);

            wo.Parent = null;
        }

        public IList<WindowObject> GetChildren()
        {
            // Read-only view over the live list, so callers see later Add and Remove calls but
            // cannot change the list themselves.
            return myChildren.AsReadOnly();
        }

        public override void EndOfAction()
        {
            // The object detaches from its parent before ending, so the parent no longer lists it
            // as a child or holds it as a sub-action.
            if (Parent != null)
            {
                Parent.Remove(this);
            }

            base.EndOfAction();
        }

        public override void Render(IGraphicsDevice r)
        {
            // Hidden objects skip both their own drawing and base.Render, which the panel code
            // uses to draw sub-windows. Own content is drawn first, so children land over it.
            if (Visible)
            {
                OnRender(r);

                base.Render(r);
            }
        }

        protected abstract void OnRender(IGraphicsDevice r);

        public virtual bool Visible
        {
            get;
            set;
        }

        /// <summary>
        /// Bounds of window object
        /// </summary>
        public virtual Rectangle Bounds
        {
            get;
            set;
        }

        /// <summary>
        /// Client area of window object
        /// </summary>
        public virtual Rectangle ClientBounds
        {
            get;
            set;
        }

        /// <summary>
        /// Color of drawing device
        /// </summary>
        public virtual Microsoft.Xna.Framework.Graphics.Color Color
        {
            get;
            set;
        }

        /// <summary>
        /// Font info of creating strings
        /// </summary>
        public virtual FontInfo Font
        {
            get;
            set;
        }

        /// <summary>
        /// Text showed in window object of label kind
        /// </summary>
        public virtual string Text
        {
            get;
            set;
        }

        /// <summary>
        /// Parent object of this object instance
        /// </summary>
        public WindowObject Parent
        {
            get;
            set;
        }

        /// <summary>
        /// Get a specified member instance
        /// </summary>
        /// <param name="name">member name</param>
        /// <param name="params">parameter array</param>
        /// <param name="result">result</param>
        /// <returns>if return false it means that not found</returns>
        public virtual bool GetMember(string name, ScriptValue[] @params, out ScriptValue result)
        {
            // Add and Remove expect @params[0] to hold a WindowObject instance, and any other
            // instance fails the cast. Color comes back as an ARGB int, Font as its Source, and
            // Children as a new standard list built from the current children.
            switch (name)
            {
                case "Add":
                    Add((WindowObject)@params[0].Instance);
                    result = null;
                    return true;

                case "Remove":
                    Remove((WindowObject)@params[0].Instance);
                    result = null;
                    return true;

                case "Parent":
                    result = new ScriptValue(Parent);
                    return true;

                case "Children":
                    {
                        result = new ScriptValue(CollectionUtil.CreateStdList(myChildren));
                        return true;
                    }

                case "Dispose":
                    EndOfAction();
                    result = null;
                    return true;

                case "Visible":
                    result = Visible;
                    return true;

                // X, Y, Width and Height read Bounds, while ClientWidth and ClientHeight read
                // ClientBounds.
                case "X":
                    result = Bounds.X;
                    return true;

                case "Y":
                    result = Bounds.Y;
                    return true;

                case "Width":
                    result = Bounds.Width;
                    return true;

                case "Height":
                    result = Bounds.Height;
                    return true;

                case "ClientWidth":
                    result = ClientBounds.Width;
                    return true;

                case "ClientHeight":
                    result = ClientBounds.Height;
                    return true;

                case "SetClientBounds":
                    // Takes x, y, width and height from @params[0..3]. This is the only way
                    // scripts can change client bounds, since SetMember has no entry for them.
                    ClientBounds = new Rectangle(@params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32());
                    result = null;
                    return true;

                case "Color":
                    {
                        result = ColorHelper.ToArgb(Color);
                        return true;
                    }

                case "Font":
                    result = new ScriptValue(Font.Source);
                    return true;

                case "Text":
                    result = Text;
                    return true;

                default:
                    // A false result tells the caller the name is unknown. Members such as Add
                    // also return a null result, but they report true.
                    result = null;
                    return false;
            }
        }

        /// <summary>
        /// Set a specified member instance
        /// </summary>
        /// <param name="name">member name</param>
        /// <param name="params">parameter array</param>
        /// <returns>if return false it means that not found</returns>
        public virtual bool SetMember(string name, ScriptValue[] @params)
        {
            // Each coordinate setter builds a whole new Rectangle because Bounds is a property,
            // and C# rejects assigning Bounds.X on the returned copy. Example: Bounds
            // (10,20,100,50) with X set to 5 becomes (5,20,100,50).
            switch (name)
            {
                case "Visible":
                    Visible = @params[0].AsBoolean();
                    return true;

                case "X":
                    Bounds = new Rectangle(@params[0].AsInt32(), Bounds.Y, Bounds.Width, Bounds.Height);
                    return true;

                case "Y":
                    Bounds = new Rectangle(Bounds.X, @params[0].AsInt32(), Bounds.Width, Bounds.Height);
                    return true;

                case "Width":
                    Bounds = new Rectangle(Bounds.X, Bounds.Y, @params[0].AsInt32(), Bounds.Height);
                    return true;

                case "Height":
                    Bounds = new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, @params[0].AsInt32());
                    return true;

                case "Color":
                    {
                        Color = ColorHelper.FromArgb(@params[0].AsInt32());
                        return true;
                    }

                case "Font":
                    // The setter takes a UserElement whose Data is a FontInfo, while the getter
                    // returns the font's Source.
                    Font = (FontInfo)((UserElement)@params[0].Instance).Data;
                    return true;

                case "Text":
                    Text = @params[0].AsString();
                    return true;
            }

            // Names not matched here report false, including read-only ones such as Parent,
            // Children or ClientWidth.
            return false;
        }

        private ScriptEngine myEngine;

        /// <summary>
        /// Children in insertion order. Add also registers every entry as a sub-action of this
        /// object.
        /// </summary>
        private List<WindowObject> myChildren = new List<WindowObject>();
    }

    /// <summary>
    /// Container that paints rectangles behind and in front of its children and wraps the
    /// children's drawing in window mode. Fill rectangles are relative to the panel's position.
    /// </summary>
    private class WOPanel : WindowObject
    {
        private struct FillingParam
        {
            public Rectangle Bounds;
            public Microsoft.Xna.Framework.Graphics.Color Color;
        }

        public WOPanel(ScriptEngine engine, UnregisterActionCallback unreg)
            : base(engine, unreg)
        {
            // Unlike the other object kinds, a panel is handed to the engine with RunProcessAction
            // at construction. The list capacities of 2 and 16 are only initial sizes.
            engine.RunProcessAction(this);

            myBackColor = new List<FillingParam>(2);
            myForeColor = new List<FillingParam>(16);
        }

        public override void EndOfAction()
        {
            // Ends every registered sub-action first, then ends the panel itself, then sets
            // closing so the next Tick removes the panel from the engine.
            foreach (Action subAct in base.GetRegisteredActions())
            {
                subAct.EndOfAction();
            }

            base.EndOfAction();

            closing = true;
        }

        private bool closing = false;

        public override void Tick(TimeSpan delta)
        {
            // While closing, Tick no longer ticks the sub-actions and only unregisters the panel
            // from the engine's thread actions.
            if (!closing)
            {
                base.Tick(delta);
            }
            else
            {
                Engine.UnregisterThreadAction(this);
            }
        }

        protected override void OnRender(IGraphicsDevice r)
        {
        }

        public override void Render(IGraphicsDevice r)
        {
            // This replaces the WindowObject.Render flow, which now runs only through base.Render
            // below. The order is background fills, then children inside window mode, then
            // EndWindowMode drawing into the offset client rectangle tinted by Color, then
            // foreground fills. The finally block closes window mode even if a child's drawing
            // throws.
            if (Visible == true)
            {
                GraphicsObjects go = (GraphicsObjects)r;

                Rectangle rc;

                //Background color
                foreach (FillingParam fp in myBackColor)
                {
                    rc = fp.Bounds;
                    rc.Offset(Bounds.Location);
                    // Each fill's alpha is scaled by the panel's alpha, so fading the panel fades
                    // its fills. Example: fill A 200 with panel A 128 gives 200*128/255 = 100
                    // under integer division, and a panel A of 255 leaves the fill alpha
                    // unchanged.
                    Visual.Paint(go, rc, new Microsoft.Xna.Framework.Graphics.Color(fp.Color, (byte)(fp.Color.A * Color.A / 255)));
                }

                // Client bounds are relative to the panel. Example: panel at (10,20) with
                // ClientBounds (0,0,100,50) gives the target (10,20,100,50).
                rc = ClientBounds;
                rc.Offset(Bounds.Location);
                Visual.BeginWindowMode(go);
                try
                {
                    //Render sub-windows
                    base.Render(r);
                }
                finally
                {
                    //Draw the window
                    Visual.EndWindowMode(go, rc, Color);
                }

                //Foreground color
                foreach (FillingParam fp in myForeColor)
                {
                    rc = fp.Bounds;
                    rc.Offset(Bounds.Location);
                    Visual.Paint(go, rc, new Microsoft.Xna.Framework.Graphics.Color(fp.Color, (byte)(fp.Color.A * Color.A / 255)));
                }
            }
        }

        public override bool GetMember(string name, ScriptValue[] @params, out ScriptValue result)
        {
            switch (name)
            {
                case "AddBackColor":
                {
                    FillingParam fp;
                    // Reads x, y, width, height and an ARGB int from @params[0..4], with the
                    // rectangle relative to the panel. The returned value is the struct's hash
                    // code, so identical fills return equal values.
                    fp.Bounds = new Rectangle(@params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32());
                    fp.Color = ColorHelper.FromArgb(@params[4].AsInt32());
                    myBackColor.Add(fp);

                    result = fp.GetHashCode();
                    return true;
                }

                case "AddForeColor":
                {
                    FillingParam fp;
                    // Same argument layout as AddBackColor, but this fill is drawn after the
                    // children.
                    fp.Bounds = new Rectangle(@params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32());
                    fp.Color = ColorHelper.FromArgb(@params[4].AsInt32());
                    myForeColor.Add(fp);

                    result = fp.GetHashCode();
                    return true;
                }
            }

            return base.GetMember(name, @params, out result);
        }

        private List<FillingParam> myBackColor;
        private List<FillingParam> myForeColor;
    }

    /// <summary>
    /// Paints Bounds in Color. Bounds is passed as given, with no offset for the parent.
    /// </summary>
    private class WOFill : WindowObject
    {
        public WOFill(ScriptEngine engine, UnregisterActionCallback unreg)
            : base(engine, unreg)
        {
        }

        protected override void OnRender(IGraphicsDevice r)
        {
            Visual.Paint((GraphicsObjects)r, Bounds, Color);
        }
    }

    private class WOLabel : WindowObject
    {
        public WOLabel(ScriptEngine engine, UnregisterActionCallback unreg)
            : base(engine, unreg)
        {
            // Both alignments start at Near.
            LineAlignment = StringAlignment.Near;
            Alignment = StringAlignment.Near;
        }

        public StringAlignment LineAlignment
        {
            get;
            set;
        }

        public StringAlignment Alignment
        {
            get;
            set;
        }

        protected override void OnRender(IGraphicsDevice r)
        {
            // Zero width and height select point drawing at Bounds.Location with no alignment,
            // which the five-argument CreateLabel produces. Any other size aligns the text inside
            // Bounds, including a zero width paired with a nonzero height.
            if (Bounds.Width == 0 && Bounds.Height == 0)
            {
                Visual.DrawString((GraphicsObjects)r, Font, Text, Bounds.Location, Color);
            }
            else
            {
                Visual.DrawString((GraphicsObjects)r, Font, Text, Bounds, Color, LineAlignment, Alignment);
            }
        }

        public override bool GetMember(string name, ScriptValue[] @params, out ScriptValue result)
        {
            switch (name)
            {
                case "LineAlignment":
                    // Alignments cross to scripts as their integer enum values, and SetMember
                    // casts the int back, so a value read here can be written back unchanged.
                    result = (int)LineAlignment;
                    return true;

                case "Alignment":
                    result = (int)Alignment;
                    return true;
            }

            return base.GetMember(name, @params, out result);
        }

        public override bool SetMember(string name, ScriptValue[] @params)
        {
            switch (name)
            {
                case "LineAlignment":
                    LineAlignment = (StringAlignment)@params[0].AsInt32();
                    return true;

                case "Alignment":
                    Alignment = (StringAlignment)@params[0].AsInt32();
                    return true;
            }

            return base.SetMember(name, @params);
        }
    }

    private class WOImage : WindowObject
    {
        public WOImage(ScriptEngine engine, UnregisterActionCallback unreg, TextureInfo tex)
            : base(engine, unreg)
        {
            myTexture = tex;
            // Destination and source both start as the whole texture at (0,0), so an image given
            // no further setup draws the full texture at its natural size.
            Bounds = new Rectangle(0, 0, tex.Instance.Width, tex.Instance.Height);
            mySrcBounds = Bounds;
        }

        /// <summary>
        /// Texture for drawing
        /// </summary>
        public TextureInfo Texture
        {
            get
            {
                return myTexture;
            }
        }

        /// <summary>
        /// Bounds of source image
        /// </summary>
        public Rectangle SrcBounds
        {
            get
            {
                return mySrcBounds;
            }

            set
            {
                mySrcBounds = value;
            }
        }

        protected override void OnRender(IGraphicsDevice r)
        {
            GraphicsObjects go = (GraphicsObjects)r;

            // Draws the mySrcBounds part of the texture stretched to Bounds and tinted by Color.
            // When the two sizes match, pixels map 1:1.
            go.SpriteBatch.Draw(
              myTexture.Instance,
              Bounds,
              mySrcBounds,
              Color);
        }

        public override bool GetMember(string name, ScriptValue[] @params, out ScriptValue result)
        {
            switch (name)
            {
                case "SrcX":
                    result = mySrcBounds.X;
                    return true;

                case "SrcY":
                    result = mySrcBounds.Y;
                    return true;

                case "SrcWidth":
                    result = mySrcBounds.Width;
                    return true;

                case "SrcHeight":
                    result = mySrcBounds.Height;
                    return true;
            }

            return base.GetMember(name, @params, out result);
        }

        public override bool SetMember(string name, ScriptValue[] @params)
        {
            switch (name)
            {
                case "SrcX":
                    // mySrcBounds is a field, so its parts can be assigned directly, unlike Bounds
                    // in the base class.
                    mySrcBounds.X = @params[0].AsInt32();
                    return true;

                case "SrcY":
                    mySrcBounds.Y = @params[0].AsInt32();
                    return true;

                case "SrcWidth":
                    mySrcBounds.Width = @params[0].AsInt32();
                    return true;

                case "SrcHeight":
                    mySrcBounds.Height = @params[0].AsInt32();
                    return true;
            }

            return base.SetMember(name, @params);
        }

        private TextureInfo myTexture;
        private Rectangle mySrcBounds;
    }

    /// <summary>
    /// Engine handed to every object the Create commands build.
    /// </summary>
    private ScriptEngine myTarget;

    public void SetTarget(ScriptEngine obj)
    {
        myTarget = obj;
    }

    private ScriptValue cmdCreatePanel(ScriptValue[] @params)
    {
        WOPanel wo = new WOPanel(myTarget, null);

        // The argument count picks the layout. Four arguments give an explicit x, y, width and
        // height, one wraps an existing object, and any other count sizes the panel to the current
        // surface. In each case ClientBounds covers the whole panel from (0,0).
        if (@params.Length == 4)
        {
            wo.Bounds = new Rectangle(@params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32());
            wo.ClientBounds = new Rectangle(0, 0, wo.Bounds.Width, wo.Bounds.Height);
        }
        else if (@params.Length == 1)
        {
            // Wrapping moves the object into the panel. Example: a child at (10,20,100,50) makes
            // the panel (10,20,100,50), its ClientBounds (0,0,100,50) and the child's own Bounds
            // (0,0,100,50).
            WindowObject child = (WindowObject)@params[0].Instance;

            wo.Bounds = child.Bounds;
            wo.ClientBounds = new Rectangle(0, 0, child.Bounds.Width, child.Bounds.Height);
            child.Bounds = wo.ClientBounds;
            wo.Add(child);
        }
        else
        {
            // Without an explicit size, the panel uses render target 0 if one is set, else the
            // game window's client area.
            RenderTarget rt = Global.Game.GraphicsDevice.GetRenderTarget(0);
            if (rt != null)
            {
                wo.Bounds = new Rectangle(0, 0, rt.Width, rt.Height);
            }
            else
            {
                wo.Bounds = new Rectangle(0, 0, Global.Game.Window.ClientBounds.Width, Global.Game.Window.ClientBounds.Height);
            }
            wo.ClientBounds = new Rectangle(0, 0, wo.Bounds.Width, wo.Bounds.Height);
        }

        return new ScriptValue(wo);
    }

    private ScriptValue cmdCreateFill(ScriptValue[] @params)
    {
        // Reads x, y, width, height and an ARGB int. Unlike a panel, the constructor does not call
        // RunProcessAction, so the fill joins sub-actions only through a panel's Add.
        WOFill wo = new WOFill(myTarget, null);
        wo.Bounds = new Rectangle(@params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32());
        wo.Color = ColorHelper.FromArgb(@params[4].AsInt32());

        return new ScriptValue(wo);
    }

    private ScriptValue cmdCreateLabel(ScriptValue[] @params)
    {
        WOLabel wo = new WOLabel(myTarget, null);

        // Five arguments (x, y, font, ARGB color, text) give a zero-size label drawn at a point.
        // Otherwise nine are read: x, y, width, height, line alignment, alignment, font, color and
        // text.
        if (@params.Length == 5)
        {
            wo.Bounds = new Rectangle(@params[0].AsInt32(), @params[1].AsInt32(), 0, 0);
            wo.Font = (FontInfo)((UserElement)@params[2].Instance).Data;
            wo.Color = ColorHelper.FromArgb(@params[3].AsInt32());
            wo.Text = @params[4].AsString();
        }
        else
        {
            wo.Bounds = new Rectangle(@params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32());
            wo.LineAlignment = (StringAlignment)@params[4].AsInt32();
            wo.Alignment = (StringAlignment)@params[5].AsInt32();
            wo.Font = (FontInfo)((UserElement)@params[6].Instance).Data;
            wo.Color = ColorHelper.FromArgb(@params[7].AsInt32());
            wo.Text = @params[8].AsString();
        }

        return new ScriptValue(wo);
    }

    private ScriptValue cmdCreateImage(ScriptValue[] @params)
    {
        // @params[0] is the texture. Three arguments place it at texture size, five give position
        // and stretched size, seven give position plus a source rectangle drawn at the source
        // size, and nine give destination then source. Example: seven arguments with (100,50) and
        // source (32,0,16,16) give Bounds (100,50,16,16). Other counts keep the full texture at
        // (0,0).
        WOImage wo = new WOImage(myTarget, null, (TextureInfo)@params[0].Instance);

        if (@params.Length == 3)
        {
            wo.Bounds = new Rectangle(@params[1].AsInt32(), @params[2].AsInt32(), wo.SrcBounds.Width, wo.SrcBounds.Height);
        }
        else if (@params.Length == 5)
        {
            wo.Bounds = new Rectangle(@params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32(), @params[4].AsInt32());
        }
        else if (@params.Length == 7)
        {
            wo.SrcBounds = new Rectangle(@params[3].AsInt32(), @params[4].AsInt32(), @params[5].AsInt32(), @params[6].AsInt32());
            wo.Bounds = new Rectangle(@params[1].AsInt32(), @params[2].AsInt32(), wo.SrcBounds.Width, wo.SrcBounds.Height);
        }
        else if (@params.Length == 9)
        {
            wo.Bounds = new Rectangle(@params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32(), @params[4].AsInt32());
            wo.SrcBounds = new Rectangle(@params[5].AsInt32(), @params[6].AsInt32(), @params[7].AsInt32(), @params[8].AsInt32());
        }

        return new ScriptValue(wo);
    }

    #region IHasCommand members

    /// <summary>
    /// Script command names and their Create command implementations
    /// </summary>
    public IDictionary<string, CommandImpl> GetCommandMap()
    {
        // Builds a new dictionary on each call, with delegates bound to this instance and so to
        // its myTarget.
        Dictionary<string, CommandImpl> ret = new Dictionary<string, CommandImpl>();
        ret.Add("CreatePanel", new CommandImpl(cmdCreatePanel));
        ret.Add("CreateFill", new CommandImpl(cmdCreateFill));
        ret.Add("CreateLabel", new CommandImpl(cmdCreateLabel));
        ret.Add("CreateImage", new CommandImpl(cmdCreateImage));
        return ret;
    }
    #endregion
}
