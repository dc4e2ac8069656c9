// Stand-in for the outside widget library (namespace Gui): the game dialog that holds a widget tree.
// While open, each OnRenderGUI pumps the tree's tickers, rebuilds dirty states, lays the tree out
// to the WindowConfig (a set Size, else shrink-wrapped) and paints it into the client frame at
// WindowPos times GUIScale; pointer events are hit-tested to the widgets under the pointer.
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Overlay;
using Gui.Widgets.Scroll;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Gui
{
    public class WindowConfig
    {
        public bool Draggable { get; set; }
        public bool Resizable { get; set; }
        public float DragHandleHeight { get; set; }
        public Vector2 Position { get; set; }
        /// <summary>Zero means the window takes its content's size.</summary>
        public Vector2 Size { get; set; }
    }

    /// <summary>The widget library's own mod system; not loaded in the stand-in game, so Instance stays null.</summary>
    public class GuiModSystem
    {
        public static GuiModSystem Instance { get; private set; }
        public SkiaAssetLoader SkiaAssetLoader { get; }
    }

    public abstract class GuiBase : GuiDialog
    {
        BuildOwner owner;
        Element root;
        WindowConfig config;
        bool shrinkDone;
        Vector2 pointer;
        readonly HashSet<IHoverTarget> hovered = new();
        RenderGesture pressed;
        Slider.RenderSlider dragging;

        protected GuiBase(ICoreClientAPI capi) : base(capi) { }

        public override string ToggleKeyCombinationCode => null;
        public virtual string DialogCode => GetType().Name;
        public Vector2 WindowPos { get; set; }
        public Vector2 WindowSize { get; set; }
        protected virtual bool RegistersHitBounds => true;
        /// <summary>The cursor of the mouse region under the pointer, if any.</summary>
        public MouseCursor Cursor { get; private set; }

        protected abstract Widget Build();
        protected virtual WindowConfig CreateWindowConfig() => new();
        protected virtual void OnShrinkWrapLayoutCompleted() { }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            config = CreateWindowConfig();
            WindowSize = config.Size;
            var saved = capi.Gui.GetDialogPosition(DialogCode);
            WindowPos = saved != null ? new Vector2(saved.X, saved.Y) : config.Position;
            shrinkDone = false;
            owner = new BuildOwner();
            root = new Element(owner, Build(), null);
            root.Mount();
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            if (config?.Draggable == true && capi.Gui is StandIn.GuiApi g) g.SavedPositions[DialogCode] = new Vec2i((int)WindowPos.X, (int)WindowPos.Y);
            root?.Unmount();
            root = null;
            hovered.Clear();
            pressed = null;
            dragging = null;
        }

        RenderObject Tree => root?.FindRenderObject();

        /// <summary>The texts the laid-out tree shows, in paint order.</summary>
        public IEnumerable<string> Texts()
        {
            IEnumerable<RenderObject> All(RenderObject r) => r == null ? Enumerable.Empty<RenderObject>()
                : (r is RenderTooltip { Showing: false } ? r.Children.Take(1) : r.Children).SelectMany(All).Prepend(r);
            return All(Tree).OfType<Gui.Widgets.Basic.RenderText>().Select(t => t.Value);
        }

        void LayOut()
        {
            var ro = Tree;
            if (ro == null) return;
            if (config.Size != Vector2.Zero)
            {
                ro.Layout(new LayoutConstraints(WindowSize.X, WindowSize.X, WindowSize.Y, WindowSize.Y));
                return;
            }
            float gs = RuntimeEnv.GUIScale;
            ro.Layout(LayoutConstraints.Loose(new Vector2(capi.Render.FrameWidth / gs, capi.Render.FrameHeight / gs)));
            WindowSize = ro.Size;
            if (shrinkDone) return;
            shrinkDone = true;
            OnShrinkWrapLayoutCompleted();
        }

        /// <summary>Lays the tree out again at WindowSize.</summary>
        protected void SyncLayoutSize() => Tree?.Layout(new LayoutConstraints(WindowSize.X, WindowSize.X, WindowSize.Y, WindowSize.Y));

        public override void OnRenderGUI(float deltaTime)
        {
            if (root == null) return;
            foreach (var t in hovered.OfType<RenderTooltip>()) t.RestedMs += deltaTime * 1000;
            owner.Tick(TimeSpan.FromSeconds(deltaTime));
            owner.FlushBuild();
            LayOut();
            if (capi.Render is not StandIn.RenderApi r || Tree == null) return;
            var cv = r.Canvas;
            cv.Save();
            cv.Scale(RuntimeEnv.GUIScale);
            cv.Translate(WindowPos.X, WindowPos.Y);
            var ctx = new PaintingContext(cv);
            Tree.Paint(ctx);
            foreach (var t in hovered.OfType<RenderTooltip>().Where(t => t.Showing)) t.PaintTip(ctx, pointer + new Vector2(12, 16));
            cv.Restore();
        }

        /// <summary>The boxes under a frame point, outermost first; empty outside the window.</summary>
        List<RenderObject> Hit(MouseEvent e)
        {
            float gs = RuntimeEnv.GUIScale;
            pointer = new Vector2(e.X / gs, e.Y / gs) - WindowPos;
            var path = new List<RenderObject>();
            Tree?.HitTest(pointer.X - Tree.X, pointer.Y - Tree.Y, path);
            return path;
        }

        PointerEvent Event => new(pointer);

        /// <summary>Hit-tests the point and tells the hover targets the pointer came onto or left.</summary>
        List<RenderObject> Hover(MouseEvent e)
        {
            var path = Hit(e);
            var now = path.OfType<IHoverTarget>().ToHashSet();
            foreach (var h in hovered.Where(h => !now.Contains(h)).ToList()) { hovered.Remove(h); h.Exit(Event); }
            foreach (var h in now.Where(h => !hovered.Contains(h))) { hovered.Add(h); h.Enter(Event); }
            Cursor = path.OfType<RenderMouseRegion>().LastOrDefault()?.Cursor;
            return path;
        }

        void Drag() => dragging?.DragTo(pointer.X - dragging.LocalToGlobal(Vector2.Zero).X);

        public override void OnMouseMove(MouseEvent args)
        {
            var path = Hover(args);
            Drag();
            if (path.Count > 0 && RegistersHitBounds) args.Handled = true;
        }

        public override void OnMouseDown(MouseEvent args)
        {
            var path = Hover(args);
            if (path.Count == 0 || !RegistersHitBounds) return;
            args.Handled = true;
            dragging = path.OfType<Slider.RenderSlider>().LastOrDefault();
            Drag();
            pressed = path.OfType<RenderGesture>().LastOrDefault(g => g.TakesPress);
            pressed?.OnDown?.Invoke(Event);
        }

        public override void OnMouseUp(MouseEvent args)
        {
            var path = Hit(args);
            dragging = null;
            var g = pressed;
            pressed = null;
            if (g == null) return;
            args.Handled = true;
            g.OnUp?.Invoke(Event);
            if (path.Contains(g)) g.OnTap?.Invoke(Event);
        }

        public override void OnMouseWheel(MouseEvent args)
        {
            var view = Hit(args).OfType<RenderScrollView>().LastOrDefault();
            if (view == null) return;
            view.Wheel(args.Delta);
            args.Handled = true;
        }
    }

    /// <summary>A dialog for a block entity: the block's position and inventory.</summary>
    public abstract class GuiDialogBlockEntityBase : GuiBase
    {
        public BlockPos BlockEntityPosition { get; }
        public InventoryBase Inventory { get; }
        protected GuiDialogBlockEntityBase(BlockPos blockEntityPos, InventoryBase inventory, ICoreClientAPI capi) : base(capi)
        {
            BlockEntityPosition = blockEntityPos;
            Inventory = inventory;
        }
    }
}
