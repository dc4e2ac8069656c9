/*
 * Keeps the UI's shared animation durations as TimeSpan constants, so hover, press, screen switch,
 * opening and the stat-strip bar fill each use one timing everywhere.
 */
using System;
using Gui.Widgets.Painting;

namespace LorlaRia.Ui;

// Shared animation durations.
public static class Dur
{
    public static readonly TimeSpan Hover = TimeSpan.FromMilliseconds(130);
    public static readonly TimeSpan Press = TimeSpan.FromMilliseconds(80);
    public static readonly TimeSpan Switch = TimeSpan.FromMilliseconds(240);
    public static readonly TimeSpan Open = TimeSpan.FromMilliseconds(300);

    // The stat-strip bar fill.
    public static readonly TimeSpan Fill = TimeSpan.FromMilliseconds(320);
}
