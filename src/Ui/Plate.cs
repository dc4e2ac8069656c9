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
public sealed partial class Plate(string? label = null, Action? onTap = null, bool enabled = true, string? reason = null, string? hint = null,
    float minWidth = 0f, float height = 34f, float fontSize = 15f, bool accent = false, Widget? child = null, bool ghost = false,
    Key? key = null) : StatefulWidget(key)
{
    /// <summary>
    /// All fields are fixed once built, so changing a label or flag means building a new Plate.
    /// </summary>
    public readonly string? Label = label;
    /// <summary>
    /// When set, this replaces the label text entirely, takes no computed color, and gets padding
    /// 8.
    /// </summary>
    public readonly Widget? Child = child;
    public readonly Action? OnTap = onTap;
    public readonly bool Enabled = enabled;
    /// <summary>
    /// Tooltip shown instead of Hint while the plate is disabled; when null, a disabled plate falls
    /// back to Hint.
    /// </summary>
    public readonly string? Reason = reason;
    public readonly string? Hint = hint;
    /// <summary>
    /// Zero or less leaves the width to the content; a positive value becomes a lower bound through
    /// ConstrainedBox, with no upper bound.
    /// </summary>
    public readonly float MinWidth = minWidth;
    /// <summary>
    /// The defaults give a 34-high plate with font size 15 and no minimum width.
    /// </summary>
    public readonly float Height = height;
    public readonly float FontSize = fontSize;
    public readonly bool Accent = accent;
    /// <summary>
    /// A ghost plate draws no plate surface unless it is hovered or pressed while enabled, and it
    /// uses the tightest padding.
    /// </summary>
    public readonly bool Ghost = ghost;
    // A destructive action: the plate uses the danger look.
    /// <summary>
    /// Init-only, so it is set with an object initializer; when choosing the look it ranks below
    /// press, hover and Accent.
    /// </summary>
    public bool Danger { get; init; }

    public override State CreateState() => new PlateState();
}
