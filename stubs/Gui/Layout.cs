// Stand-in for the outside widget library (namespaces Gui.Widgets.Layout and Gui.Widgets.Painting):
// boxes, padding, alignment, rows and columns, stacks, opacity and translation, laid out simply.
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using SkiaSharp;

namespace Gui.Widgets.Layout
{
    public enum MainAxisAlignment { Start, Center, End, SpaceBetween }
    public enum CrossAxisAlignment { Start, Center, End, Stretch }

    /// <summary>A point in a box, from -1 (left, top) to 1 (right, bottom).</summary>
    public readonly struct Alignment
    {
        public readonly float X, Y;
        public Alignment(float x, float y) { X = x; Y = y; }
        public static Alignment TopLeft => new(-1, -1);
        public static Alignment TopCenter => new(0, -1);
        public static Alignment Center => new(0, 0);
        public static Alignment BottomCenter => new(0, 1);
        public static Alignment BottomRight => new(1, 1);
        internal Vector2 Place(Vector2 outer, Vector2 inner) => new((outer.X - inner.X) * (X + 1) / 2, (outer.Y - inner.Y) * (Y + 1) / 2);
    }

    public class ConstrainedBox : SingleChildWidget
    {
        readonly LayoutConstraints constraints;
        public ConstrainedBox(LayoutConstraints constraints, Widget child) : base(child) { this.constraints = constraints; }
        public override RenderObject CreateRenderObject() => new RenderConstrained { Extra = constraints };
        public override void UpdateRenderObject(RenderObject ro) => ((RenderConstrained)ro).Extra = constraints;
    }

    /// <summary>A box of the given width and height; a missing side takes the child's size.</summary>
    public class SizedBox : ConstrainedBox
    {
        public SizedBox(float? width = null, float? height = null, Widget child = null) : base(LayoutConstraints.TightFor(width, height), child) { }
    }

    /// <summary>Its child laid out in the extra constraints, kept inside its own.</summary>
    class RenderConstrained : RenderBox
    {
        public LayoutConstraints Extra;
        protected override void PerformLayout()
        {
            var c = Extra.Enforce(Constraints);
            var inner = Vector2.Zero;
            if (Children.Count > 0)
            {
                var ch = Children[0];
                ch.X = 0; ch.Y = 0;
                ch.Layout(c);
                inner = ch.Size;
            }
            Size = c.Constrain(inner);
        }
    }

    public class Padding : SingleChildWidget
    {
        readonly EdgeInsets padding;
        public Padding(EdgeInsets padding, Widget child) : base(child) { this.padding = padding; }
        public override RenderObject CreateRenderObject() => new RenderPadding { Insets = padding };
        public override void UpdateRenderObject(RenderObject ro) => ((RenderPadding)ro).Insets = padding;

        class RenderPadding : RenderBox
        {
            public EdgeInsets Insets;
            protected override void PerformLayout()
            {
                float h = Insets.Left + Insets.Right, v = Insets.Top + Insets.Bottom;
                var inner = Vector2.Zero;
                if (Children.Count > 0)
                {
                    var ch = Children[0];
                    ch.X = Insets.Left; ch.Y = Insets.Top;
                    ch.Layout(Constraints.Deflate(Insets));
                    inner = ch.Size;
                }
                Size = Constraints.Constrain(new Vector2(inner.X + h, inner.Y + v));
            }
        }
    }

    /// <summary>Takes all the room it may have and puts its child at the alignment.</summary>
    public class Align : SingleChildWidget
    {
        readonly Alignment alignment;
        public Align(Alignment alignment, Widget child, Key key = null) : base(child, key) { this.alignment = alignment; }
        public override RenderObject CreateRenderObject() => new RenderAlign { At = alignment };
        public override void UpdateRenderObject(RenderObject ro) => ((RenderAlign)ro).At = alignment;
    }

    public class Center : Align
    {
        public Center(Widget child) : base(Alignment.Center, child) { }
    }

    class RenderAlign : RenderBox
    {
        public Alignment At;
        protected override void PerformLayout()
        {
            var inner = Vector2.Zero;
            if (Children.Count > 0) { Children[0].Layout(Constraints.Loosen()); inner = Children[0].Size; }
            Size = Constraints.Constrain(new Vector2(float.IsPositiveInfinity(Constraints.MaxWidth) ? inner.X : Constraints.MaxWidth,
                float.IsPositiveInfinity(Constraints.MaxHeight) ? inner.Y : Constraints.MaxHeight));
            if (Children.Count == 0) return;
            var p = At.Place(Size, inner);
            Children[0].X = p.X; Children[0].Y = p.Y;
        }
    }

    /// <summary>In a row or column, takes a share of the room the other children leave.</summary>
    public class Expanded : SingleChildWidget
    {
        readonly int flex;
        public Expanded(Widget child, int flex = 1) : base(child) { this.flex = flex; }
        public override RenderObject CreateRenderObject() => new RenderFlexible { Flex = flex };
        public override void UpdateRenderObject(RenderObject ro) => ((RenderFlexible)ro).Flex = flex;
    }

    class RenderFlexible : RenderBox { public int Flex; }

    /// <summary>Children one after another along an axis, gap apart; as long as they are, unless some are Expanded.</summary>
    public abstract class Flex : MultiChildWidget
    {
        readonly bool horizontal;
        readonly float gap;
        readonly MainAxisAlignment main;
        readonly CrossAxisAlignment cross;
        protected Flex(bool horizontal, float gap, MainAxisAlignment main, CrossAxisAlignment cross, IEnumerable<Widget> children) : base(children)
        { this.horizontal = horizontal; this.gap = gap; this.main = main; this.cross = cross; }
        public override RenderObject CreateRenderObject() { var r = new RenderFlex(); UpdateRenderObject(r); return r; }
        public override void UpdateRenderObject(RenderObject ro)
        {
            var r = (RenderFlex)ro;
            r.Horizontal = horizontal; r.Gap = gap; r.Main = main; r.Cross = cross;
        }
    }

    public class Row : Flex
    {
        public Row(float gap = 0, MainAxisAlignment mainAlignment = MainAxisAlignment.Start, CrossAxisAlignment crossAlignment = CrossAxisAlignment.Start,
            IEnumerable<Widget> children = null) : base(true, gap, mainAlignment, crossAlignment, children) { }
    }

    public class Column : Flex
    {
        public Column(float gap = 0, MainAxisAlignment mainAlignment = MainAxisAlignment.Start, CrossAxisAlignment crossAlignment = CrossAxisAlignment.Start,
            IEnumerable<Widget> children = null) : base(false, gap, mainAlignment, crossAlignment, children) { }
    }

    class RenderFlex : RenderBox
    {
        public bool Horizontal;
        public float Gap;
        public MainAxisAlignment Main;
        public CrossAxisAlignment Cross;

        float M(Vector2 v) => Horizontal ? v.X : v.Y;
        float C(Vector2 v) => Horizontal ? v.Y : v.X;
        Vector2 V(float m, float c) => Horizontal ? new Vector2(m, c) : new Vector2(c, m);
        LayoutConstraints Box(float minM, float maxM, float minC, float maxC)
            => Horizontal ? new LayoutConstraints(minM, maxM, minC, maxC) : new LayoutConstraints(minC, maxC, minM, maxM);

        protected override void PerformLayout()
        {
            var k = Constraints;
            float maxM = Horizontal ? k.MaxWidth : k.MaxHeight, minM = Horizontal ? k.MinWidth : k.MinHeight;
            float maxC = Horizontal ? k.MaxHeight : k.MaxWidth, minC = Cross == CrossAxisAlignment.Stretch ? maxC : 0;
            var flex = Children.OfType<RenderFlexible>().ToList();
            float used = Gap * Math.Max(0, Children.Count - 1);
            foreach (var c in Children.Where(c => c is not RenderFlexible))
            {
                c.Layout(Box(0, float.PositiveInfinity, minC, maxC));
                used += M(c.Size);
            }
            int shares = flex.Sum(f => f.Flex);
            float room = flex.Count > 0 && !float.IsPositiveInfinity(maxM) ? Math.Max(0, maxM - used) : 0;
            foreach (var f in flex)
            {
                float m = shares > 0 ? room * f.Flex / shares : 0;
                f.Layout(Box(m, m, minC, maxC));
                used += m;
            }
            float length = flex.Count > 0 && !float.IsPositiveInfinity(maxM) ? maxM : Math.Max(used, minM);
            float thick = Children.Count == 0 ? 0 : Children.Max(c => C(c.Size));
            Size = k.Constrain(V(length, thick));
            float free = M(Size) - used, pos = 0, extra = Gap;
            if (Main == MainAxisAlignment.Center) pos = free / 2;
            else if (Main == MainAxisAlignment.End) pos = free;
            else if (Main == MainAxisAlignment.SpaceBetween && Children.Count > 1) extra += free / (Children.Count - 1);
            foreach (var c in Children)
            {
                float off = Cross switch { CrossAxisAlignment.Center => (C(Size) - C(c.Size)) / 2, CrossAxisAlignment.End => C(Size) - C(c.Size), _ => 0 };
                var p = V(pos, off);
                c.X = p.X; c.Y = p.Y;
                pos += M(c.Size) + extra;
            }
        }
    }

    /// <summary>Children over one another: Positioned ones by their edges, the others at the top left.</summary>
    public class Stack : MultiChildWidget
    {
        public Stack(IEnumerable<Widget> children) : base(children) { }
        public override RenderObject CreateRenderObject() => new RenderStack();
    }

    public class Positioned : SingleChildWidget
    {
        internal readonly float? Left, Top, Right, Bottom, Width, Height;
        public Positioned(float? left, float? top, float? right, float? bottom, float? width, float? height, Widget child) : base(child)
        { Left = left; Top = top; Right = right; Bottom = bottom; Width = width; Height = height; }
        public override RenderObject CreateRenderObject() => new RenderPositioned { Spec = this };
        public override void UpdateRenderObject(RenderObject ro) => ((RenderPositioned)ro).Spec = this;
    }

    class RenderPositioned : RenderBox { public Positioned Spec; }

    class RenderStack : RenderBox
    {
        protected override void PerformLayout()
        {
            var loose = Constraints.Loosen();
            float w = 0, h = 0;
            bool any = false;
            foreach (var c in Children.Where(c => c is not RenderPositioned))
            {
                c.X = 0; c.Y = 0;
                c.Layout(loose);
                w = Math.Max(w, c.Size.X); h = Math.Max(h, c.Size.Y);
                any = true;
            }
            Size = any ? Constraints.Constrain(new Vector2(w, h)) : Constraints.Constrain(new Vector2(
                float.IsPositiveInfinity(Constraints.MaxWidth) ? 0 : Constraints.MaxWidth, float.IsPositiveInfinity(Constraints.MaxHeight) ? 0 : Constraints.MaxHeight));
            foreach (var p in Children.OfType<RenderPositioned>())
            {
                var s = p.Spec;
                float? pw = s.Width ?? (s.Left.HasValue && s.Right.HasValue ? Size.X - s.Left - s.Right : null);
                float? ph = s.Height ?? (s.Top.HasValue && s.Bottom.HasValue ? Size.Y - s.Top - s.Bottom : null);
                p.Layout(LayoutConstraints.TightFor(pw, ph).Enforce(new LayoutConstraints(0, pw ?? float.PositiveInfinity, 0, ph ?? float.PositiveInfinity)));
                p.X = s.Left ?? (s.Right.HasValue ? Size.X - s.Right.Value - p.Size.X : 0);
                p.Y = s.Top ?? (s.Bottom.HasValue ? Size.Y - s.Bottom.Value - p.Size.Y : 0);
            }
        }

        internal override bool HitTest(float x, float y, List<RenderObject> path)
        {
            // Positioned children may reach past the stack's own box.
            int at = path.Count;
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                var c = Children[i];
                if (c.HitTest(x - c.X, y - c.Y, path)) { path.Insert(at, this); return true; }
            }
            return base.HitTest(x, y, path);
        }
    }
}

namespace Gui.Widgets.Painting
{
    public class Opacity : SingleChildWidget
    {
        readonly float opacity;
        public Opacity(float opacity, Widget child) : base(child) { this.opacity = opacity; }
        public override RenderObject CreateRenderObject() => new RenderOpacity { Alpha = opacity };
        public override void UpdateRenderObject(RenderObject ro) => ((RenderOpacity)ro).Alpha = opacity;

        class RenderOpacity : RenderBox
        {
            public float Alpha;
            internal override void Paint(PaintingContext ctx)
            {
                if (Alpha <= 0) return;
                if (Alpha >= 1) { base.Paint(ctx); return; }
                using var p = new SKPaint { Color = new SKColor(255, 255, 255, (byte)(Alpha * 255)) };
                ctx.Canvas.SaveLayer(p);
                base.Paint(ctx);
                ctx.Canvas.Restore();
            }
        }
    }

    public static class Transform
    {
        public static Widget Translate(Widget child, Vector2 offset) => new Translated(child, offset);

        class Translated : SingleChildWidget
        {
            readonly Vector2 offset;
            public Translated(Widget child, Vector2 offset) : base(child) { this.offset = offset; }
            public override RenderObject CreateRenderObject() => new RenderTranslate { Offset = offset };
            public override void UpdateRenderObject(RenderObject ro) => ((RenderTranslate)ro).Offset = offset;
        }

        class RenderTranslate : RenderBox
        {
            public Vector2 Offset;
            internal override Vector2 ChildShift => Offset;
        }
    }
}
