/*
 * Builds the menu controls. Each public widget holds fixed settings and creates a private State
 * that keeps hover and press flags. That State rebuilds through SetState when pointer events
 * arrive from a MouseRegion wrapped around a GestureDetector. Plates and round buttons pick a look
 * and a text color from those flags, then play a sound before calling the tap callback. HoldPlate
 * runs an AnimationController that must reach its end while the pointer stays down, ticking as it
 * fills and committing once. Live rebuilds from its builder on a ticker interval or whenever its
 * Poke notifies.
 */
using System;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;

namespace LorlaRia.Ui;

/// <summary>Медная табличка</summary>
public sealed partial class Plate : StatefulWidget
{
    public Plate(Action? onTap,
        string? label = null,
        bool accent = false,
        float height = 42,
        float fontSize = 16,
        string? reason = null,
        string? hint = null,
        bool enabled = true,
        float minWidth = 0,
        bool ghost = false,
        Widget? child = null,
        Key? key = null) : this(label, onTap, enabled, reason, hint, minWidth, height, fontSize, accent, child, ghost, key)
    {
    }
}

internal sealed class PlateState : State<Plate>
{
    /// <summary>
    /// Press is cleared on exit as well as on release, so a drag off the plate and release
    /// elsewhere leaves no pressed look behind.
    /// </summary>
    private bool hover, press;

    public override Widget Build(BuildContext ctx)
    {
        var w = Widget;
        var on = w.Enabled;

        // Look by priority: disabled, then press, hover, Accent, Danger, rest. For example, an
        // enabled accent plate under the pointer gets "lit", not "accent".
        var v = !on ? "off" : press ? "press" : hover ? "lit" : w.Accent ? "accent" : w.Danger ? "danger" : "rest";
        var plain = w.Ghost && (!on || (!hover && !press)); // у призрака табличка сходит, пока его не трогают

        // Цвет слова задаётся здесь, а не вшивается в стиль плитки.
        var color = !on ? Pal.Muted
            : (w.Danger && !hover && !press) ? Pal.Danger
            : w.Ghost ? (hover ? Pal.Brass : Pal.ParchmentDim)
            : w.Accent && !hover && !press ? Pal.Brass
            : hover ? Pal.Brass : Pal.Parchment;

        // A plain label animates its style change over the hover duration, so color shifts fade
        // instead of snapping.
        var text = w.Child ?? new AnimatedText(w.Label ?? "",
            T.Plate(w.FontSize, color), Dur.Hover, Curves.EaseOut);

        // Horizontal padding on both sides: ghost 6, custom child 8, plain label 14.
        var pad = w.Ghost ? 6 : w.Child != null ? 8 : 14;
        // Pressing moves the content down one pixel while the plate height stays the same.
        Widget body = new Padding(EdgeInsets.Only(pad, press ? 1 : 0, pad, 0), W.Hug(text));

        // A resting ghost is only a box of the same height, so the layout does not jump when the
        // surface appears on hover.
        Widget shell = plain
            ? new SizedBox(null, w.Height, body)
            : new Surface(Looks.Plate(v), body, null, w.Height);

        if (w.MinWidth > 0)
            shell = new ConstrainedBox(new LayoutConstraints(w.MinWidth, float.PositiveInfinity, 0, float.PositiveInfinity), shell);

        // The cursor is null when disabled, which leaves the default. Taps still reach the
        // detector, so a disabled plate plays the deny sound instead of staying silent.
        var region = new MouseRegion(
            new GestureDetector(shell,
                onTap: _ =>
                {
                    if (!on) { Sfx.Deny(); return; }
                    Sfx.Press();
                    w.OnTap?.Invoke();
                },
                onEnter: _ => { SetState(() => hover = true); if (on) Sfx.Hover(); },
                onExit: _ => SetState(() => { hover = false; press = false; }),
                onDown: _ => { if (on) SetState(() => press = true); },
                onUp: _ => SetState(() => press = false)),
            cursor: on ? MouseCursor.LinkSelect : null);

        return on ? W.Tip(region, w.Hint) : W.Tip(region, w.Reason ?? w.Hint);
    }
}

/// <summary>Круглая медная блямба</summary>
public sealed class RoundButton : StatefulWidget
{
    public readonly string? Glyph;
    public readonly Action? OnTap;
    public readonly string? Hint;
    public readonly float Size;

    public RoundButton(string? glyph, Action? onTap, string? hint = null, float size = 26, Key? key = null)
        : base(key)
    {
        Glyph = glyph;
        OnTap = onTap;
        Hint = hint;
        Size = size;
    }

    public override State CreateState() => new RoundButtonState();
}

internal sealed class RoundButtonState : State<RoundButton>
{
    private bool hover, press;

    /// <summary>
    /// Cache of the vertical glyph offset, keyed by glyph and pixel size. It is static, so every
    /// round button shares it, and no entry is removed here.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<(string, float), float> optical = new();

    /// <summary>Насколько сдвинуть глиф вверх, чтобы он стоял посреди круга</summary>
    private static float Optical(string glyph, float px)
    {
        // An empty or null glyph, or a size of zero or less, gives no shift and is not cached.
        if (string.IsNullOrEmpty(glyph) || px <= 0) return 0;
        if (optical.TryGetValue((glyph, px), out var v)) return v;

        // Falls back to Skia's default typeface when the named face is not registered.
        var typeface = Gui.Rendering.Text.FontRegistry.GetCustomTypeface(Fonts.Body, Gui.Rendering.Text.FontWeight.Medium) ?? SkiaSharp.SKTypeface.Default;
        using var f = new SkiaSharp.SKFont(typeface, px) { Subpixel = true, Edging = SkiaSharp.SKFontEdging.Antialias, LinearMetrics = true, Hinting = SkiaSharp.SKFontHinting.None };
        var m = f.Metrics;
        // линия набора — не середина знака: серифы уводят центр наружного контура вниз
        f.GetGlyphWidths(glyph, out var b);
        var b0 = b is { Length: > 0 } ? b[0] : SkiaSharp.SKRect.Empty;
        // Glyph bounds are relative to the baseline, with Top negative above it. This is the
        // distance from the top of the line box down to the middle of the first glyph's ink.
        var baseline = -m.Ascent + (b0.Top + b0.Bottom) / 2;
        // Middle of the line box minus the ink middle. Example: Ascent -10, Descent 4, glyph Top
        // -8, Bottom 0 gives baseline 10-4 = 6 and s = 7-6 = 1. The result is used as the glyph
        // box's top offset, so a positive value lowers the glyph by that many pixels.
        var s = (m.Descent - m.Ascent) / 2 - baseline;
        optical[(glyph, px)] = s;
        return s;
    }

    public override Widget Build(BuildContext ctx)
    {
        var w = Widget;
        var dark = Pal.Dark;
        var lit = hover || press;

        // The resting face borrows the fill of the plate "rest" look, so it matches plates; hover
        // and press use the dark palette's accent and deep brass.
        var face = press ? dark.BrassDeep : hover ? dark.Accent : Looks.Plate("rest").Fill;
        var edge = dark.Brass;

        // The same size, 0.72 of the diameter, is used for measuring and for drawing, so the
        // offset fits the drawn text. A 26 px button draws an 18.72 px glyph.
        var mark = Optical(w.Glyph!, w.Size * 0.72f);

        var body = new Stack([
            new Surface(new Look { Fill = face, Border = edge, BorderW = 1 }, null, w.Size, w.Size),
            new Positioned(0, mark, null, null, w.Size, w.Size, new Center(
                new Text(w.Glyph ?? "", T.Centered(T.Plate(w.Size * 0.72f, lit ? dark.OnAccent : Pal.Brass))))),
        ]);

        // There is no disabled state: every tap plays the press sound and calls OnTap.
        var region = new MouseRegion(
            new GestureDetector(
                new SizedBox(w.Size, w.Size, body),
                onTap: _ => { Sfx.Press(); w.OnTap?.Invoke(); },
                onEnter: _ => { SetState(() => hover = true); Sfx.Hover(); },
                onExit: _ => SetState(() => { hover = false; press = false; }),
                onDown: _ => SetState(() => press = true),
                onUp: _ => SetState(() => press = false)),
            cursor: MouseCursor.LinkSelect);

        return W.Tip(region, w.Hint);
    }
}

/// <summary>Табличка, которая срабатывает, только если её удержать</summary>
public sealed class HoldPlate : StatefulWidget
{
    public readonly string? Label;
    public readonly string? Reason;
    public readonly string? Hint;
    public readonly Action? OnCommit;
    public readonly bool Enabled;
    /// <summary>
    /// Used as the fixed width of the plate, not as a lower bound.
    /// </summary>
    public readonly float MinWidth;
    /// <summary>
    /// Milliseconds the pointer must stay down for the fill to complete. It is read again on each
    /// press, so a new value takes effect on the next hold.
    /// </summary>
    public readonly int HoldMs;
    public bool Danger { get; init; }

    public HoldPlate(string? label, Action? onCommit, bool enabled = true, string? reason = null,
        string? hint = null, float minWidth = 160, int holdMs = 900, Key? key = null) : base(key)
    {
        Label = label;
        OnCommit = onCommit;
        Enabled = enabled;
        Reason = reason;
        Hint = hint;
        MinWidth = minWidth;
        HoldMs = holdMs;
    }

    public override State CreateState() => new HoldPlateState();
}

internal sealed class HoldPlateState : State<HoldPlate>
{
    /// <summary>
    /// Hold progress from 0 to 1. Its value drives both the fill drawn on the surface and the tick
    /// sounds.
    /// </summary>
    private AnimationController fill = null!;
    /// <summary>
    /// done stops one completion from committing twice; Start resets it.
    /// </summary>
    private bool hover, holding, done;
    private int lastTick;

    public override void InitState()
    {
        base.InitState();
        fill = new AnimationController(TimeSpan.FromMilliseconds(Widget.HoldMs),
            ((Element)Element).Owner.GetTickerProvider());
        fill.OnValueChanged += OnFill;
        fill.OnStatusChanged += s =>
        {
            // Commits only when the fill reaches its end while still held. After the commit the
            // bar drains over the current Duration, which Start set to HoldMs.
            if (s == AnimationStatus.Completed && holding && !done)
            {
                done = true;
                holding = false;
                Sfx.Commit();
                Widget.OnCommit?.Invoke();
                fill.Reverse();
            }
        };
    }

    private void OnFill(double v)
    {
        // Eight ticks across the hold: value 0.5 gives step 4. Pitch rises 0.06 per step, from
        // 0.86 at step 1 to 1.28 at step 8. The drain after release is silent because holding is
        // false.
        var step = (int)(v * 8);
        if (holding && step > lastTick)
        {
            lastTick = step;
            Sfx.Tick(0.8f + 0.06f * step);
        }
        // Rebuilds on every value change so the drawn fill follows the animation.
        SetState(() => { });
    }

    private void Start()
    {
        // A disabled plate plays the deny sound and never starts filling.
        if (!Widget.Enabled) { Sfx.Deny(); return; }
        holding = true;
        done = false;
        // Starting lastTick at 0 means step 0 never ticks; the first sound plays at one eighth of
        // the hold.
        lastTick = 0;
        fill.Duration = TimeSpan.FromMilliseconds(Widget.HoldMs);
        fill.Forward();
        SetState(() => { });
    }

    private void Cancel()
    {
        // Ignores a release after a commit, since the commit already cleared holding and started
        // the drain.
        if (!holding) return;
        holding = false;
        // Early release drains at a quarter of the hold time, but never faster than 120 ms. A 900
        // ms hold drains in 225 ms; a 400 ms hold drains in 120 ms.
        fill.Duration = TimeSpan.FromMilliseconds(Math.Max(120, Widget.HoldMs / 4));
        fill.Reverse();
    }

    public override void Dispose()
    {
        fill?.Dispose();
        base.Dispose();
    }

    public override Widget Build(BuildContext ctx)
    {
        var w = Widget;
        var on = w.Enabled;
        var t = (float)fill.Value;

        // Look by priority: disabled, then holding, hover, Danger, accent.
        var v = !on ? "off" : holding ? "press" : hover ? "lit" : w.Danger ? "danger" : "accent";
        var color = on ? (hover || holding ? Pal.Brass : w.Danger ? Pal.Danger : Pal.Brass) : Pal.Muted;

        var body = new Stack([
            new Surface(Looks.Plate(v), null, w.MinWidth, 34, t, Pal.A(w.Danger ? Pal.Danger : Pal.Accent, 0.4f)),
            new Positioned(0, 0, null, null, w.MinWidth, 34, new Center(
                new Text(w.Label ?? "", T.Plate(15, color)))),
        ]);

        var region = new MouseRegion(
            new GestureDetector(
                new SizedBox(w.MinWidth, 34, body),
                onEnter: _ => SetState(() => hover = true),
                onExit: _ => { SetState(() => hover = false); Cancel(); },
                onDown: _ => Start(),
                onUp: _ => Cancel()),
            cursor: on ? MouseCursor.LinkSelect : null);

        return on ? W.Tip(region, w.Hint) : W.Tip(region, w.Reason ?? w.Hint);
    }
}

/// <summary>Кожаная вкладка</summary>
public sealed class LeatherTab : StatefulWidget
{
    public readonly string? Label;
    public readonly bool Active;
    public readonly Action? OnTap;

    public LeatherTab(string? label, bool active, Action? onTap, Key? key = null) : base(key)
    {
        Label = label;
        Active = active;
        OnTap = onTap;
    }

    public override State CreateState() => new LeatherTabState();
}

internal sealed class LeatherTabState : State<LeatherTab>
{
    private bool hover;

    public override Widget Build(BuildContext ctx)
    {
        var w = Widget;
        // Tapping the active tab does nothing, with no sound and no callback. Text color: active
        // is brass, hovered is parchment, otherwise dim parchment.
        return new MouseRegion(
            new GestureDetector(
                new Surface(
                    Looks.Tab(w.Active),
                    new Padding(EdgeInsets.Symmetric(6, 16), new AnimatedText(w.Label ?? "",
                        T.Label(15, w.Active ? Pal.Brass : hover ? Pal.Parchment : Pal.ParchmentDim),
                        Dur.Hover, Curves.EaseOut)),
                    height: 32),
                onTap: _ => { if (!w.Active) { Sfx.Tab(); w.OnTap?.Invoke(); } },
                onEnter: _ => SetState(() => hover = true),
                onExit: _ => SetState(() => hover = false)),
            cursor: MouseCursor.LinkSelect);
    }
}

/// <summary>Ползунок: полоса, по которой скользит бирка.</summary>
public sealed class TubeSlider : StatelessWidget
{
    /// <summary>
    /// The value is drawn as given. Dragging only reports through onChanged, so the caller must
    /// rebuild with the new value for the knob to move.
    /// </summary>
    private readonly float value;
    private readonly float min;
    private readonly float max;
    private readonly float width;
    private readonly int? divisions;
    private readonly System.Action<float> onChanged;
    private readonly Vector4 fill;

    public TubeSlider(float value, float min, float max, System.Action<float> onChanged,
                      float width, int? divisions = null, Vector4? fill = null)
    {
        this.value = value;
        this.min = min;
        this.max = max;
        this.onChanged = onChanged;
        this.width = width;
        this.divisions = divisions;
        this.fill = fill ?? Pal.Accent;
    }

    public override Widget Build(BuildContext ctx)
    {
        // Fraction along the track; an empty or inverted range pins it to 0. Example: value 30 in
        // 0..120 gives 0.25, and with width 210 the 10 px knob sits at 50.
        var t = max > min ? (value - min) / (max - min) : 0f;

        // Track 10 px tall at y 7 and knob 10 by 20 at y 2, both inside a 24 px box. The Slider,
        // with colors passed as null, lies on top across the whole box to take input.
        return new SizedBox(width, 24, new Stack(
        [
            new Positioned(0, 7, null, null, width, Tube.Height2, new Tube(t, fill, width)),
            new Positioned(t * (width - 10), 2, null, null, 10, 20, new Surface(Looks.Knob, null, 10, 20)),
            // Касание — сам слайдер поверх полосы: вся зона полосы — его ход.
            new Positioned(0, 0, null, null, width, 24, new MouseRegion(
                new Slider(value, onChanged, min: min, max: max, divisions: divisions,
                    knobColor: null, trackColor: null, barColor: null),
                cursor: MouseCursor.LinkSelect)),
        ]));
    }
}

/// <summary>Счётчик, который перестраивается сам</summary>
public sealed class Live : StatefulWidget
{
    /// <summary>
    /// Called on every rebuild. An exception from it is caught and shown as an ellipsis.
    /// </summary>
    public readonly System.Func<Gui.Widgets.Framework.Widget> Builder;
    /// <summary>
    /// Polling interval in milliseconds, counted from ticker frame times.
    /// </summary>
    public readonly int EveryMs;

    /// <summary>По нему окно перестроится сразу, не дожидаясь опроса.</summary>
    public readonly Poke? Poke;

    public Live(System.Func<Gui.Widgets.Framework.Widget> builder, int everyMs = 100, Poke? poke = null,
        Gui.Widgets.Framework.Key? key = null) : base(key)
    {
        Builder = builder;
        EveryMs = everyMs;
        Poke = poke;
    }

    public override State CreateState() => new LiveState();
}

/// <summary>Пинок перестроить — для счётчиков, что меняются нечастыми событиями</summary>
public sealed class Poke : Gui.Widgets.Framework.ChangeNotifier
{
    /// <summary>
    /// Every Live listening to this rebuilds at once and restarts its interval.
    /// </summary>
    public void Fire() => NotifyListeners();
}

internal sealed class LiveState : State<Live>
{
    private Gui.Widgets.Animations.Ticker? ticker;
    /// <summary>
    /// Milliseconds since the last rebuild, summed from frame deltas.
    /// </summary>
    private double acc;
    private bool warned; // одно замечание в лог — не сотня за секунду

    public override void InitState()
    {
        base.InitState();
        ticker = ((Gui.Widgets.Framework.Element)Element).Owner.GetTickerProvider().CreateTicker(dt =>
        {
            acc += dt.TotalMilliseconds;
            // Example: a 100 ms interval with 16 ms frames rebuilds on the seventh frame (112 ms).
            // The overshoot is dropped, not carried.
            if (acc < Widget.EveryMs) return;
            acc = 0;
            SetState(() => { });
        });
        ticker.Start();
        // This subscription is moved in UpdateWidget and removed in Dispose.
        Widget.Poke?.AddListener(OnPoke);
    }

    private void OnPoke() { acc = 0; SetState(() => { }); }

    /// <summary>
    /// Moves the subscription when the widget comes back with a different Poke, so the old notifier
    /// no longer calls into this state.
    /// </summary>
    public override void UpdateWidget(Live oldWidget)
    {
        base.UpdateWidget(oldWidget);
        if (oldWidget?.Poke == Widget.Poke) return; // значок вернулся с тем же счётчиком
        oldWidget?.Poke?.RemoveListener(OnPoke);
        Widget.Poke?.AddListener(OnPoke);
    }

    public override void Dispose()
    {
        // Unsubscribes before stopping the ticker, so a later Fire does not rebuild a disposed
        // state.
        Widget.Poke?.RemoveListener(OnPoke);
        ticker?.Dispose();
        base.Dispose();
    }

    public override Gui.Widgets.Framework.Widget Build(BuildContext ctx)
    {
        // A null result from the builder becomes an empty box.
        try { return Widget.Builder() ?? new SizedBox(); }
        catch (Exception ex)
        {
            // Считалка, которая упала один раз, тикает дальше и падает дальше:
            // в журнал — одно замечание, в интерфейсе — только «…».
            if (!warned)
            {
                // Never reset, so one state logs at most once in its lifetime.
                warned = true;
                Kit.Api?.Logger.Warning("[lorlaria] интерфейс: {0}", ex);
            }
            return new Text("…", T.Caption(13));
        }
    }
}

/// <summary>Въезд: узкий срез встаёт снизу на высоту своего тела</summary>
public sealed class Rise : StatefulWidget
{
    public readonly Widget Child;
    public readonly float Dy;
    public readonly int Ms;

    /// <summary>
    /// Defaults: a rise of 10 over 300 ms.
    /// </summary>
    public Rise(Widget child, float dy = 10, int ms = 300, Key? key = null) : base(key)
    {
        Child = child;
        Dy = dy;
        Ms = ms;
    }

    public override State CreateState() => new RiseState();
}
