/*
 * Plays a one-time entrance for Rise. InitState creates a controller lasting Widget.Ms
 * milliseconds and starts it at once. Each frame, the eased value fades the child in and lifts it
 * into place. Dispose releases the controller.
 */
using System;
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;

namespace LorlaRia.Ui
{
    /// <summary>Подъём секции на Dy px (по умолчанию 10) при появлении, opacity+offset, 0.30 s ease-out. InitState стартует анимацию сразу.</summary>
    internal sealed class RiseState : State<Rise>
    {
        AnimationController ctl;
        CurvedAnimation curve;

        public override void InitState()
        {
            base.InitState();
            ctl = new AnimationController(TimeSpan.FromMilliseconds(Widget.Ms), ((Element)Element).Owner.GetTickerProvider());
            curve = new CurvedAnimation(ctl, Curves.EaseOutCubic);
            ctl.Forward();
        }
        public override void Dispose()
        {
            ctl?.Dispose();
            base.Dispose();
        }
        public override Widget Build(BuildContext ctx) => new AnimatedBuilder(ctl, __ =>
        {
            float t = (float)curve.Value;   // 0 → 1
            // At t = 0 the child is transparent and sits Dy pixels lower (10 by default). At t = 1
            // it is opaque with no offset.
            return new Opacity(t, Transform.Translate(Widget.Child, new Vector2(0f, (1f - t) * Widget.Dy)));
        });
    }
}
