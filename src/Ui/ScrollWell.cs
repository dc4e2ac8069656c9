/*
 * Puts content of any height in a fixed-size box that scrolls vertically, with a scrollbar, on a
 * sunken well surface. The state uses the caller's scroll controller when one is passed and
 * otherwise makes its own. Either way it attaches the controller to the owner's ticker before the
 * first build, and again when a rebuild changes it, so the view and the scrollbar share one
 * scroll position.
 */
using Gui.Core.Layout;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Layout;
using Gui.Widgets.Scroll;
using OpenTK.Mathematics;

namespace LorlaRia.Ui
{
    /// <summary>
    /// Скролл-колодец: прокручиваемое содержимое фиксированного размера на утопленной
    /// поверхности (W.Well). Полоса прокрутки видна всегда: AutoHide отключён.
    /// </summary>
    public sealed class ScrollWell : StatefulWidget
    {
        public readonly Widget Child;
        public readonly float Width;
        public readonly float Height;
        /// <summary>
        /// Optional caller-owned controller. When it is set, the state drives scrolling with it and
        /// never disposes it.
        /// </summary>
        public readonly ScrollController External;

        public ScrollWell(Widget child, float width, float height,
            ScrollController controller = null, Key key = null) : base(key)
        {
            Child = child; Width = width; Height = height; External = controller;
        }
        public override State CreateState() => new ScrollWellState();
    }

    internal sealed class ScrollWellState : State<ScrollWell>
    {
        ScrollController own;
        ScrollController Ctl => Widget.External ?? own;

        public override void InitState()
        {
            base.InitState();
            // A controller is created here or in UpdateWidget only when none is passed, and only
            // that one is disposed in Dispose.
            if (Widget.External == null) own = new ScrollController();
            Ctl.Attach(((Element)Element).Owner.GetTickerProvider());
        }
        /// <summary>
        /// Attaches the controller that a rebuild newly passes, or makes its own when the passed one
        /// is taken away, so the view and the scrollbar keep an attached position.
        /// </summary>
        public override void UpdateWidget(ScrollWell oldWidget)
        {
            base.UpdateWidget(oldWidget);
            if (oldWidget?.External == Widget.External || (Widget.External == null && own != null)) return;
            if (Widget.External == null) own = new ScrollController();
            Ctl.Attach(((Element)Element).Owner.GetTickerProvider());
        }
        public override void Dispose()
        {
            own?.Dispose();
            base.Dispose();
        }
        public override Widget Build(BuildContext ctx)
        {
            var view = new SingleChildScrollView(Widget.Child, Ctl);
            var well = new SizedBox(Widget.Width, Widget.Height,
                new Scrollbar(Ctl, view, thickness: 8, track: Pal.Dark.Track,
                    thumb: Pal.BrassDeep, radius: 2) { AutoHide = false });
            return W.Well(well);
        }
    }
}
