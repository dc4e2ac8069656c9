/*
 * Factory methods that turn short calls into widget trees: text and gaps, padding, rows and
 * columns, recessed wells, rules, tinted seals, status tags, parchment pages, brass headings,
 * inventory slots and grids, and tooltips. Each call builds new widgets and keeps no state between
 * calls. The row and column helpers drop null children first, so callers can pass conditional
 * entries inline.
 */
using System;
using Gui.Core;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Overlay;
using OpenTK.Mathematics;
using Vintagestory.API.Common;
using GuiWidget = Gui.Widgets.Framework.Widget;

namespace LorlaRia.Ui;

// Thin helpers so the document files read as structure rather than boilerplate.
public static class W
{
    /// <summary>
    /// A null string shows as empty text rather than failing.
    /// </summary>
    public static GuiWidget Txt(string? s, TextStyle st) => new Text(s ?? "", st);

    /// <summary>
    /// Gap is vertical space and HGap horizontal, each a SizedBox with only one side set.
    /// </summary>
    public static GuiWidget Gap(float h) => new SizedBox(height: h);

    public static GuiWidget HGap(float w) => new SizedBox(width: w);

    public static GuiWidget Pad(float all, GuiWidget child) => new Padding(EdgeInsets.All(all), child);

    public static GuiWidget Pad(EdgeInsets e, GuiWidget child) => new Padding(e, child);

    public static GuiWidget Box(float? w, float? h, GuiWidget? child = null) => new SizedBox(w, h, child);

    public static GuiWidget Mid(GuiWidget child) => new Center(child);

    // A row that takes natural width: the hug idiom, so pills size to what they hold.
    public static GuiWidget Hug(GuiWidget child) =>
        new Row(0f, MainAxisAlignment.Center, CrossAxisAlignment.Center, children: new[] { child });

    /// <summary>
    /// Col and ColC differ only in cross alignment, and both filter nulls through Clean.
    /// </summary>
    public static GuiWidget Col(float spacing, params GuiWidget[] children) =>
        new Column(spacing, children: Clean(children));

    public static GuiWidget ColC(float spacing, params GuiWidget[] children) =>
        new Column(spacing, crossAlignment: CrossAxisAlignment.Center, children: Clean(children));

    public static GuiWidget Row(float spacing, params GuiWidget[] children) =>
        new Row(spacing, crossAlignment: CrossAxisAlignment.Center, children: Clean(children));

    public static GuiWidget RowTop(float spacing, params GuiWidget[] children) =>
        new Row(spacing, crossAlignment: CrossAxisAlignment.Start, children: Clean(children));

    /// <summary>
    /// Returns a new array of the non-null entries in their original order: [a, null, b] gives [a,
    /// b].
    /// </summary>
    static GuiWidget[] Clean(GuiWidget?[] ws)
    {
        return Array.FindAll(ws, w => w is not null)!;
    }

    // A recessed inner surface: the metal well and its track.
    public static GuiWidget Well(GuiWidget child, float pad = 6f, float? width = null, float? height = null)
        => new Surface(Looks.Well, new Padding(EdgeInsets.All(pad), child), width: width, height: height);

    // A faint parchment rule.
    public static GuiWidget Rule(float? width = null)
        => new SizedBox(width: width, height: 6f, child:
            new Center(child: new SizedBox(width: width, height: 1f, child:
                new Container(new() { Color = Pal.A(Pal.Parchment, .14f) }))));

    // The seal, tinted to its status colour.
    public static GuiWidget Seal(Vector4 tint, float size = 12f) =>
        new PixelImage(Kit.Tex("seal"), size, size, tint);

    // A status tag: recessed ink plate with a status outline.
    public static GuiWidget Tag(string s, bool bad = false, bool off = false)
        => new Surface(bad ? Looks.TagBad : off ? Looks.TagOff : Looks.Tag,
            child: new Padding(EdgeInsets.Only(5, 1, 5, 0), new Text(s ?? "", T.Label(13, bad ? Pal.Danger : off ? Pal.Muted : Pal.Dark.Parchment))));

    // Forms and menus sit on parchment.
    public static GuiWidget Page(GuiWidget child, float? width = null, float pad = 12f)
        => new Surface(Looks.Page, new Padding(EdgeInsets.All(pad), child), width: width);

    public static GuiWidget Caps(string s, Vector4? col = null)
        => new Text(s ?? "", T.Label(14, col));

    // A brass heading: width null hugs its text; else it takes exactly that width.
    public static GuiWidget Plank(string s, float? width = null)
    {
        // Both branches draw the same text, and a fixed width only wraps it in a SizedBox of
        // exactly that width.
        if (width is null) return Txt(s, T.Strong(14, Pal.Brass));
        return new SizedBox(width: width, child: Txt(s, T.Strong(14, Pal.Brass)));
    }

    // Inventory slots.
    public static GuiWidget Slot(ItemSlot slot, SlotController ctl, IInventory? outer = null, float size = 48f)
    {
        // The with expression copies the theme's slot style with only Size changed and leaves the
        // shared theme as it was.
        var style = Kit.Theme.ItemSlotStyle with { Size = size };
        return new Surface(Looks.Slot,
            new Padding(EdgeInsets.All(2f), new FlatItemSlot(slot, ctl, style, outer: outer)));
    }

    public static GuiWidget Grid(System.Collections.Generic.IList<ItemSlot> list, int cols, SlotController ctl, IInventory? outer = null, float size = 48f)
    {
        var rows = new System.Collections.Generic.List<GuiWidget>();
        // Chunks the list into rows of cols slots: 10 slots with cols 4 give rows of 4, 4 and 2.
        for (int i = 0; i < list.Count; i += cols)
        {
            var cells = new System.Collections.Generic.List<GuiWidget>();
            // A null entry is skipped rather than left as a gap, so the slots after it in that row
            // shift left.
            for (int j = i; j < Math.Min(list.Count, i + cols); j++)
                if (list[j] is not null) cells.Add(Slot(list[j], ctl, outer, size));
            // Cells are spaced 4 apart within a row, and rows 4 apart in the column.
            rows.Add(new Row(4f, crossAlignment: CrossAxisAlignment.Start, children: cells));
        }
        return new Column(4f, children: rows);
    }

    // Anything that wants hover documentation wraps itself in the Tooltip overlay.
    public static GuiWidget Tip(GuiWidget child, string? text)
    {
        // Null or empty text returns the child unwrapped, so callers can pass an optional
        // description without checking it.
        if (string.IsNullOrEmpty(text)) return child;
        // The tip body is padded, width-constrained text on the Tip look, shown after a
        // 350-millisecond hover delay.
        return new Tooltip(child,
            new Surface(Looks.Tip,
                child: new Padding(EdgeInsets.Symmetric(6, 10),
                    new ConstrainedBox(new Gui.Widgets.Framework.LayoutConstraints(0f, 320f),
                        new Text(text, T.Body(14, Pal.Dark.Parchment))))),
            showDelay: TimeSpan.FromMilliseconds(350));
    }
}
