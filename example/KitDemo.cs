// The widget kit's short example: a small window and a block window built from the kit's widgets,
// as a plugin of the family would build its own.
using System;
using System.Linq;
using Cairo;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using LorlaRia.Ui;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

/// <summary>
/// A plain dialog built from kit widgets. Body hands Live a lambda rather than a finished tree, so
/// each time that lambda runs it reads the current presses, sealedCount, speed and volume.
/// </summary>
sealed class KitDemo : LhDialog
{
    static readonly string[] Speeds = { "Slow", "Even", "Fast" };
    readonly Poke poke = new();
    /// <summary>
    /// Drawn once per dialog when the field is initialised: a 32 by 32 bitmap with a light disc of
    /// radius 13 and a dark disc of radius 6, both centred at (16, 16).
    /// </summary>
    readonly SKBitmap badge = CairoBitmap.Render(32, 32, ctx =>
    {
        ctx.SetSourceRGB(0.86, 0.75, 0.53);
        ctx.Arc(16, 16, 13, 0, 2 * Math.PI);
        ctx.Fill();
        ctx.SetSourceRGB(0.11, 0.07, 0.04);
        ctx.Arc(16, 16, 6, 0, 2 * Math.PI);
        ctx.Fill();
    });
    /// <summary>
    /// speed indexes Speeds and starts at 1, which is "Even". It stays in 0..2 because the stepper
    /// only ever changes it modulo 3.
    /// </summary>
    int presses, speed = 1, sealedCount;
    float volume = 0.4f;

    public KitDemo(ICoreClientAPI capi) : base(capi) { }

    protected override string Title => "Workbench";

    /// <summary>
    /// Places the window 40 units from the left edge and centres it vertically. For example, a
    /// 1080-high screen and a 300-high window give y = (1080 - 300) / 2 = 390.
    /// </summary>
    protected override Vector2? FirstPos(Vector2 screen, Vector2 size) => new Vector2(40, (screen.Y - size.Y) / 2);

    /// <summary>
    /// The edit runs before poke fires, so anything that reacts to poke already sees the new value.
    /// </summary>
    void Changed(Action change) { change(); poke.Fire(); }

    /// <summary>
    /// The stepper's first action adds 2 instead of subtracting 1, so the modulo never sees a
    /// negative number: 0 becomes (0 + 2) % 3 = 2, and the second action takes 2 to (2 + 1) % 3 =
    /// 0.
    /// </summary>
    protected override Widget Body() => new Live(() => W.Col(10,
        W.Row(8, W.Seal(Pal.Good, 12), W.Tag("ready"), W.Tag("worn", bad: true), new PixelImage(badge, 32, 32)),
        W.Txt($"Pressed {presses}, sealed {sealedCount}", T.Body()),
        W.Row(8, new Plate("Press", () => Changed(() => presses++)), new Plate("Locked", null, enabled: false, reason: "Needs a key")),
        new HoldPlate("Hold to seal", () => Changed(() => sealedCount++), holdMs: 600),
        new Stepper(Speeds[speed], () => Changed(() => speed = (speed + 2) % 3), () => Changed(() => speed = (speed + 1) % 3)),
        new TubeSlider(volume, 0, 1, v => Changed(() => volume = v), 220),
        new ScrollWell(W.Col(4, Enumerable.Range(1, 12).Select(i => W.Txt("Entry " + i, T.Body(14))).ToArray()), 220, 80)), 250, poke);
}

sealed class ChestDemo : LhBlockDialog
{
    readonly InventoryBase inv;
    public ChestDemo(BlockPos pos, InventoryBase inv, ICoreClientAPI capi) : base(pos, inv, capi) { this.inv = inv; }
    protected override string Title => "Chest";
    /// <summary>
    /// Lists the slots by id from 0 to Count - 1, so the grid follows the inventory's own order.
    /// The example's 8-slot chest gives eight entries.
    /// </summary>
    protected override Widget Body() => W.Grid(Enumerable.Range(0, inv.Count).Select(i => inv[i]).ToList(), 4, new SlotController(), inv);
}
