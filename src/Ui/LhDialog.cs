/*
 * Base for plugin windows. Subclasses supply a title, a body and an optional trailing title
 * widget, and Build wraps them in the shared theme, frame and entrance animation, with the close
 * button calling TryClose. TryOpen records whether the game has no saved position for this dialog
 * code. After the first shrink-wrap layout, once the size is known, such a window is placed once
 * by FirstPos or centred. Opening and closing play sounds.
 */
using Gui;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace LorlaRia.Ui
{
    /// <summary>
    /// База окна плагинов: тема Kit, рама Chrome и подъём Rise. При первом открытии
    /// окно ставится по FirstPos, а без него — по центру экрана.
    /// </summary>
    public abstract class LhDialog : GuiBase
    {
        bool center;
        protected abstract string Title { get; }
        protected abstract Widget Body();
        protected virtual Widget TitleTrailing() => null;

        protected LhDialog(ICoreClientAPI capi) : base(capi)
        {
            Kit.Init(capi);
        }

        protected override WindowConfig CreateWindowConfig() => new WindowConfig
        {
            Draggable = true,
            Resizable = false,
            DragHandleHeight = 44f,
        };

        protected override Widget Build() => new Theme(Kit.Theme,
            new Rise(new Chrome(Title, () => TryClose(), Body(), TitleTrailing())));

        public override bool TryOpen(bool withFocus)
        {
            center = capi.Gui.GetDialogPosition(DialogCode) == null;
            return base.TryOpen(withFocus);
        }
        protected virtual Vector2? FirstPos(Vector2 screen, Vector2 size) => null;

        protected override void OnShrinkWrapLayoutCompleted()
        {
            base.OnShrinkWrapLayoutCompleted();
            if (!center) return;
            center = false;
            // Frame sizes are divided by GUIScale to match the units of WindowPos and WindowSize.
            // For example, a 1920 px wide frame at scale 2 gives 960, so a 400 wide window lands
            // at x = 280.
            var gs = RuntimeEnv.GUIScale;
            var screen = new Vector2(capi.Render.FrameWidth / gs, capi.Render.FrameHeight / gs);
            WindowPos = FirstPos(screen, WindowSize) ?? ((screen - WindowSize) / 2f);
        }

        public override void OnGuiOpened() { base.OnGuiOpened(); Sfx.Open(); }
        public override void OnGuiClosed() { base.OnGuiClosed(); Sfx.Close(); }

        protected bool ScreenRect(GlobalKey key,
            out double x, out double y, out double w, out double h)
        {
            // Outputs are zeroed first so they are set on every path. False means there is no
            // render object or its size is zero.
            x = y = w = h = 0;
            var ro = key?.CurrentRenderObject;
            if (ro == null) return false;
            // Local origin plus the window position gives GUI units. Multiplying by GUIScale turns
            // them back into frame pixels.
            var g = ro.LocalToGlobal(Vector2.Zero) + WindowPos;
            float s = RuntimeEnv.GUIScale;
            x = g.X * s; y = g.Y * s; w = ro.Size.X * s; h = ro.Size.Y * s;
            return w > 0 && h > 0;
        }
    }
}
