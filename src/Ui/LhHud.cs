/*
 * Keeps one full-screen HUD window that shows every panel the plugins register. Add stores an
 * (order, factory) pair in a static list sorted by order. On the first call only, Add creates the
 * window, opens it on LevelFinalize and starts a 500 ms tick that reopens it while closed. Inside,
 * a ticker-driven root re-runs every factory at most once per 33 ms and rebuilds, so panels show
 * live data without being notified. Reset clears the list, force-closes the window and removes the
 * tick, and the next Add starts over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Gui;
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LorlaRia.Ui
{
    /// <summary>
    /// Общий слой HUD: пассивные панели плагинов в одном окне поверх игры.
    /// Панель регистрируется фабрикой `Func{Widget}`; панели идут в порядке order.
    ///
    /// HUD не принимает ввод: `ShouldReceiveKeyboardEvents = false` и `ShouldReceiveMouseEvents = false`,
    /// клавиатура и мышь остаются у игры. Обычным путём (например, по Escape) слой не закрывается.
    /// </summary>
    public sealed class LhHud : GuiBase
    {
        /// <summary>
        /// The single live layer. The handlers compare it with the instance they captured, so after
        /// Reset they do nothing even while still subscribed.
        /// </summary>
        static LhHud instance;
        /// <summary>
        /// Kept only so Reset can unregister the tick. A tickId of zero means no listener is
        /// recorded.
        /// </summary>
        static ICoreClientAPI tickApi;
        static long tickId;

        /// <summary>Зарегистрированные панели: пары (порядок, фабрика виджета), отсортированные по порядку.</summary>
        static readonly List<(double order, Func<Widget> panel)> panels = new List<(double, Func<Widget>)>();

        readonly double order;

        LhHud(ICoreClientAPI capi, double order) : base(capi) { this.order = order; }

        /// <summary>Порядок отрисовки слоя.</summary>
        public override double DrawOrder => order;
        public override EnumDialogType DialogType => EnumDialogType.HUD;

        /// <summary>Клавиатура и мышь остаются в игре (панели не интерактивны).</summary>
        public override bool ShouldReceiveKeyboardEvents() => false;
        public override bool ShouldReceiveMouseEvents() => false;
        public override bool Focusable => false;
        protected override bool RegistersHitBounds => false;  // HUD поверх всего — курсор не ест

        public override string DialogCode => "lorlaria-hud";

        /// <summary>Слой не закрывается обычным путём.</summary>
        public override bool TryClose() => false;

        /// <summary>
        /// Регистрирует панель. Фабрики вызываются корнем слоя при перестройке.
        /// При первой регистрации создаётся слой: он открывается по LevelFinalize,
        /// а тик раз в 500 мс дооткрывает его, если он ещё закрыт.
        /// </summary>
        public static void Add(ICoreClientAPI capi, Func<Widget> panel, double order = 0)
        {
            Kit.Init(capi);
            panels.Add((order, panel));
            // List.Sort is not stable, so panels registered with equal order may swap places.
            // Lower order comes first in the list.
            panels.Sort((a, b) => a.order.CompareTo(b.order));

            if (instance != null) return;
            // The window always draws at order 0.99. The order argument of Add only sorts panels
            // and never reaches the window.
            var hud = instance = new LhHud(capi, 0.99);
            // открыть слой, когда мир готов
            capi.Event.LevelFinalize += () =>
            {
                if (instance == hud) hud.TryOpen();
            };
            // страховка: дооткрыть слой, если он ещё не открыт
            tickApi = capi;
            // This tick keeps running after the layer opens and stops only in Reset.
            tickId = capi.Event.RegisterGameTickListener(LHTicks.W("LhHud: дооткрыть слой", _ =>
            {
                if (instance == hud && !hud.IsOpened()) hud.TryOpen();
            }), 500);
        }

        /// <summary>
        /// Сбросить слой: убрать панели, закрыть окно HUD и снять тик-слушатель.
        /// </summary>
        public static void Reset()
        {
            panels.Clear();
            // Failures while closing are swallowed so the rest of Reset still runs.
            try { instance?.TryCloseForce(); } catch { }
            instance = null;
            try
            {
                // The listener is removed only when an id was recorded. Errors here are ignored as
                // well.
                if (tickApi != null && tickId != 0) tickApi.Event.UnregisterGameTickListener(tickId);
            }
            catch { }
            tickApi = null;
            tickId = 0;
        }
        /// <summary>
        /// Calls the base TryClose directly, past the override that always refuses.
        /// </summary>
        void TryCloseForce() { base.TryClose(); }

        protected override WindowConfig CreateWindowConfig()
        {
            // The size is the whole frame in GUI units, so the window covers the screen from the
            // origin.
            var gs = Vintagestory.API.Config.RuntimeEnv.GUIScale;
            return new WindowConfig
            {
                Draggable = false,
                Resizable = false,
                Position = Vector2.Zero,
                Size = new Vector2(capi.Render.FrameWidth / gs, capi.Render.FrameHeight / gs),
            };
        }

        public override void OnRenderGUI(float deltaTime)
        {
            var gs = Vintagestory.API.Config.RuntimeEnv.GUIScale;
            var full = new Vector2(capi.Render.FrameWidth / gs, capi.Render.FrameHeight / gs);
            // Position is reset every frame. When the game window changes size, the new size is
            // applied and SyncLayoutSize relays out the window before drawing.
            WindowPos = Vector2.Zero;
            if (full != WindowSize) { WindowSize = full; SyncLayoutSize(); }
            base.OnRenderGUI(deltaTime);
        }

        protected override Widget Build() => new Theme(Kit.Theme, new HudRoot());

        /// <summary>
        /// Корень слоя — состояние с тикером: не чаще раза в 33 мс собирает панели и
        /// перестраивает дерево. Панели с действием (<see cref="HudPanel.ActionPanel"/>)
        /// стекаются единым столбцом внизу по центру.
        /// </summary>
        sealed class HudRoot : StatefulWidget
        {
            public HudRoot() : base(null) { }
            public override State CreateState() => new HudRootState();
        }
        sealed class HudRootState : State<HudRoot>
        {
            const double RebuildEveryMs = 33;

            Ticker ticker;
            long lastTs;
            bool wasEmpty = true;
            readonly List<Widget> built = new List<Widget>();

            public override void InitState()
            {
                base.InitState();
                ticker = ((Element)Element).Owner.GetTickerProvider().CreateTicker(_ =>
                {
                    var ts = Stopwatch.GetTimestamp();
                    // Stopwatch ticks are converted to milliseconds. A call within 33 ms of the
                    // last rebuild returns early, and the first call, with lastTs still 0, always
                    // passes.
                    if (lastTs != 0 && (ts - lastTs) * 1000d / Stopwatch.Frequency < RebuildEveryMs)
                        return;   // не чаще 30 Hz — вдоволь для окна 2D
                    lastTs = ts;
                    Collect();
                    bool empty = built.Count == 0;
                    // Nothing is rebuilt while the list stays empty. Any non-empty result rebuilds
                    // every time, since factories may return new content.
                    if (empty && wasEmpty) return;   // было пусто и осталось пусто
                    wasEmpty = empty;
                    // An empty SetState only marks the state dirty, so Build runs on the freshly
                    // collected widgets.
                    SetState(() => { });
                });
                ticker.Start();
            }
            void Collect()
            {
                // Factories run in sorted order. One that throws is logged at debug level and
                // skipped, like one that returns null, and the others still show.
                built.Clear();
                foreach (var p in panels)
                {
                    Widget w = null;
                    try
                    {
                        // The dark palette is active only for the duration of the factory call.
                        using (Pal.Use(Pal.Dark))
                        {
                            w = p.panel();   // панели строятся в тёмной палитре
                        }
                    }
                    catch (Exception x) { Kit.Api?.Logger.Debug("[lorlaria] панель HUD: {0}", x.Message); }
                    if (w != null) built.Add(w);
                }
            }
            public override void Dispose()
            {
                ticker?.Dispose();
                base.Dispose();
            }
            public override Widget Build(BuildContext ctx)
            {
                var tops = new List<Widget>();
                var centre = new List<Widget>();
                foreach (var w in built)
                    if (w is HudPanel.ActionPanel) centre.Insert(0, w);   // позже зарегистрированные — выше
                    else tops.Add(w);
                // Action panels share one Column, 10 px apart, centred at the bottom and lifted by
                // ActionLift. Other panels are stacked as given and position themselves.
                if (centre.Count > 0)
                    tops.Add(new Align(Gui.Widgets.Layout.Alignment.BottomCenter,
                        new Padding(Gui.Rendering.EdgeInsets.Only(0, 0, 0, HudPanel.ActionLift),
                            new Column(10, MainAxisAlignment.Start, CrossAxisAlignment.Center, children: centre))));
                return new Stack(tops.ToArray());
            }
        }
    }
}
