// Stand-in for the outside widget library (namespaces Gui.Widgets.Events, .Input, .Overlay,
// .Scroll, .Inventory): pointer-driven widgets. The dialog (GuiBase) hit-tests pointer events and
// hands them to these render objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Common;

namespace Gui.Widgets.Events
{
    /// <summary>A pointer event, in the dialog's units.</summary>
    public class PointerEvent
    {
        public Vector2 Position;
        public PointerEvent(Vector2 position) { Position = position; }
    }

    /// <summary>A render object that learns when the pointer comes onto it and leaves it.</summary>
    public interface IHoverTarget
    {
        void Enter(PointerEvent e);
        void Exit(PointerEvent e);
    }
}

namespace Gui.Widgets.Input
{
    public class MouseCursor
    {
        public readonly string Name;
        MouseCursor(string name) { Name = name; }
        public static MouseCursor LinkSelect { get; } = new("linkselect");
    }

    /// <summary>Sets the cursor shown while the pointer is over its child.</summary>
    public class MouseRegion : SingleChildWidget
    {
        readonly MouseCursor cursor;
        public MouseRegion(Widget child, MouseCursor cursor = null) : base(child) { this.cursor = cursor; }
        public override RenderObject CreateRenderObject() => new RenderMouseRegion { Cursor = cursor };
        public override void UpdateRenderObject(RenderObject ro) => ((RenderMouseRegion)ro).Cursor = cursor;
    }

    public class RenderMouseRegion : RenderBox { public MouseCursor Cursor; }

    public class GestureDetector : SingleChildWidget
    {
        readonly Action<PointerEvent> onTap, onEnter, onExit, onDown, onUp;
        public GestureDetector(Widget child, Action<PointerEvent> onTap = null, Action<PointerEvent> onEnter = null, Action<PointerEvent> onExit = null,
            Action<PointerEvent> onDown = null, Action<PointerEvent> onUp = null) : base(child)
        { this.onTap = onTap; this.onEnter = onEnter; this.onExit = onExit; this.onDown = onDown; this.onUp = onUp; }
        public override RenderObject CreateRenderObject() { var r = new RenderGesture(); UpdateRenderObject(r); return r; }
        public override void UpdateRenderObject(RenderObject ro)
        {
            var r = (RenderGesture)ro;
            r.OnTap = onTap; r.OnEnter = onEnter; r.OnExit = onExit; r.OnDown = onDown; r.OnUp = onUp;
        }
    }

    /// <summary>A tap is a press and a release on the same detector.</summary>
    public class RenderGesture : RenderBox, IHoverTarget
    {
        public Action<PointerEvent> OnTap, OnEnter, OnExit, OnDown, OnUp;
        public bool TakesPress => OnTap != null || OnDown != null || OnUp != null;
        public void Enter(PointerEvent e) => OnEnter?.Invoke(e);
        public void Exit(PointerEvent e) => OnExit?.Invoke(e);
    }

    /// <summary>A pointer pressed and dragged across it reports the value under the pointer.</summary>
    public class Slider : RenderObjectWidget
    {
        readonly float value, min, max;
        readonly Action<float> onChanged;
        readonly int? divisions;
        readonly Vector4? knobColor, trackColor, barColor;
        public Slider(float value, Action<float> onChanged, float min = 0, float max = 1, int? divisions = null,
            Vector4? knobColor = null, Vector4? trackColor = null, Vector4? barColor = null)
        {
            this.value = value; this.onChanged = onChanged; this.min = min; this.max = max; this.divisions = divisions;
            this.knobColor = knobColor; this.trackColor = trackColor; this.barColor = barColor;
        }
        public override RenderObject CreateRenderObject() { var r = new RenderSlider(); UpdateRenderObject(r); return r; }
        public override void UpdateRenderObject(RenderObject ro) => ((RenderSlider)ro).Spec = this;

        public class RenderSlider : RenderBox
        {
            internal Slider Spec;
            float T => Spec.max > Spec.min ? Math.Clamp((Spec.value - Spec.min) / (Spec.max - Spec.min), 0, 1) : 0;

            protected override void PerformLayout()
                => Size = Constraints.Constrain(new Vector2(float.IsPositiveInfinity(Constraints.MaxWidth) ? 200 : Constraints.MaxWidth, 20));

            public void DragTo(float localX)
            {
                float t = Size.X > 0 ? Math.Clamp(localX / Size.X, 0, 1) : 0;
                if (Spec.divisions is > 0 and int d) t = (float)Math.Round(t * d) / d;
                Spec.onChanged?.Invoke(Spec.min + t * (Spec.max - Spec.min));
            }

            protected override void PaintInternal(PaintingContext context)
            {
                using var p = new SKPaint { IsAntialias = true };
                float mid = Size.Y / 2;
                if (Spec.trackColor is { } tc) { p.Color = Colors.Sk(tc); context.Canvas.DrawRect(0, mid - 2, Size.X, 4, p); }
                if (Spec.barColor is { } bc) { p.Color = Colors.Sk(bc); context.Canvas.DrawRect(0, mid - 2, Size.X * T, 4, p); }
                if (Spec.knobColor is { } kc) { p.Color = Colors.Sk(kc); context.Canvas.DrawCircle(Size.X * T, mid, 6, p); }
            }
        }
    }
}

namespace Gui.Widgets.Overlay
{
    /// <summary>Shows the tooltip widget by the pointer once it has rested on the child for showDelay.</summary>
    public class Tooltip : MultiChildWidget
    {
        readonly TimeSpan delay;
        public Tooltip(Widget child, Widget tooltip, TimeSpan? showDelay = null) : base(new[] { child, tooltip }) { delay = showDelay ?? TimeSpan.FromMilliseconds(500); }
        public override RenderObject CreateRenderObject() => new RenderTooltip { Delay = delay };
        public override void UpdateRenderObject(RenderObject ro) => ((RenderTooltip)ro).Delay = delay;
    }

    public class RenderTooltip : RenderBox, IHoverTarget
    {
        internal TimeSpan Delay;
        /// <summary>How long the pointer has rested here; below zero when it is elsewhere.</summary>
        internal double RestedMs = -1;
        public bool Showing => RestedMs >= Delay.TotalMilliseconds && Children.Count > 1;
        public void Enter(PointerEvent e) => RestedMs = 0;
        public void Exit(PointerEvent e) => RestedMs = -1;

        protected override void PerformLayout()
        {
            base.PerformLayout();
            if (Children.Count > 1) Children[1].Layout(new LayoutConstraints(0, 400, 0, 400));
        }
        internal override void PaintChildren(PaintingContext ctx) => Children.FirstOrDefault()?.Paint(ctx);
        internal override bool HitTest(float x, float y, List<RenderObject> path)
        {
            if (x < 0 || y < 0 || x >= Size.X || y >= Size.Y) return false;
            path.Add(this);
            Children[0].HitTest(x - Children[0].X, y - Children[0].Y, path);
            return true;
        }
        /// <summary>Paints the tip with its top left at the given point.</summary>
        internal void PaintTip(PaintingContext ctx, Vector2 at)
        {
            var tip = Children[1];
            tip.X = at.X; tip.Y = at.Y;
            tip.Paint(ctx);
        }
    }
}

namespace Gui.Widgets.Scroll
{
    /// <summary>How far a scroll view is scrolled, and how far it can be.</summary>
    public class ScrollController : IDisposable
    {
        public float Offset { get; private set; }
        public float MaxOffset { get; internal set; }
        public float Viewport { get; internal set; }
        /// <summary>Scrolling here jumps rather than animates, so the ticker is not needed.</summary>
        public void Attach(ITickerProvider vsync) { }
        public void JumpTo(float offset) => Offset = Math.Clamp(offset, 0, MaxOffset);
        internal void Clamp() => Offset = Math.Clamp(Offset, 0, MaxOffset);
        public void Dispose() { }
    }

    public class SingleChildScrollView : SingleChildWidget
    {
        readonly ScrollController controller;
        public SingleChildScrollView(Widget child, ScrollController controller) : base(child) { this.controller = controller; }
        public override RenderObject CreateRenderObject() => new RenderScrollView { Controller = controller };
        public override void UpdateRenderObject(RenderObject ro) => ((RenderScrollView)ro).Controller = controller;
    }

    /// <summary>Lays its child out as tall as it likes, shows a window of it and scrolls on the wheel.</summary>
    public class RenderScrollView : RenderBox
    {
        internal ScrollController Controller;
        internal override Vector2 ChildShift => new(0, -Controller.Offset);

        protected override void PerformLayout()
        {
            var inner = Vector2.Zero;
            if (Children.Count > 0)
            {
                Children[0].Layout(new LayoutConstraints(Constraints.MinWidth, Constraints.MaxWidth));
                inner = Children[0].Size;
            }
            Size = Constraints.Constrain(inner);
            Controller.Viewport = Size.Y;
            Controller.MaxOffset = Math.Max(0, inner.Y - Size.Y);
            Controller.Clamp();
        }

        public void Wheel(float delta) => Controller.JumpTo(Controller.Offset - delta * 40);

        internal override void Paint(PaintingContext ctx)
        {
            ctx.Canvas.Save();
            ctx.Canvas.ClipRect(SKRect.Create(X, Y, Size.X, Size.Y));
            base.Paint(ctx);
            ctx.Canvas.Restore();
        }
    }

    /// <summary>Paints a track and a thumb for the controller at the right edge over its child.</summary>
    public class Scrollbar : SingleChildWidget
    {
        readonly ScrollController controller;
        readonly float thickness, radius;
        readonly Vector4? track, thumb;
        public bool AutoHide { get; set; } = true;
        public Scrollbar(ScrollController controller, Widget child, float thickness = 6, Vector4? track = null, Vector4? thumb = null, float radius = 0) : base(child)
        { this.controller = controller; this.thickness = thickness; this.track = track; this.thumb = thumb; this.radius = radius; }
        public override RenderObject CreateRenderObject() => new RenderScrollbar { Spec = this };
        public override void UpdateRenderObject(RenderObject ro) => ((RenderScrollbar)ro).Spec = this;

        class RenderScrollbar : RenderBox
        {
            public Scrollbar Spec;
            internal override void Paint(PaintingContext ctx)
            {
                base.Paint(ctx);
                var c = Spec.controller;
                if (Spec.AutoHide && c.MaxOffset <= 0) return;
                float x = X + Size.X - Spec.thickness, h = Size.Y;
                float content = c.Viewport + c.MaxOffset, thumbH = content > 0 ? Math.Max(12, h * c.Viewport / content) : h;
                float y = c.MaxOffset > 0 ? (h - thumbH) * c.Offset / c.MaxOffset : 0;
                using var p = new SKPaint { IsAntialias = true };
                if (Spec.track is { } t) { p.Color = Colors.Sk(t); ctx.Canvas.DrawRoundRect(SKRect.Create(x, Y, Spec.thickness, h), Spec.radius, Spec.radius, p); }
                p.Color = Colors.Sk(Spec.thumb ?? Vector4.One);
                ctx.Canvas.DrawRoundRect(SKRect.Create(x, Y + y, Spec.thickness, thumbH), Spec.radius, Spec.radius, p);
            }
        }
    }
}

namespace Gui.Widgets.Inventory
{
    public record ItemSlotStyle
    {
        public float Size { get; set; } = 48;
        public Vector4 BackgroundColor { get; set; }
        public Vector4 BorderColor { get; set; }
        public Vector4 BorderHoverColor { get; set; }
        public Vector4 HoverColor { get; set; }
        public static ItemSlotStyle DefaultTheme(Gui.Widgets.Framework.ColorScheme scheme)
            => new() { BackgroundColor = scheme.SurfaceLow, BorderColor = scheme.Border, BorderHoverColor = scheme.Primary, HoverColor = scheme.StateHover };
    }

    /// <summary>Moves stacks between slots for the slot widgets that share it.</summary>
    public class SlotController { }

    /// <summary>A square slot: its style's colours, and the stack's name and size when it holds one.</summary>
    public class FlatItemSlot : RenderObjectWidget
    {
        readonly ItemSlot slot;
        readonly ItemSlotStyle style;
        public FlatItemSlot(ItemSlot slot, SlotController controller, ItemSlotStyle style, IInventory outer = null) { this.slot = slot; this.style = style; }
        public override RenderObject CreateRenderObject() => new RenderItemSlot { Slot = slot, Style = style };
        public override void UpdateRenderObject(RenderObject ro) { var r = (RenderItemSlot)ro; r.Slot = slot; r.Style = style; }

        class RenderItemSlot : RenderBox, IHoverTarget
        {
            public ItemSlot Slot;
            public ItemSlotStyle Style;
            bool hover;
            public void Enter(PointerEvent e) => hover = true;
            public void Exit(PointerEvent e) => hover = false;
            protected override void PerformLayout() => Size = Constraints.Constrain(new Vector2(Style.Size, Style.Size));

            protected override void PaintInternal(PaintingContext context)
            {
                var cv = context.Canvas;
                using var p = new SKPaint { IsAntialias = true };
                p.Color = Colors.Sk(hover ? Style.HoverColor : Style.BackgroundColor);
                cv.DrawRect(0, 0, Size.X, Size.Y, p);
                p.Style = SKPaintStyle.Stroke;
                p.Color = Colors.Sk(hover ? Style.BorderHoverColor : Style.BorderColor);
                cv.DrawRect(0.5f, 0.5f, Size.X - 1, Size.Y - 1, p);
                var stack = Slot?.Itemstack;
                if (stack == null) return;
                p.Style = SKPaintStyle.Fill;
                p.Color = SKColors.White;
                using var font = new SKFont(SKTypeface.Default, 10);
                // The name, without its domain, one dash-separated word a line.
                var words = stack.GetName().Split(':')[^1].Split('-');
                for (int i = 0; i < words.Length; i++)
                    cv.DrawText(words[i], Size.X / 2, Size.Y / 2 + (i - (words.Length - 1) / 2f) * 11 + 3, SKTextAlign.Center, font, p);
                if (stack.StackSize > 1) cv.DrawText(stack.StackSize.ToString(), Size.X - 3, Size.Y - 4, SKTextAlign.Right, font, p);
            }
        }
    }
}
