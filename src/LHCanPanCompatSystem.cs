/*
 * Patches the jewelry add-on's panning block so extra work runs after its OnLoaded, on whichever
 * side loads this system. Start does nothing unless that add-on is enabled. It then resolves the
 * block type, its load and drop-table methods and two fields by reflection, and stores them in
 * statics for the static postfix. If anything is missing, it logs one warning and patches nothing.
 * Dispose removes the patch and resets the statics and counters.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LorlaRia;

// Улучшения C&N Jewelry: промывка свежевыкопанных сырцов. Постфикс к CANBlockPan.OnLoaded,
// работает с дроп-таблицей промывки (dropsBySourceMat, BuildDropTable) и подсказками
// взаимодействий (interactions).
// Постфикс с Priority.Last после advancedgeology, режим как у LHWorldCommandSystem: патчится
// только то, что реально есть в dll (Probe); другая версия C&N — один Warning, работа AG не страдает.
public partial class LHCanPanCompatSystem : ModSystem
{
    private const string HarmonyId = "lorlaria.canpan";
    private const string PanType = "canjewelry.src.blocks.CANBlockPan";
    private const string InteractionsCacheKey = "canjewelry:panInteractions";

    private static FieldInfo dropsField;        // Dictionary dropsBySourceMat
    private static FieldInfo interactionsField; // WorldInteraction[] interactions
    private static MethodInfo buildMethod;      // BuildDropTable(ICoreAPI)
    /// <summary>
    /// These are reset to zero in Dispose, so counting starts again in each session.
    /// </summary>
    private static int loggedServer, loggedClient, warned;

    private Harmony harmony;

    public override double ExecuteOrder() => 0;

    public static string Probe(out MethodInfo target, out MethodInfo build, out FieldInfo drops, out FieldInfo interactions)
    {
        var panType = AccessTools.TypeByName(PanType);
        target = panType == null ? null : AccessTools.Method(panType, "OnLoaded", new[] { typeof(ICoreAPI) });
        build = panType == null ? null : AccessTools.Method(panType, "BuildDropTable", new[] { typeof(ICoreAPI) });
        drops = panType == null ? null : AccessTools.Field(panType, "dropsBySourceMat");
        interactions = panType == null ? null : AccessTools.Field(panType, "interactions");
        if (panType == null) return "нет canjewelry.src.blocks.CANBlockPan";
        if (target == null) return "CANBlockPan без OnLoaded(ICoreAPI)";
        if (build == null) return "CANBlockPan без BuildDropTable(ICoreAPI)";
        // The check only requires the non-generic IDictionary, so the table can be read without
        // knowing its key and value types.
        if (drops == null || !typeof(IDictionary).IsAssignableFrom(drops.FieldType)) return "CANBlockPan без словаря dropsBySourceMat";
        if (interactions == null || interactions.FieldType != typeof(WorldInteraction[])) return "CANBlockPan без WorldInteraction[] interactions";
        return null;
    }

    public override void Start(ICoreAPI api)
    {
        // canjewelry в списке зависимостей лоадера всего лишь suggested — без него этот код не нужен.
        if (!api.ModLoader.IsModEnabled("canjewelry")) return;
        try
        {
            // Probe writes the three statics directly, and a failure returns before any Harmony
            // instance exists, so Dispose then has nothing to unpatch.
            string skip = Probe(out var target, out buildMethod, out dropsField, out interactionsField);
            if (skip != null)
            {
                api.Logger.Warning("[lorlaria] промывка C&N Jewelry: {0} — патч не поставлен (другая версия canjewelry?)", skip);
                return;
            }
            harmony = new Harmony(HarmonyId);
            // Priority.Last together with the after list puts this postfix behind the other
            // OnLoaded postfixes, including the one registered under the listed Harmony id.
            harmony.Patch(target, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(LHCanPanCompatSystem), nameof(AfterPanLoaded))) { priority = Priority.Last, after = new[] { "advancedgeology" } });
        }
        catch (Exception e)
        {
            api.Logger.Error("[lorlaria] патч промывки C&N Jewelry не лёг: {0}", e);
        }
    }

    public override void Dispose()
    {
        try { harmony?.UnpatchAll(HarmonyId); }
        catch { /* выгрузка Harmony не должна валить остальное */ }
        harmony = null;
        interactionsField = dropsField = null;
        buildMethod = null;
        warned = loggedClient = loggedServer = 0;
    }
}
