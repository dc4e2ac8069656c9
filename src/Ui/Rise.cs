/*
 * Holds the settings of a one-shot entrance: the child, the lift distance Dy and the duration Ms
 * in milliseconds. RiseState reads them when the widget first appears.
 */
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;

namespace LorlaRia.Ui
{
    /// <summary>
    /// Скольжение снизу и проявление (4.3.f).
    /// </summary>
    public sealed class Rise : StatefulWidget
    {
        public readonly Widget Child;
        public readonly float Dy;
        public readonly int Ms;

        public Rise(Widget child, float dy = 10f, int ms = 300, Key key = null) : base(key)
        {
            Child = child; Dy = dy; Ms = ms;
        }
        public override State CreateState() => new RiseState();
    }
}
