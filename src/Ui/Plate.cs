/*
 * Describes the plate button as an immutable StatefulWidget: constructor arguments are copied into
 * public readonly fields for PlateState to read, and CreateState supplies a fresh PlateState.
 */
using System;
using Gui.Core;
using Gui.Core.Framework;
using Gui.Rendering;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;

namespace LorlaRia.Ui;

// The flat plate: the button / input widget. Its state (hover, press, colour) lives in PlateState.
public sealed class Plate(string? label = null, Action? onTap = null, bool enabled = true, string? reason = null, string? hint = null,
    float minWidth = 0f, float height = 34f, float fontSize = 15f, bool accent = false, Widget? child = null, bool ghost = false,
    Key? key = null) : StatefulWidget(key)
{
    /// <summary>
    /// All fields are fixed once built, so changing a label or flag means building a new Plate.
    /// </summary>
    public readonly string? Label = label;
    public readonly Widget? Child = child;
    public readonly Action? OnTap = onTap;
    public readonly bool Enabled = enabled;
    public readonly string? Reason = reason;
    public readonly string? Hint = hint;
    public readonly float MinWidth = minWidth;
    /// <summary>
    /// The defaults give a 34-high plate with font size 15 and no minimum width.
    /// </summary>
    public readonly float Height = height;
    public readonly float FontSize = fontSize;
    public readonly bool Accent = accent;
    public readonly bool Ghost = ghost;
    // A destructive action: the plate uses the danger look.
    public bool Danger { get; init; }

    public override State CreateState() => new PlateState();
}
