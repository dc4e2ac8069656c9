/*
 * Supplies the shared look and placement helpers for HUD panels. These are text styles, a framed
 * Looks.Hud plate, fixed-width lines, and wrappers that align content to the top centre, below the
 * crosshair or the top-left corner. Action wraps a framed panel in the ActionPanel marker. The HUD
 * root recognises the marker by type and moves it into its bottom-centre column.
 */
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;

namespace LorlaRia.Ui
{
    /// <summary>
    /// Формат панелей HUD: панель — плита Looks.Hud, плюс стандартные
    /// места на экране и стили текста.
    /// </summary>
    public static class HudPanel
    {
        /// <summary>Подъём столбца панелей действия над нижним краем экрана.</summary>
        public const float ActionLift = 156f;

        /// <summary>Отступ верхних панелей от верха экрана.</summary>
        public const float TopLift = 104f;
        /// <summary>Половина отступа панели под прицелом от центра экрана.</summary>
        public const float CrosshairGap = 56f;
        public const float Margin = 16f;   // отступ угловых панелей от края
        /// <summary>
        /// Default width of Line. A Line fixes only its width and lets the text decide its height.
        /// </summary>
        public const float BarW = 420f;

        /// <summary>Заголовок панели, по умолчанию цвета Brass.</summary>
        public static TextStyle Title(Vector4? col = null)
            => T.Centered(T.Display(20f, col ?? Pal.Brass));
        /// <summary>
        /// Centred 22 px title text, in Brass unless a colour is given.
        /// </summary>
        public static TextStyle Key(Vector4? col = null)
            => T.Centered(T.Title(22f, col ?? Pal.Brass));
        /// <summary>Примечание: мелкий текст, по умолчанию цвета ParchmentDim.</summary>
        public static TextStyle Note(Vector4? col = null)
            => T.Centered(T.Body(14f, col ?? Pal.ParchmentDim));
        /// <summary>Подпись стилем Caption.</summary>
        public static TextStyle Rule()
            => T.Centered(T.Caption(13f, null));

        /// <summary>Рама панели: плита Looks.Hud с отступами 14/20.</summary>
        public static Widget Frame(Widget content) => new Surface(Looks.Hud,
            new Padding(EdgeInsets.Symmetric(14, 20), content));

        /// <summary>Строка заданной ширины.</summary>
        public static Widget Line(string s, TextStyle st, float width = BarW)
            => new SizedBox(width, null, new Text(s ?? "", st));

        /// <summary>Панель действия: собирается в столбец внизу по центру (см. LhHud).</summary>
        public static Widget Action(Widget content, Key key = null)
            => new ActionPanel(Frame(content), key);

        /// <summary>Панель вверху по центру.</summary>
        public static Widget Top(Widget content, Key key = null)
            => new Align(Gui.Widgets.Layout.Alignment.TopCenter,
                new Padding(EdgeInsets.Only(0, TopLift, 0, 0), Frame(content)), key);

        /// <summary>Содержимое под прицелом.</summary>
        public static Widget UnderCrosshair(Widget content)
            => new Align(Gui.Widgets.Layout.Alignment.Center,
                new Padding(EdgeInsets.Only(0, CrosshairGap * 2, 0, 0), content));

        /// <summary>Содержимое в левом верхнем углу.</summary>
        public static Widget Corner(Widget content)
            => new Align(Gui.Widgets.Layout.Alignment.TopLeft,
                new Padding(EdgeInsets.Only(Margin, Margin, 0, 0), content));

        /// <summary>
        /// Обёртка-маркер панели с действием: по ней слой HUD собирает такие панели в столбец.
        /// </summary>
        public sealed class ActionPanel : StatelessWidget
        {
            /// <summary>
            /// Build returns this child unchanged. Only the wrapper's type matters, and only at the
            /// top of a factory's result, so wrapping the marker in Align or Padding makes the HUD
            /// draw it as an ordinary stacked panel.
            /// </summary>
            readonly Widget framed;
            public ActionPanel(Widget framed, Key key = null) : base(key) { this.framed = framed; }
            public override Widget Build(BuildContext ctx) => framed;
        }
    }
}
