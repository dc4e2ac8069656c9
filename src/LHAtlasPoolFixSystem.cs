/*
 * Grows the chunk renderer's per-pass arrays of mesh pools whenever the block texture atlas gains
 * pages, right before the game's page-adding method runs. On client start, Probe looks up the
 * renderer type, the method and the pool field by reflection. A Harmony prefix is attached only if
 * all three exist with the expected types. The field is kept in a static so the static prefix can
 * read it from any renderer instance. Dispose removes the patch and resets the shared statics,
 * including the one-time warning flag.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LorlaRia;

// Запас страниц атласа блоков. ChunkRenderer держит массивы пулов MeshDataPoolManager[pass][page] с
// ограниченным запасом страниц, а новые страницы атласа добавляются накопительно; страница за краем массива
// индексирует за массивом, и клиент падает при первой же операции чанка на ней. Лечим префиксом к
// RuntimeAddBlockTextureAtlas: когда страниц больше, чем мест в массиве пулов, увеличиваем каждый массив
// до числа страниц + 3 — столько же, сколько ванильный запас.
// Массив живёт в полях пулов чанка, место в памяти пренебрежимо. Клиентская сторона, одинакова для всех.
public class LHAtlasPoolFixSystem : ModSystem
{
    private const string HarmonyId = "lorlaria.atlaspools";

    /// <summary>
    /// These are static because the Harmony prefix is static and has no other way to reach the API
    /// or the field; StartClientSide sets them and Dispose clears them.
    /// </summary>
    private static ICoreClientAPI capi;
    private static FieldInfo poolsField;
    private static bool warnedNoPools;

    private Harmony harmony;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    // Перед всеми остальными модами, их init выделяет страницы поверх нашего увеличенного массива.
    public override double ExecuteOrder() => 0;

    // Тип, метод и поле — и причина, если чего-то из них нет и патч ставить нельзя.
    public static string Probe(out MethodInfo target, out FieldInfo pools)
    {
        // All lookups run before any check, so the returned text names the first thing missing;
        // null means the patch can go in.
        var renderer = AccessTools.TypeByName("Vintagestory.Client.NoObf.ChunkRenderer");
        target = renderer == null ? null : AccessTools.Method(renderer, "RuntimeAddBlockTextureAtlas", new[] { typeof(int[]) });
        pools = renderer == null ? null : AccessTools.Field(renderer, "poolsByRenderPass");
        if (renderer == null) return "ChunkRenderer не найден";
        if (target == null) return "ChunkRenderer без RuntimeAddBlockTextureAtlas(int[])";
        if (pools == null) return "ChunkRenderer без poolsByRenderPass";
        // The prefix casts the value to MeshDataPoolManager[][], so any other field type is
        // refused here.
        if (pools.FieldType != typeof(MeshDataPoolManager[][])) return "ChunkRenderer с другим типом poolsByRenderPass";
        return null;
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        harmony = new Harmony(HarmonyId);
        try
        {
            string skip = Probe(out MethodInfo target, out poolsField);
            if (skip != null)
            {
                // Запас не поставлен — расширение будет молчать, и мод с лишней страницей может уронить
                // клиент. Видно и в лог.
                api.Logger.Warning("[lorlaria] запас страниц атласа блоков: {0} — патч не поставлен (другая версия игры?); при 4+ новых страницах атласа клиент может упасть", skip);
                poolsField = null;
                return;
            }
            // The prefix returns void, so the original body always runs after it, by which point
            // the arrays are already resized.
            harmony.Patch(target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(LHAtlasPoolFixSystem), nameof(AddAtlasPrefix))));
        }
        catch (Exception e)
        {
            api.Logger.Error("[lorlaria] патч запаса страниц атласа блоков не лёг: {0}", e);
        }
    }

    public override void Dispose()
    {
        try { harmony?.UnpatchAll(HarmonyId); } catch { }
        harmony = null;
        capi = null;
        poolsField = null;
        warnedNoPools = false;
    }

    /// <summary>
    /// __instance is the renderer being called, and textureIds is the patched method's int[]
    /// argument.
    /// </summary>
    private static void AddAtlasPrefix(object __instance, int[] textureIds)
    {
        // Exceptions are logged and swallowed so the original method still runs.
        try
        {
            if (textureIds == null) return;
            // The as-cast yields null both for an unset field and for an unexpected value; either
            // way one warning is logged and later calls stay silent.
            var pools = poolsField?.GetValue(__instance) as MeshDataPoolManager[][];
            if (pools == null)
            {
                if (!warnedNoPools)
                {
                    warnedNoPools = true;
                    capi?.Logger.Warning("[lorlaria] запас страниц атласа блоков: пулы ChunkRenderer не прочитались — расширение отключено");
                }
                return;
            }
            // Null rows and rows that are already long enough are skipped. For example, with 6
            // page ids a 5-slot row becomes a 9-slot copy whose new slots are null.
            int need = textureIds.Length;
            bool grew = false;
            for (int pass = 0; pass < pools.Length; pass++)
            {
                var row = pools[pass];
                if (row == null || row.Length >= need) continue;
                Array.Resize(ref row, need + 3);
                // Array.Resize creates a new array, so it must be stored back or the renderer
                // keeps the old one.
                pools[pass] = row;
                grew = true;
            }
            if (grew)
            {
                capi?.Logger.Notification(
                    "[lorlaria] атлас блоков: страниц стало {0} — пулы отрисовки чанков расширены (ванильный запас — 3 новые страницы)",
                    need);
            }
        }
        catch (Exception e)
        {
            capi?.Logger.Error("[lorlaria] запас страниц атласа блоков: {0}", e);
        }
    }
}
