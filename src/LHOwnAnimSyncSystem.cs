/*
 * Stops server animation updates from overriding animations that the local client drives itself
 * for its own player. Other parts of the code register animation code families through Register.
 * Harmony patches PlayerAnimationManager.onReceivedServerAnimation with ReceivePrefix. The prefix
 * checks with ClientOwned whether an incoming animation belongs to a registered family and, if so,
 * drops it for the local player's own managers only.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LorlaRia
{
    public class LHOwnAnimSyncSystem : ModSystem
    {
        const string HarmonyId = "lorlaria.ownanims";

        /// <summary>
        /// Register always swaps in a fresh array and never changes the current one, so ClientOwned
        /// can loop over it without taking the lock.
        /// </summary>
        static string[] Families = Array.Empty<string>();

        /// <summary>
        /// Merges case-insensitively with the families already registered and skips null or empty
        /// entries, so duplicates collapse. The resulting order is whatever the HashSet yields.
        /// </summary>
        public static void Register(params string[] families)
        {
            lock (typeof(LHOwnAnimSyncSystem))
            {
                var set = new HashSet<string>(Families, StringComparer.OrdinalIgnoreCase);
                foreach (var f in families) if (!string.IsNullOrEmpty(f)) set.Add(f);
                var arr = new string[set.Count];
                set.CopyTo(arr);
                Families = arr;
            }
        }

        static ICoreClientAPI capi;
        Harmony harmony;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public static MethodInfo Probe()
            => AccessTools.Method(typeof(PlayerAnimationManager), "onReceivedServerAnimation",
                new[] { typeof(AnimationMetaData) });

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            harmony = new Harmony(HarmonyId);
            try
            {
                var target = Probe();
                if (target == null)
                {
                    api.Logger.Warning("[lorlaria] анимации своего игрока: метод onReceivedServerAnimation не найден");
                    return;
                }
                harmony.Patch(target, prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(LHOwnAnimSyncSystem), nameof(ReceivePrefix))));
            }
            catch (Exception e)
            {
                api.Logger.Error("[lorlaria] патч анимаций своего игрока не лёг: {0}", e);
            }
        }

        public override void Dispose()
        {
            try { harmony?.UnpatchAll(HarmonyId); } catch { }
            harmony = null;
            capi = null;
        }


        /// <summary>
        /// Returning false skips the original handler. That only happens when the manager is the
        /// local player's third-person or self first-person one and either the Animation or the
        /// Code is client-owned. Missing context or any exception lets the original run.
        /// </summary>
        static bool ReceivePrefix(PlayerAnimationManager __instance, AnimationMetaData animmetadata)
        {
            try
            {
                var me = capi?.World?.Player?.Entity;
                if (me == null || animmetadata == null) return true;
                if (!ReferenceEquals(__instance, me.TpAnimManager)
                    && !ReferenceEquals(__instance, me.SelfFpAnimManager)) return true;
                return !ClientOwned(animmetadata.Animation) && !ClientOwned(animmetadata.Code);
            }
            catch { return true; }
        }

        /// <summary>
        /// A code matches a family when it is equal to it or continues with '-' right after it,
        /// case-insensitively. With family "lhsit", "LHSit" and "lhsit-down" match, but "lhsitting"
        /// does not. Codes not starting with "lh" are rejected before the loop runs.
        /// </summary>
        public static bool ClientOwned(string code)
        {
            if (string.IsNullOrEmpty(code) || !code.StartsWith("lh", StringComparison.OrdinalIgnoreCase))
                return false;
            foreach (var family in Families)
                if (code.Length == family.Length
                    ? code.Equals(family, StringComparison.OrdinalIgnoreCase)
                    : code.Length > family.Length && code[family.Length] == '-'
                      && code.StartsWith(family, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
