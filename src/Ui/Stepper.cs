/*
 * Lays out a fixed 34 px high row for stepping through values. A ‹ plate calls prev, the text
 * value fills the centre, and a › plate calls next. It holds no state, so the shown value changes
 * only when the caller rebuilds it.
 */
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;

namespace LorlaRia.Ui
{
    /// <summary>
    /// Степпер ‹ значение ›: кнопка назад, значение по центру, кнопка вперёд; зазор 6.
    /// </summary>
    public sealed class Stepper : StatelessWidget
    {
        readonly string value;
        readonly System.Action prev, next;
        readonly float width;

        public Stepper(string value, System.Action prev, System.Action next, float width = 220f) : base(null)
        {
            this.value = value; this.prev = prev; this.next = next; this.width = width;
        }
        /// <summary>
        /// The Expanded middle takes whatever width the two plates leave. A null value shows as
        /// empty text, and a null callback makes its plate do nothing.
        /// </summary>
        public override Widget Build(BuildContext ctx) =>
            new SizedBox(width, 34,
                W.Row(6,
                    new Plate("‹", () => prev?.Invoke(), true, minWidth: 20f, height: 34f),
                    new Expanded(new Center(new Text(value ?? "", T.Centered(T.OneLine(T.Body(15f))))), 1),
                    new Plate("›", () => next?.Invoke(), true, minWidth: 20f, height: 34f)));
    }
}
