// Stand-in for the outside widget library (namespaces Gui.*): the widget/element/state tree, render
// objects with layout and painting into a Skia canvas, and the theme data. Written from the mod's
// calls; plain, but it really builds, lays out, paints and rebuilds.
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Inventory;
using OpenTK.Mathematics;
using SkiaSharp;

namespace Gui.Widgets.Framework
{
    /// <summary>
    /// Mounts a widget tree as Elements, which keep each StatefulWidget's State and each
    /// RenderObjectWidget's RenderObject across rebuilds by matching children on position, type and
    /// key. SetState marks an element dirty in its BuildOwner. FlushBuild then rebuilds dirty
    /// elements shallowest first and relinks the nearest render object above them to the new child
    /// objects. Render objects are laid out top-down under LayoutConstraints and painted into an
    /// SKCanvas, each box shifted by its X, Y and ChildShift; HitTest checks children last to first
    /// with the same offsets. The style classes hold default values, and ThemeData keeps only its
    /// item slot style.
    /// </summary>
    public abstract class Widget
    {
        public Key Key { get; }
        protected Widget(Key key = null) { Key = key; }
        /// <summary>The widgets an element of this one builds or holds.</summary>
        internal virtual IList<Widget> Children(Element e) => Array.Empty<Widget>();
    }

    public class Key { }

    /// <summary>A key that finds the render object of the element it is mounted on.</summary>
    public class GlobalKey : Key
    {
        internal Element element;
        public RenderObject CurrentRenderObject => element?.FindRenderObject();
    }

    public abstract class BuildContext { }

    public abstract class StatelessWidget : Widget
    {
        protected StatelessWidget(Key key = null) : base(key) { }
        public abstract Widget Build(BuildContext ctx);
        internal override IList<Widget> Children(Element e) => new[] { Build(e) };
    }

    public abstract class StatefulWidget : Widget
    {
        protected StatefulWidget(Key key = null) : base(key) { }
        public abstract State CreateState();
        internal override IList<Widget> Children(Element e) => new[] { e.state.Build(e) };
    }

    public abstract class State
    {
        internal StatefulWidget widget;
        public BuildContext Element { get; internal set; }
        public virtual void InitState() { }
        public virtual void Dispose() { }
        public abstract Widget Build(BuildContext ctx);
        /// <summary>Runs fn and rebuilds this state on the next frame.</summary>
        protected void SetState(Action fn)
        {
            fn?.Invoke();
            (Element as Element)?.MarkDirty();
        }
        internal abstract void Rebind(StatefulWidget next);
    }

    public abstract class State<T> : State where T : StatefulWidget
    {
        public T Widget => (T)widget;
        public virtual void UpdateWidget(T oldWidget) { }
        internal override void Rebind(StatefulWidget next)
        {
            var old = Widget;
            widget = next;
            UpdateWidget(old);
        }
    }

    public abstract class RenderObjectWidget : Widget
    {
        protected RenderObjectWidget(Key key = null) : base(key) { }
        public abstract RenderObject CreateRenderObject();
        public virtual void UpdateRenderObject(RenderObject renderObject) { }
    }

    public abstract class SingleChildWidget : RenderObjectWidget
    {
        public Widget Child { get; }
        protected SingleChildWidget(Widget child, Key key = null) : base(key) { Child = child; }
        internal override IList<Widget> Children(Element e) => Child == null ? Array.Empty<Widget>() : new[] { Child };
    }

    /// <summary>A render-object widget over several children.</summary>
    public abstract class MultiChildWidget : RenderObjectWidget
    {
        public IReadOnlyList<Widget> Items { get; }
        protected MultiChildWidget(IEnumerable<Widget> children, Key key = null) : base(key) { Items = (children ?? Array.Empty<Widget>()).Where(w => w != null).ToList(); }
        internal override IList<Widget> Children(Element e) => Items.ToList();
    }

    /// <summary>One mounted widget: it keeps the state and the render object across rebuilds.</summary>
    public class Element : BuildContext
    {
        public BuildOwner Owner { get; }
        internal Widget widget;
        internal State state;
        internal RenderObject ro;
        internal Element parent;
        List<Element> kids = new();
        internal bool dirty, mounted;
        internal int depth;

        internal Element(BuildOwner owner, Widget widget, Element parent)
        {
            Owner = owner; this.widget = widget; this.parent = parent;
            depth = parent == null ? 0 : parent.depth + 1;
        }

        internal void Mount()
        {
            mounted = true;
            if (widget.Key is GlobalKey gk) gk.element = this;
            if (widget is RenderObjectWidget rw) ro = rw.CreateRenderObject();
            if (widget is StatefulWidget sw)
            {
                state = sw.CreateState();
                state.widget = sw;
                state.Element = this;
                state.InitState();
            }
            Rebuild();
        }

        internal void Update(Widget next)
        {
            widget = next;
            if (next.Key is GlobalKey gk) gk.element = this;
            state?.Rebind((StatefulWidget)next);
            if (ro != null) ((RenderObjectWidget)next).UpdateRenderObject(ro);
            Rebuild();
        }

        /// <summary>Builds the children again, keeping every child whose widget type and key stay the same.</summary>
        internal void Rebuild()
        {
            dirty = false;
            var next = widget.Children(this).Where(w => w != null).ToList();
            var made = new List<Element>();
            for (int i = 0; i < next.Count; i++)
            {
                var old = i < kids.Count ? kids[i] : null;
                if (old != null && old.widget.GetType() == next[i].GetType() && Equals(old.widget.Key, next[i].Key))
                {
                    old.Update(next[i]);
                    made.Add(old);
                    continue;
                }
                old?.Unmount();
                var e = new Element(Owner, next[i], this);
                e.Mount();
                made.Add(e);
            }
            for (int i = next.Count; i < kids.Count; i++) kids[i].Unmount();
            kids = made;
            ro?.SetChildren(kids.Select(k => k.FindRenderObject()).Where(r => r != null));
        }

        /// <summary>After a rebuild from below, the nearest render object above takes the new child objects.</summary>
        internal void RelinkUp()
        {
            for (var e = ro != null ? this : parent; e != null; e = e.parent)
                if (e.ro != null) { e.ro.SetChildren(e.kids.Select(k => k.FindRenderObject()).Where(r => r != null)); return; }
        }

        internal RenderObject FindRenderObject() => ro ?? (kids.Count > 0 ? kids[0].FindRenderObject() : null);

        internal void Unmount()
        {
            mounted = false;
            foreach (var k in kids) k.Unmount();
            kids.Clear();
            state?.Dispose();
            if (widget.Key is GlobalKey gk && gk.element == this) gk.element = null;
        }

        internal void MarkDirty()
        {
            if (!mounted || dirty) return;
            dirty = true;
            Owner.dirty.Add(this);
        }
    }

    /// <summary>Keeps a tree's dirty elements and its tickers.</summary>
    public class BuildOwner
    {
        internal readonly List<Element> dirty = new();
        readonly TickerProvider tickers = new();
        public ITickerProvider GetTickerProvider() => tickers;
        internal void Tick(TimeSpan dt) => tickers.Tick(dt);

        internal void FlushBuild()
        {
            while (dirty.Count > 0)
            {
                var batch = dirty.OrderBy(e => e.depth).ToList();
                dirty.Clear();
                foreach (var e in batch)
                    if (e.mounted && e.dirty) { e.Rebuild(); e.RelinkUp(); }
            }
        }
    }

    public class ChangeNotifier
    {
        readonly List<Action> listeners = new();
        public void AddListener(Action listener) => listeners.Add(listener);
        public void RemoveListener(Action listener) => listeners.Remove(listener);
        protected void NotifyListeners() { foreach (var l in listeners.ToList()) l(); }
    }

    /// <summary>Min and max width and height a render object must fit.</summary>
    public readonly struct LayoutConstraints
    {
        public float MinWidth { get; }
        public float MaxWidth { get; }
        public float MinHeight { get; }
        public float MaxHeight { get; }
        public LayoutConstraints(float minWidth, float maxWidth, float minHeight = 0, float maxHeight = float.PositiveInfinity)
        {
            MinWidth = minWidth; MaxWidth = Math.Max(minWidth, maxWidth); MinHeight = minHeight; MaxHeight = Math.Max(minHeight, maxHeight);
        }
        public static LayoutConstraints TightFor(float? width = null, float? height = null)
            => new(width ?? 0, width ?? float.PositiveInfinity, height ?? 0, height ?? float.PositiveInfinity);
        public static LayoutConstraints Loose(Vector2 size) => new(0, size.X, 0, size.Y);
        static float Clamp(float v, float lo, float hi) => Math.Max(lo, Math.Min(hi, v));
        /// <summary>These constraints, kept inside the given ones.</summary>
        public LayoutConstraints Enforce(LayoutConstraints c)
            => new(Clamp(MinWidth, c.MinWidth, c.MaxWidth), Clamp(MaxWidth, c.MinWidth, c.MaxWidth),
                   Clamp(MinHeight, c.MinHeight, c.MaxHeight), Clamp(MaxHeight, c.MinHeight, c.MaxHeight));
        public Vector2 Constrain(Vector2 size) => new(Clamp(size.X, MinWidth, MaxWidth), Clamp(size.Y, MinHeight, MaxHeight));
        public LayoutConstraints Loosen() => new(0, MaxWidth, 0, MaxHeight);
        public LayoutConstraints Deflate(EdgeInsets e)
        {
            float h = e.Left + e.Right, v = e.Top + e.Bottom;
            return new(Math.Max(0, MinWidth - h), Math.Max(0, MaxWidth - h), Math.Max(0, MinHeight - v), Math.Max(0, MaxHeight - v));
        }
    }

    public class PaintingContext
    {
        public SKCanvas Canvas { get; }
        public SKPaint SharedPaint { get; } = new() { IsAntialias = true };
        public PaintingContext(SKCanvas canvas) { Canvas = canvas; }
    }

    /// <summary>A box that lays itself out in its constraints, paints, and takes pointer hits.</summary>
    public abstract class RenderObject
    {
        public List<RenderObject> Children { get; } = new();
        internal RenderObject Parent;
        public float X { get; set; }
        public float Y { get; set; }
        public Vector2 Size { get; protected set; }
        public LayoutConstraints Constraints { get; private set; }

        /// <summary>How far the children are moved from this box's origin when painted and hit.</summary>
        internal virtual Vector2 ChildShift => Vector2.Zero;

        public void Layout(LayoutConstraints constraints)
        {
            Constraints = constraints;
            PerformLayout();
        }

        /// <summary>Without other rules, the first child takes the constraints and this box its size.</summary>
        protected virtual void PerformLayout()
        {
            if (Children.Count == 0) { Size = Constraints.Constrain(Vector2.Zero); return; }
            var c = Children[0];
            c.X = 0; c.Y = 0;
            c.Layout(Constraints);
            Size = Constraints.Constrain(c.Size);
        }

        protected virtual void PaintInternal(PaintingContext context) { }

        internal virtual void Paint(PaintingContext ctx)
        {
            var cv = ctx.Canvas;
            cv.Save();
            cv.Translate(X, Y);
            PaintInternal(ctx);
            cv.Translate(ChildShift.X, ChildShift.Y);
            PaintChildren(ctx);
            cv.Restore();
        }

        internal virtual void PaintChildren(PaintingContext ctx) { foreach (var c in Children) c.Paint(ctx); }

        /// <summary>Adds this box and the topmost child under the point (in local units) to the path.</summary>
        internal virtual bool HitTest(float x, float y, List<RenderObject> path)
        {
            if (x < 0 || y < 0 || x >= Size.X || y >= Size.Y) return false;
            path.Add(this);
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                var c = Children[i];
                if (c.HitTest(x - ChildShift.X - c.X, y - ChildShift.Y - c.Y, path)) break;
            }
            return true;
        }

        public Vector2 LocalToGlobal(Vector2 local)
        {
            var p = local;
            for (var r = this; r != null; r = r.Parent) p += new Vector2(r.X, r.Y) + (r.Parent?.ChildShift ?? Vector2.Zero);
            return p;
        }

        // The dialog lays out and paints its whole tree every frame, so these ask for what happens anyway.
        public void MarkNeedsLayout() { }
        public void MarkNeedsPaint() { }

        internal void SetChildren(IEnumerable<RenderObject> kids)
        {
            Children.Clear();
            foreach (var k in kids) { k.Parent = this; Children.Add(k); }
        }
    }

    public abstract class RenderBox : RenderObject { }

    public class RenderProxyBox : RenderBox { }

    public class ColorScheme
    {
        public Vector4 Primary, OnPrimary, Secondary, OnSecondary, Surface, OnSurface, OnSurfaceVariant, Background, OnBackground,
            SurfaceLow, SurfaceHigh, Border, OutlineVariant, StateHover, StateSelected, Error, OnError;
        public static ColorScheme Default() => new()
        {
            Primary = new(0.3f, 0.5f, 0.9f, 1), OnPrimary = Vector4.One, Surface = new(0.1f, 0.1f, 0.1f, 1), OnSurface = Vector4.One,
            Background = new(0.1f, 0.1f, 0.1f, 1), OnBackground = Vector4.One, Border = new(0.4f, 0.4f, 0.4f, 1), Error = new(0.9f, 0.2f, 0.2f, 1),
        };
    }

    public class TextTheme
    {
        public TextStyle Display, Headline, Title, Subtitle, Body, Label, Caption;
        public static TextTheme Default(ColorScheme scheme)
        {
            TextStyle S(float size) => new() { FontSize = size, Color = scheme.OnSurface };
            return new() { Display = S(30), Headline = S(24), Title = S(18), Subtitle = S(16), Body = S(15), Label = S(13), Caption = S(12) };
        }
    }

    public class TextFieldStyle
    {
        public Vector4 FillColor, HoverFillColor, FocusFillColor, BorderColor, HoverBorderColor, FocusBorderColor, CursorColor, SelectionColor, CornerRadius;
        public float BorderThickness, Height;
        public TextStyle TextStyle;
        public static TextFieldStyle Default(ColorScheme scheme, TextTheme text)
            => new() { FillColor = scheme.Surface, BorderColor = scheme.Border, BorderThickness = 1, Height = 32, TextStyle = text.Body, CursorColor = scheme.Primary };
    }

    public class DropdownStyle
    {
        public Vector4 ButtonColor, BorderColor, MenuColor, SelectionColor, HoverColor, SelectionAccentColor, ChevronColor;
        public float BorderThickness, ButtonCornerRadius, MenuCornerRadius, ItemCornerRadius;
        public TextStyle TextStyle;
        public static DropdownStyle Default(ColorScheme scheme, TextTheme text)
            => new() { ButtonColor = scheme.Surface, BorderColor = scheme.Border, MenuColor = scheme.Surface, BorderThickness = 1, TextStyle = text.Body };
    }

    public class SliderStyle
    {
        public Vector4 ActiveColor, InactiveColor, ThumbColor;
        public float TrackHeight, ThumbWidth, ThumbHeight, ThumbRadius;
        public static SliderStyle Default(ColorScheme scheme)
            => new() { ActiveColor = scheme.Primary, InactiveColor = scheme.Border, ThumbColor = scheme.OnSurface, TrackHeight = 4, ThumbWidth = 12, ThumbHeight = 12, ThumbRadius = 6 };
    }

    public class ThemeData
    {
        public ItemSlotStyle ItemSlotStyle { get; }
        public ThemeData(ColorScheme colorScheme, TextTheme textTheme, object a3, ItemSlotStyle itemSlotStyle, object a5,
            DropdownStyle dropdownStyle, object a7, object a8, SliderStyle sliderStyle, object a10, TextFieldStyle textFieldStyle, object a12)
        {
            ItemSlotStyle = itemSlotStyle;
        }
    }

    /// <summary>Hands its theme to the subtree; the widgets here take their styles as arguments.</summary>
    public class Theme : StatelessWidget
    {
        public ThemeData Data { get; }
        readonly Widget child;
        public Theme(ThemeData data, Widget child) { Data = data; this.child = child; }
        public override Widget Build(BuildContext ctx) => child;
    }
}
