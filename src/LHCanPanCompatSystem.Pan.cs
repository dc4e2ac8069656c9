/*
 * The postfix half of the jewelry pan compat. After CANBlockPan.OnLoaded it makes sure the pan has a
 * drop table, building it when OnLoaded left it missing or empty. On the client it rebuilds the pan's
 * interaction hints so that the hint for adding material shows a stack of every block whose code
 * matches a source-material pattern of the table; that list is built once and shared by all pans
 * through the API's object cache. Each side logs the table's size once, and a failure is warned
 * about once and leaves the pan as OnLoaded left it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LorlaRia;

public partial class LHCanPanCompatSystem
{
    // Постфикс к CANBlockPan.OnLoaded: дроп-таблица промывки и подсказка «положить сырец» со всеми
    // подходящими блоками. Поля пана пишутся только в конце, так что сбой оставляет его как есть.
    private static void AfterPanLoaded(Block __instance, ICoreAPI api)
    {
        object drops0 = null;
        try
        {
            drops0 = dropsField.GetValue(__instance);
            var drops = drops0 as IDictionary;
            if (drops == null || drops.Count == 0)
            {
                buildMethod.Invoke(__instance, new object[] { api });
                drops = dropsField.GetValue(__instance) as IDictionary;
            }
            int count = drops?.Count ?? 0;

            if (api.Side == EnumAppSide.Client)
            {
                // Every pan shares one hint list: the blocks do not change after loading.
                if (!api.ObjectCache.TryGetValue(InteractionsCacheKey, out object cached) || cached is not ItemStack[] stacks)
                {
                    var patterns = drops?.Keys.Cast<object>().Select(k => k.ToString()).ToList() ?? new List<string>();
                    stacks = api.World.Blocks
                        .Where(b => b?.Code != null && patterns.Any(p => CodeMatches(p, b.Code)))
                        .Select(b => new ItemStack(b))
                        .ToArray();
                    api.ObjectCache[InteractionsCacheKey] = stacks;
                }
                var old = interactionsField.GetValue(__instance) as WorldInteraction[] ?? Array.Empty<WorldInteraction>();
                var add = old.FirstOrDefault(i => i?.ActionLangCode?.EndsWith("addmaterial") == true);
                var hint = new WorldInteraction
                {
                    ActionLangCode = add?.ActionLangCode ?? "heldhelp-addmaterial",
                    MouseButton = add?.MouseButton ?? EnumMouseButton.Left,
                    Itemstacks = stacks,
                };
                interactionsField.SetValue(__instance, add == null ? old.Prepend(hint).ToArray() : old.Select(i => i == add ? hint : i).ToArray());
            }

            if (api.Side == EnumAppSide.Server ? loggedServer++ == 0 : loggedClient++ == 0)
                api.Logger.Notification("[lorlaria] промывка C&N Jewelry: в дроп-таблице {0} материалов", count);
        }
        catch (Exception e)
        {
            // BuildDropTable may have written part of a table before it threw.
            try { dropsField?.SetValue(__instance, drops0); } catch { }
            if (warned++ == 0)
                api?.Logger.Warning("[lorlaria] промывка C&N Jewelry: постфикс не сработал: {0}", e.InnerException?.Message ?? e.Message);
        }
    }

    // Код-шаблон дроп-таблицы («game:sand-*») против кода блока; без домена — домен game.
    private static bool CodeMatches(string pattern, AssetLocation code)
    {
        if (!pattern.Contains(':')) pattern = "game:" + pattern;
        return Regex.IsMatch(code.ToString(), "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
    }
}
