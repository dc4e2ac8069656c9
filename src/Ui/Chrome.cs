/*
 * Frames window content. A title line, optionally followed by a trailing widget 12 px to its
 * right, sits 14 px above the body inside a padded Looks.Window surface. When a close action is
 * given, a round 26 px close button is overlaid near the top-right corner. The result is wrapped
 * in the outer Shade padding.
 */
using System;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Vintagestory.API.Config;

namespace LorlaRia.Ui
{
    /// <summary>
    /// Рама окна: заголовок (с необязательным трейлингом справа от него) над телом,
    /// на поверхности Looks.Window. При заданном onClose — круглая кнопка × в правом верхнем углу.
    /// </summary>
    public sealed class Chrome : StatelessWidget
    {
        readonly string title;
        readonly Action onClose;
        readonly Widget body, trailing;

        /// <summary>Внешние отступы рамы.</summary>
        public static readonly EdgeInsets Shade = EdgeInsets.Only(10f, 6f, 10f, 16f);

        public Chrome(string title, Action onClose, Widget body, Widget trailing = null) : base(null)
        {
            this.title = title; this.onClose = onClose; this.body = body; this.trailing = trailing;
        }

        public override Widget Build(BuildContext ctx)
        {
            var t = new Text(title ?? "", T.Title(22f, Pal.Parchment));
            // The title gets 34 px of right padding only when the close button is shown, so the
            // heading stops short of the button, which sits 14 px from the edge.
            var head = new Padding(
                EdgeInsets.Only(0f, 0f, onClose == null ? 0 : 34f, 0f),
                trailing == null ? t : W.Row(12f, t, trailing));
            var panel = new Surface(Looks.Window,
                new Padding(EdgeInsets.Only(24f, 18f, 24f, 22f),
                    new Column(14f, children: new Widget[] { head, body })));
            Widget root = panel;
            // Without onClose the panel is used as the root directly, with no Stack and no button.
            if (onClose != null)
            {
                root = new Stack(new Widget[]
                {
                    panel,
                    new Positioned(null, 14, 14, null, 26, 26, new RoundButton("×", onClose, Lang.Get("lorlaria:ui-close"), 26f)),
                });
            }
            return new Padding(Shade, root);
        }
    }
}
