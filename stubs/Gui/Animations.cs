// Stand-in for the outside widget library (namespace Gui.Widgets.Animations): tickers pumped once a
// frame with the frame time, animation controllers, curves and the animated widgets.
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;

namespace Gui.Widgets.Animations
{
    /// <summary>
    /// Drives time-based widget changes. A BuildOwner's TickerProvider calls each active Ticker
    /// once per frame with the frame time. Each AnimationController owns one ticker and moves Value
    /// toward 0 or 1 by dt divided by Duration per tick; on arrival it stops the ticker and sets
    /// Completed or Dismissed. CurvedAnimation reshapes a controller's value through a curve
    /// clamped to 0..1. AnimatedBuilder's state listens to its controller's value changes and marks
    /// itself dirty. AnimatedText makes its own controller and, when the style colour changes,
    /// restarts from the colour it was showing.
    /// </summary>
    public interface ITickerProvider { Ticker CreateTicker(Action<TimeSpan> onTick); }

    public class TickerProvider : ITickerProvider
    {
        readonly List<Ticker> tickers = new();
        public Ticker CreateTicker(Action<TimeSpan> onTick) { var t = new Ticker(onTick, this); tickers.Add(t); return t; }
        internal void Remove(Ticker t) => tickers.Remove(t);
        internal void Tick(TimeSpan dt) { foreach (var t in tickers.ToList()) if (t.IsActive) t.Fire(dt); }
    }

    /// <summary>Calls back once a frame, with the frame's time, while started.</summary>
    public class Ticker : IDisposable
    {
        readonly Action<TimeSpan> onTick;
        readonly TickerProvider owner;
        public bool IsActive { get; private set; }
        internal Ticker(Action<TimeSpan> onTick, TickerProvider owner) { this.onTick = onTick; this.owner = owner; }
        public void Start() => IsActive = true;
        public void Stop() => IsActive = false;
        internal void Fire(TimeSpan dt) => onTick(dt);
        public void Dispose() { IsActive = false; owner.Remove(this); }
    }

    public enum AnimationStatus { Dismissed, Forward, Reverse, Completed }

    public class Curve
    {
        readonly Func<double, double> f;
        public Curve(Func<double, double> f) { this.f = f; }
        public double Transform(double t) => f(Math.Clamp(t, 0, 1));
    }

    public static class Curves
    {
        public static Curve EaseOut = new(t => 1 - (1 - t) * (1 - t));
        public static Curve EaseOutCubic = new(t => 1 - Math.Pow(1 - t, 3));
    }

    /// <summary>A value from 0 to 1 that runs forward or back over Duration, on its own ticker.</summary>
    public class AnimationController : IDisposable
    {
        readonly Ticker ticker;
        double target;
        public TimeSpan Duration { get; set; }
        public double Value { get; private set; }
        public AnimationStatus Status { get; private set; }
        public event Action<double> OnValueChanged;
        public event Action<AnimationStatus> OnStatusChanged;

        public AnimationController(TimeSpan duration, ITickerProvider vsync)
        {
            Duration = duration;
            ticker = vsync.CreateTicker(Step);
        }

        void Go(double to, AnimationStatus status)
        {
            target = to;
            SetStatus(status);
            ticker.Start();
        }
        public void Forward() => Go(1, AnimationStatus.Forward);
        public void Reverse() => Go(0, AnimationStatus.Reverse);

        void SetStatus(AnimationStatus s)
        {
            if (Status == s) return;
            Status = s;
            OnStatusChanged?.Invoke(s);
        }

        void Step(TimeSpan dt)
        {
            double step = Duration.TotalMilliseconds <= 0 ? 1 : dt.TotalMilliseconds / Duration.TotalMilliseconds;
            double next = target > Value ? Math.Min(target, Value + step) : Math.Max(target, Value - step);
            if (next != Value) { Value = next; OnValueChanged?.Invoke(Value); }
            if (Value != target) return;
            ticker.Stop();
            SetStatus(target >= 1 ? AnimationStatus.Completed : AnimationStatus.Dismissed);
        }

        internal void Reset() { Value = 0; Status = AnimationStatus.Dismissed; }

        public void Dispose() => ticker.Dispose();
    }

    public class CurvedAnimation
    {
        readonly AnimationController parent;
        readonly Curve curve;
        public CurvedAnimation(AnimationController parent, Curve curve) { this.parent = parent; this.curve = curve; }
        public double Value => curve.Transform(parent.Value);
    }

    /// <summary>Rebuilds its builder whenever the animation's value changes.</summary>
    public class AnimatedBuilder : StatefulWidget
    {
        internal readonly AnimationController Animation;
        internal readonly Func<BuildContext, Widget> Builder;
        public AnimatedBuilder(AnimationController animation, Func<BuildContext, Widget> builder) { Animation = animation; Builder = builder; }
        public override State CreateState() => new AnimatedBuilderState();

        class AnimatedBuilderState : State<AnimatedBuilder>
        {
            AnimationController listening;
            void Changed(double _) => SetState(null);
            void Listen()
            {
                if (listening == Widget.Animation) return;
                if (listening != null) listening.OnValueChanged -= Changed;
                listening = Widget.Animation;
                listening.OnValueChanged += Changed;
            }
            public override void InitState() => Listen();
            public override void UpdateWidget(AnimatedBuilder oldWidget) => Listen();
            public override void Dispose() { if (listening != null) listening.OnValueChanged -= Changed; }
            public override Widget Build(BuildContext ctx) => Widget.Builder(ctx);
        }
    }

    /// <summary>Text whose colour eases to a new style's colour over the duration.</summary>
    public class AnimatedText : StatefulWidget
    {
        internal readonly string Text;
        internal readonly TextStyle Style;
        internal readonly TimeSpan Duration;
        internal readonly Curve Curve;
        public AnimatedText(string text, TextStyle style, TimeSpan duration, Curve curve) { Text = text; Style = style; Duration = duration; Curve = curve; }
        public override State CreateState() => new AnimatedTextState();

        class AnimatedTextState : State<AnimatedText>
        {
            AnimationController ctl;
            Vector4 from;
            public override void InitState()
            {
                ctl = new AnimationController(Widget.Duration, ((Element)Element).Owner.GetTickerProvider());
                ctl.OnValueChanged += _ => SetState(null);
                from = Widget.Style.Color;
            }
            Vector4 Shown => Vector4.Lerp(from, Widget.Style.Color, (float)Widget.Curve.Transform(ctl.Value));
            public override void UpdateWidget(AnimatedText oldWidget)
            {
                if (oldWidget.Style.Color == Widget.Style.Color) return;
                from = Vector4.Lerp(from, oldWidget.Style.Color, (float)Widget.Curve.Transform(ctl.Value));
                ctl.Duration = Widget.Duration;
                ctl.Reset();
                ctl.Forward();
            }
            public override void Dispose() => ctl.Dispose();
            public override Widget Build(BuildContext ctx) => new Text(Widget.Text, Widget.Style.WithColor(Shown));
        }
    }
}
