/*
 * Base for windows bound to a block entity. Given the block position and inventory, it builds the
 * subclass's title and body inside the shared theme, frame and entrance animation, with the close
 * button calling TryClose. On open it notes whether the dialog code has no saved position. If so,
 * it centres the window once after the first shrink-wrap layout. Opening and closing play sounds.
 */
using Gui;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LorlaRia.Ui
{
    /// <summary>
    /// База окна блока плагинов: тема Kit, рама Chrome и подъём Rise, как у LhDialog.
    /// При первом открытии окно ставится по центру экрана.
    /// </summary>
    public abstract class LhBlockDialog : GuiDialogBlockEntityBase
    {
        bool center;
        protected abstract string Title { get; }
        protected abstract Widget Body();

        protected LhBlockDialog(BlockPos pos, InventoryBase inv, ICoreClientAPI capi) : base(pos, inv, capi)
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
            new Rise(new Chrome(Title, () => TryClose(), Body())));

        public override bool TryOpen(bool withFocus)
        {
            center = capi.Gui.GetDialogPosition(DialogCode) == null;
            return base.TryOpen(withFocus);
        }

        protected override void OnShrinkWrapLayoutCompleted()
        {
            base.OnShrinkWrapLayoutCompleted();
            if (!center) return;
            center = false;
            // Frame size over GUIScale gives GUI units. For example, a 1080 px high frame at scale
            // 1.5 is 720, so a 300 high window gets y = 210.
            var gs = Vintagestory.API.Config.RuntimeEnv.GUIScale;
            WindowPos = new Vector2(
                (capi.Render.FrameWidth / gs - WindowSize.X) / 2,
                (capi.Render.FrameHeight / gs - WindowSize.Y) / 2);
        }

        public override void OnGuiOpened() { base.OnGuiOpened(); Sfx.Open(); }
        public override void OnGuiClosed() { base.OnGuiClosed(); Sfx.Close(); }
    }
}
