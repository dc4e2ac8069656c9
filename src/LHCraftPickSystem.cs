/*
 * Replaces the crafting grid's recipe search so that a player can pick one of several grid recipes
 * that match the current layout with different outputs. FindPrefix gathers the candidates into a
 * per-inventory State. The client tick shows a small picker under the output slot, and its arrows
 * call Step. Step applies the choice locally through Choose and sends a CraftPickPacket, so the
 * server handler runs Choose on that player's own grid. Probe must fill the static reflection
 * members before the patch or Choose can work. The remaining helpers read entity attribute keys,
 * set timed stats, wrap timer callbacks with throttled error logging and optional profiling, and
 * log which bridge delegates are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace LorlaRia
{
    /// <summary>
    /// Выбор рецепта в сетке крафта, когда одной раскладке подходят несколько рецептов с разными
    /// результатами. Поиск рецепта (InventoryCraftingGrid.FindMatchingRecipe) подменён: кандидаты —
    /// рецепты, в которые входят лежащие в сетке предметы; сперва рецепты с формой, затем бесформенные,
    /// совпадающие по результату отбрасываются. Под слотом результата — строка «N/M · имя» со стрелками.
    /// Выбор хранится по инвентарю и уходит серверу пакетом. При любом сбое поиска идёт ванильный код.
    /// </summary>
    public class LHCraftPickSystem : ModSystem
    {
        /// <summary>
        /// Used as the Harmony owner id, to detect an existing patch, and as the profiling name of
        /// the client tick.
        /// </summary>
        private const string HarmonyId = "lorlaria.craftpick";

        /// <summary>
        /// Registered on both sides in Start, so the client GetChannel and the server handler
        /// resolve the same channel.
        /// </summary>
        private const string Channel = "lorlaria-craftpick";

        /// <summary>
        /// Reflection handles filled by Probe; they stay null until Probe runs, and a failed lookup
        /// leaves its own handle null.
        /// </summary>
        private static FieldInfo fSlots;
        private static FieldInfo fGridSize;
        private static FieldInfo fMatching;
        private static FieldInfo fPlayerUid;
        /// <summary>
        /// mFind is the search method itself; Choose reinvokes it, and through the patch that lands
        /// in FindPrefix.
        /// </summary>
        private static MethodInfo mFoundMatch;
        private static MethodInfo mFind;
        /// <summary>
        /// Process-wide flag, so the fallback warning is logged once in total, not once per grid or
        /// per call.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// A non-null value makes Start return before patching again on the same instance.
        /// </summary>
        private HarmonyLib.Harmony harmony;
        private ICoreClientAPI capi;
        private IClientNetworkChannel cch;
        private GuiDialogCraftPick dlg;
        /// <summary>
        /// Id of the client tick listener; 0 means none is registered.
        /// </summary>
        private long tick;

        /// <summary>
        /// Sorts after LorlaRiaSystem (0.01).
        /// </summary>
        public override double ExecuteOrder() { return 0.02; }

        /// <summary>Ищет нужные члены сетки крафта; null — всё найдено, иначе причина.</summary>
        public static string Probe(out MethodInfo target)
        {
            // Every later grid lookup short-circuits to null when this type is missing, so the
            // checks below report the first cause that applies.
            Type grid = AccessTools.TypeByName("Vintagestory.Common.InventoryCraftingGrid");
            target = grid == null ? null : AccessTools.Method(grid, "FindMatchingRecipe");
            fSlots = grid == null ? null : AccessTools.Field(grid, "slots");
            fGridSize = grid == null ? null : AccessTools.Field(grid, "GridSize");
            fMatching = grid == null ? null : AccessTools.Field(grid, "MatchingRecipe");
            // Looked up on InventoryBasePlayer independently of the grid type, because FindPrefix
            // reads the owner uid from this base field.
            fPlayerUid = AccessTools.Field(typeof(InventoryBasePlayer), "playerUID");
            mFoundMatch = grid == null ? null : AccessTools.Method(grid, "FoundMatch");
            // Kept apart from the out parameter so Choose can rerun the search later.
            mFind = target;

            if (grid == null) return "InventoryCraftingGrid не найден";
            if (target == null) return "нет FindMatchingRecipe";
            if (fSlots == null || fGridSize == null || fMatching == null) return "нет полей slots/GridSize/MatchingRecipe";
            if (mFoundMatch == null) return "нет FoundMatch";
            if (fPlayerUid == null) return "нет InventoryBasePlayer.playerUID";
            return null;
        }

        public override void Start(ICoreAPI api)
        {
            // Runs before the early return and the patch attempt, so packets can still be
            // registered even when the patch is not applied.
            api.Network.RegisterChannel(Channel).RegisterMessageType<CraftPickPacket>();
            if (harmony != null) return;

            harmony = new HarmonyLib.Harmony(HarmonyId);
            try
            {
                string why = Probe(out MethodInfo target);
                if (why != null)
                {
                    api.Logger.Warning("[lorlaria] выбор рецепта: {0} — патч не поставлен (другая версия игры?)", why);
                    return;
                }

                // Skips patching when a patch with this owner id already sits on the method, which
                // would otherwise make FindPrefix run twice.
                if (HarmonyLib.Harmony.GetPatchInfo(target)?.Owners?.Contains(HarmonyId) ?? false) return;

                // Installed as a prefix: when FindPrefix returns false, the original search is
                // skipped.
                harmony.Patch(target, new HarmonyMethod(AccessTools.Method(typeof(LHCraftPickSystem), nameof(FindPrefix))));
            }
            catch (Exception e)
            {
                api.Logger.Error("[lorlaria] патч выбора рецепта не лёг: {0}", e);
            }
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            // The packet touches only the sender's own "craftinggrid" inventory, so one player
            // cannot change another player's choice.
            api.Network.GetChannel(Channel).SetMessageHandler<CraftPickPacket>((sp, p) =>
            {
                var inv = sp?.InventoryManager?.GetOwnInventory("craftinggrid") as InventoryBase;
                if (inv == null || p == null) return;
                // The server stores the same key and reruns its own search, so the server-side
                // output follows the client's pick.
                Choose(inv, p.Key);
            });
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            cch = api.Network.GetChannel(Channel);
            // Polls every 100 ms; the LHTicks wrapper keeps a thrown exception from escaping the
            // listener and logs it at most once a minute.
            tick = api.Event.RegisterGameTickListener(LHTicks.W(HarmonyId, _ => ClientTick()), 100);
        }

        public override void Dispose()
        {
            // Each teardown step has its own try, so a failure in one still lets the others run.
            try
            {
                if (capi != null && tick != 0L) capi.Event.UnregisterGameTickListener(tick);
            }
            catch { }

            try { dlg?.TryClose(); }
            catch { }

            dlg = null;
            capi = null;
            cch = null;
            tick = 0L;

            // Removes only the patches owned by this id.
            try { harmony?.UnpatchAll(HarmonyId); }
            catch { }

            harmony = null;
        }

        public static State StateOf(InventoryBase inv)
        {
            // Returns null for an inventory that has never been searched; it never creates an
            // entry, unlike GetOrCreateValue.
            if (inv == null) return null;
            return states.TryGetValue(inv, out State st) ? st : null;
        }

        /// <summary>Запоминает выбранный результат и заново запускает поиск рецепта.</summary>
        public static void Choose(InventoryBase inv, string key)
        {
            // Without mFind (Probe failed or has not run), the choice is not stored at all.
            if (inv == null || mFind == null) return;

            // Chosen is set before the search runs, so FindPrefix can look it up by key.
            states.GetOrCreateValue(inv).Chosen = key;
            try
            {
                mFind.Invoke(inv, null);
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions thrown by the target, so the inner message is the
                // useful one.
                inv.Api?.Logger.Warning("[lorlaria] выбор рецепта: {0}", e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>Ключ результата: код#размер стака#атрибуты.</summary>
        private static string KeyOf(ItemStack s)
        {
            // An empty key marks an unusable output, and FindPrefix drops such recipes.
            if (s?.Collectible?.Code == null) return "";

            string attrs = "";
            // If the attributes fail to serialize, the key falls back to code and size only.
            try { attrs = s.Attributes?.ToJsonToken() ?? ""; }
            catch { }

            // Stack size is part of the key, so two recipes that give the same item as 1 and as 4
            // pieces count as two choices.
            return s.Collectible.Code + "#" + s.StackSize + "#" + attrs;
        }

        /// <summary>
        /// Returns false after handling the search itself; returns true only when something throws,
        /// which lets the vanilla search run instead.
        /// </summary>
        private static bool FindPrefix(InventoryBasePlayer __instance)
        {
            try
            {
                InventoryBasePlayer inv = __instance;
                ICoreAPI api = inv.Api;
                var slots = (ItemSlot[])fSlots.GetValue(inv);
                int gridSize = (int)fGridSize.GetValue(inv);
                string uid = (string)fPlayerUid.GetValue(inv);
                // Clears the previous match and output first, so a layout that matches nothing
                // leaves the output empty.
                fMatching.SetValue(inv, null);
                // The output slot sits right after the grid slots; for a 3×3 grid the slots are
                // indices 0–8 and the output is index 9.
                inv[slots.Length].Itemstack = null;
                IPlayer player = api.World.PlayerByUid(uid);

                var candidates = new List<GridRecipe>();
                var seen = new HashSet<GridRecipe>();
                // Gathers candidates by walking every ingredient key that accepts a stack lying in
                // the grid; an empty grid yields no candidates.
                foreach (ItemSlot slot in slots)
                {
                    ItemStack s = slot.Itemstack;
                    if (s == null || s.StackSize == 0) continue;

                    foreach (var kv in api.World.FastSearchRecipesByIngredient)
                    {
                        if (!kv.Key.SatisfiesAsIngredient(s, false)) continue;
                        foreach (IRecipeBase r in kv.Value)
                        {
                            // Only enabled grid recipes are kept, and seen drops a recipe reached
                            // again through another slot or ingredient.
                            if (r is GridRecipe g && g.Enabled && seen.Add(g)) candidates.Add(g);
                        }
                    }
                }

                // Created on first search; the lists are rebuilt every time, but Chosen survives
                // across searches.
                State st = states.GetOrCreateValue(inv);
                st.Recipes.Clear();
                st.Keys.Clear();
                st.Outputs.Clear();

                // Сперва рецепты с формой, затем бесформенные.
                for (int pass = 0; pass < 2; pass++)
                {
                    foreach (GridRecipe g in candidates)
                    {
                        if (g.Shapeless != (pass == 1) || !g.Matches(player, api.World, slots, gridSize)) continue;

                        // The output is generated into a throwaway slot to learn the real stack
                        // without touching the grid; a recipe whose generation throws is skipped.
                        var dummy = new DummySlot();
                        try { g.GenerateOutputStack(slots, dummy); }
                        catch { continue; }

                        string key = KeyOf(dummy.Itemstack);
                        // The first recipe giving a given output represents it, so Recipes, Keys
                        // and Outputs stay parallel and hold distinct results.
                        if (key == "" || st.Keys.Contains(key)) continue;

                        st.Recipes.Add(g);
                        st.Keys.Add(key);
                        st.Outputs.Add(dummy.Itemstack);
                    }
                }

                // Bumped on every search, including one with no matches, so the dialog notices a
                // rebuilt list.
                st.Version++;
                if (st.Recipes.Count == 0)
                {
                    st.Index = 0;
                    // Marks the cleared output slot dirty so the empty result is synchronized.
                    inv.MarkSlotDirty(slots.Length);
                    return false;
                }

                // IndexOf returns -1 when the chosen output is no longer among the matches, and
                // Max turns that into 0; with keys [A,B,C], a choice of B gives 1 and a choice of
                // D gives 0.
                int idx = st.Chosen == null ? 0 : Math.Max(0, st.Keys.IndexOf(st.Chosen));
                st.Index = idx;
                // The chosen recipe goes to the grid's own FoundMatch.
                mFoundMatch.Invoke(inv, new object[] { st.Recipes[idx] });
                return false;
            }
            catch (Exception e)
            {
                if (!warned)
                {
                    warned = true;
                    __instance?.Api?.Logger.Warning("[lorlaria] выбор рецепта: {0} — ванильный поиск", e);
                }
                return true;
            }
        }

        /// <summary>
        /// Runs on the client tick: shows the picker only when there are at least two distinct
        /// outputs and the inventory dialog's output slot can be found, and closes it otherwise.
        /// </summary>
        private void ClientTick()
        {
            State st = StateOf(capi?.World?.Player?.InventoryManager?.GetOwnInventory("craftinggrid") as InventoryBase);
            ElementBounds slot = st != null && st.Keys.Count > 1 ? OutputBounds() : null;
            if (slot == null)
            {
                if (dlg?.IsOpened() ?? false) dlg.TryClose();
                return;
            }

            // Created once and reused; Show decides whether it needs recomposing.
            if (dlg == null) dlg = new GuiDialogCraftPick(capi, Step);
            dlg.Show(slot, st);
        }

        private void Step(int dir)
        {
            var inv = capi?.World?.Player?.InventoryManager?.GetOwnInventory("craftinggrid") as InventoryBase;
            State st = StateOf(inv);
            // With fewer than two choices there is nothing to cycle.
            if (st == null || st.Keys.Count < 2) return;

            int n = st.Keys.Count;
            // Double modulo wraps both ways: with n=3, Index 0 and dir -1 gives (-1 % 3 + 3) % 3 =
            // 2, and Index 2 with dir +1 gives 0.
            string key = st.Keys[((st.Index + dir) % n + n) % n];
            // Applied locally first so the client output updates at once, then sent so the server
            // runs the same Choose.
            Choose(inv, key);
            cch?.SendPacket(new CraftPickPacket { Key = key });
            capi.Gui.PlaySound("menubutton_press", false, 1f);
        }

        private ElementBounds OutputBounds()
        {
            // Matches the dialog by type name; the first GuiDialogInventory found decides the
            // result, since every branch inside returns.
            foreach (GuiDialog d in capi.Gui.OpenedGuis)
            {
                if (d?.GetType().Name != "GuiDialogInventory") continue;
                try
                {
                    // Without that composer there is nowhere to anchor, so null hides the picker.
                    if (!d.Composers.ContainsKey("maininventory")) return null;
                    return d.Composers["maininventory"]?.GetSlotGrid("outputslot")?.Bounds;
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Weak keys: an entry does not keep its inventory alive and disappears once the inventory
        /// is collected.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<InventoryBase, State> states = new();

        /// <summary>Кандидаты и выбор для одной сетки крафта.</summary>
        public class State
        {
            /// <summary>
            /// Key from KeyOf, set by Choose; it may name an output that the current layout no
            /// longer produces.
            /// </summary>
            public string Chosen;
            /// <summary>
            /// Position in the three parallel lists, recomputed on every search.
            /// </summary>
            public int Index;
            /// <summary>
            /// Compared by the dialog to decide whether to recompose.
            /// </summary>
            public int Version;
            public readonly List<GridRecipe> Recipes = new();
            public readonly List<string> Keys = new();
            public readonly List<ItemStack> Outputs = new();
        }
    }

    /// <summary>Выбор рецепта: строка под слотом результата со стрелками «предыдущий/следующий».</summary>
    public class GuiDialogCraftPick : GuiDialog
    {
        /// <summary>
        /// No hotkey; ClientTick alone opens and closes the dialog.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;
        /// <summary>
        /// Not focusable and not capturing input, so the inventory underneath keeps receiving
        /// clicks and keys.
        /// </summary>
        public override bool Focusable => false;
        public override bool PrefersUngrabbedMouse => false;
        public override EnumDialogType DialogType => EnumDialogType.Dialog;
        public override double DrawOrder => 0.21;

        private readonly Action<int> step;
        /// <summary>
        /// Starts as NaN, so the first distance check is false; the first compose happens because
        /// the dialog is still closed.
        /// </summary>
        private double ax = double.NaN;
        private double ay;
        /// <summary>
        /// Version is at least 1 after any search, so -1 never matches it.
        /// </summary>
        private int ver = -1;

        public GuiDialogCraftPick(ICoreClientAPI capi, Action<int> step) : base(capi)
        {
            this.step = step;
        }

        public void Show(ElementBounds slot, LHCraftPickSystem.State st)
        {
            // Anchor is the slot's bottom-left corner in absolute, scaled pixels.
            double x = slot.absX, y = slot.absY + slot.OuterHeight;
            // Пересборка — при новом списке или сдвиге слота.
            if (!IsOpened() || ver != st.Version || Math.Abs(x - ax) > 0.5 || Math.Abs(y - ay) > 0.5)
            {
                ax = x;
                ay = y;
                ver = st.Version;
                Compose(slot, st);
            }

            if (!IsOpened()) TryOpen(false);
        }

        private void Compose(ElementBounds slot, LHCraftPickSystem.State st)
        {
            // Absolute bounds are scaled, while Fixed takes unscaled units, so positions are
            // divided by GUIScale.
            double s = RuntimeEnv.GUIScale;
            double cx = (slot.absX + slot.OuterWidth / 2) / s;
            double cy = (slot.absY + slot.OuterHeight) / s + 6;

            // The 230-wide bar is centred on the slot, 6 units below it; a slot at absX 300, 60
            // wide, at scale 1.5 gives cx = 220 and a bar starting at x 105.
            var bounds = ElementBounds.Fixed(EnumDialogArea.None, cx - 115, cy, 230, 30);
            // Child bounds inside the 230×30 bar: the buttons take 2–28 and 202–228, and the label
            // fills the space between them.
            var prevB = ElementBounds.Fixed(2, 2, 26, 26);
            var nextB = ElementBounds.Fixed(202, 2, 26, 26);
            var textB = ElementBounds.Fixed(32, 7, 166, 22);

            string name = "";
            // If the name cannot be read, the label shows only the counter.
            try { name = st.Outputs[st.Index].GetName(); } catch { }
            // Index is zero-based, so the second of three outputs reads "2/3 · name".
            string line = (st.Index + 1) + "/" + st.Keys.Count + " · " + name;

            // The previous composer is disposed before it is replaced on each rebuild.
            base.SingleComposer?.Dispose();
            base.SingleComposer = capi.Gui.CreateCompo("lhcraftpick", bounds)
                .AddShadedDialogBG(ElementBounds.Fill, false, 5, 0.75f)
                .AddSmallButton("◀", () => { step(-1); return true; }, prevB, EnumButtonStyle.Small, "prev")
                .AddDynamicText(line, CairoFont.WhiteSmallText().WithOrientation(EnumTextOrientation.Center), textB, "label")
                .AddSmallButton("▶", () => { step(1); return true; }, nextB, EnumButtonStyle.Small, "next")
                .AddHoverText(
                    Lang.Get("lorlaria:craftpick-hint"), CairoFont.WhiteSmallText(),
                    260, textB, null)
                .Compose(false);
        }

        public override bool CaptureAllInputs() { return false; }
    }

    /// <summary>Ключи атрибутов состояния.</summary>
    public static class LHKeys
    {
        /// <summary>Секунды нокдауна; больше нуля — сущность в нокдауне.</summary>
        public const string KoLeft = "lhkoLeft";

        /// <summary>Иммунитет после подъёма.</summary>
        public const string KoImmune = "lhkoImmuneUntil";

        /// <summary>Сущность связана.</summary>
        public const string Bound = "lhbound";

        public const string LeashBy = "lhleashBy";

        public const string HoodLocked = "lhlocked";

        /// <summary>0..1 усталость.</summary>
        public const string Fatigue = "lhfatigue";

        /// <summary>Дерево атрибутов с эффектами.</summary>
        public const string VervaFxTree = "lhvervaFx";

        public static bool IsKnockedOut(Entity e)
        {
            // A missing key reads as 0, so an entity without the attribute is not knocked out.
            return e != null && e.WatchedAttributes.GetFloat(KoLeft, 0f) > 0f;
        }

        public static bool IsBound(Entity e)
        {
            if (e == null) return false;
            // A null entity counts as not bound.
            return e.WatchedAttributes.GetBool(Bound);
        }

        /// <summary>
        /// Механическое тело: атрибут «isMechanical» в свойствах сущности; по умолчанию — нет.
        /// </summary>
        public static bool IsMechanical(Entity e)
        {
            // A missing Properties or Attributes makes the comparison null, which is not true, so
            // the result is false.
            return e != null && e.Properties?.Attributes?["isMechanical"].AsBool(false) == true;
        }

        /// <summary>
        /// Значение эффекта сущности по ключу; 0 — его нет.
        /// </summary>
        public static float VervaFx(Entity e, string k)
        {
            // A null entity, watched attributes or effect tree all end at the ?? and give 0.
            return e?.WatchedAttributes?.GetTreeAttribute(VervaFxTree)?.GetFloat(k, 0f) ?? 0f;
        }
    }

    /// <summary>Общая система мода: лог для таймеров и отчёт о мосте между модами.</summary>
    public class LorlaRiaSystem : ModSystem
    {
        /// <summary>
        /// Sorts before LHCraftPickSystem (0.02).
        /// </summary>
        public override double ExecuteOrder() { return 0.01; }

        public override void StartPre(ICoreAPI api)
        {
            // Set in StartPre so LHTicks can log timer failures; until then Log is null and
            // failures are dropped silently.
            LHTicks.Log = api.Logger;
        }

        public override void Start(ICoreAPI api)
        {
            // lhperf start | stop | report: the command that LHTicks.Report names, on both sides;
            // each answers with the report.
            api.ChatCommands.Create("lhperf").HandleWith(args =>
            {
                string word = args.RawArgs.PopWord();
                if (word == "start") LHTicks.Start();
                else if (word == "stop") LHTicks.Stop();
                else if (word != "report") return TextCommandResult.Error("lhperf start | stop | report");
                return TextCommandResult.Success(LHTicks.Report());
            });
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            // Logs the report once each time a save is loaded on the server; a failure to build it
            // becomes a warning.
            api.Event.SaveGameLoaded += () =>
            {
                try
                {
                    api.Logger.Notification("[lorlaria] мост между модами: {0}", BridgeReport());
                }
                catch (Exception e)
                {
                    api.Logger.Warning("[lorlaria] мост между модами: отчёт не собрался: {0}", e.Message);
                }
            };
        }

        /// <summary>Какие делегаты моста выставлены и какой сборкой, какие — нет.</summary>
        private static string BridgeReport()
        {
            var set = new List<string>();
            var missing = new List<string>();
            // Looks at every public static field of LHBridge and keeps only the delegate-typed
            // ones.
            foreach (FieldInfo f in typeof(LHBridge).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                // A set field is reported with the assembly that declares its target method; "?"
                // when that type is unknown.
                if (f.GetValue(null) is Delegate d)
                    set.Add(f.Name + " ← " + (d.Method.DeclaringType?.Assembly.GetName().Name ?? "?"));
                else
                    missing.Add(f.Name);
            }

            // With two fields, one set and one not, the result reads "A ← someassembly; НЕТ: B".
            string report = set.Count > 0 ? string.Join(", ", set) : "ничего не выставлено";
            if (missing.Count <= 0) return report;
            return report + "; НЕТ: " + string.Join(", ", missing);
        }
    }

    /// <summary>
    /// Обёртки над EntityStats сущности.
    /// </summary>
    public static class LHStats
    {
        /// <summary>Пишет стат, только если значение изменилось.</summary>
        public static void SetIfChanged(Entity e, string category, string code, float value)
        {
            if (e?.Stats == null) return;
            // Skips the write when the current value is within 0.00001 of the new one; a missing
            // stat is always written.
            if (TryGet(e, category, code, out float cur) && Math.Abs(cur - value) < 0.00001f) return;
            e.Stats.Set(category, code, value);
        }

        /// <summary>Ставит стат на время; по истечении снимает, если срок не продлён более поздним вызовом.</summary>
        public static void SetFor(ICoreAPI api, Entity e, string category, string code, float value, float seconds)
        {
            // A non-positive duration does nothing, so the stat is not set either.
            if (api == null || e?.Stats == null || seconds <= 0f) return;

            // Duration is truncated to whole milliseconds: 1.5 s gives 1500.
            int ms = (int)(seconds * 1000f);
            string key = category + "|" + code;

            var ends = until.GetOrCreateValue(e);
            long now = api.World.ElapsedMilliseconds;
            long end = now + ms;
            // The deadline only ever moves later; a call for 10 s at t=0 followed by one for 2 s
            // at t=1000 keeps the end at 10000.
            if (!ends.TryGetValue(key, out long cur) || cur < end)
                ends[key] = end;

            // The value is written even when the deadline is not extended.
            e.Stats.Set(category, code, value);

            // Every call schedules its own callback 30 ms after its duration; only the one whose
            // deadline has really passed removes the stat.
            api.Event.RegisterCallback(_ =>
            {
                if (!until.TryGetValue(e, out var byKey) || !byKey.TryGetValue(key, out long v)) return;
                // Allows 20 ms of slack; a deadline further in the future means a later call
                // extended it, so this callback leaves the stat alone.
                if (v > api.World.ElapsedMilliseconds + 20) return;
                byKey.Remove(key);
                // Removes the stat entirely rather than restoring an earlier value.
                e.Stats?.Remove(category, code);
            }, ms + 30);
        }

        /// <summary>Сроки снятия по сущности и ключу «категория|код».</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Entity, Dictionary<string, long>> until = new();

        /// <summary>Как Stats[cat][code], без исключения при отсутствии.</summary>
        public static bool TryGet(Entity e, string category, string code, out float value)
        {
            value = 0f;
            try
            {
                var stats = e?.Stats;
                if (stats == null) return false;
                // The indexer may throw for an unknown category; the catch turns that into false.
                var cat = stats[category];
                if (cat?.ValuesByKey == null || !cat.ValuesByKey.ContainsKey(code)) return false;
                var st = cat.ValuesByKey[code];
                if (st == null) return false;
                value = st.Value;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void RemoveIfPresent(Entity e, string category, string code)
        {
            if (e?.Stats == null) return;
            // Remove is called only for an existing entry.
            if (!TryGet(e, category, code, out _)) return;
            e.Stats.Remove(category, code);
        }
    }

    /// <summary>
    /// Диагностика тиков (lhperf): враппер Action&lt;float&gt; — таймеры мода с их числом и временем.
    /// </summary>
    public static class LHTicks
    {
        /// <summary>
        /// Read without a lock on every wrapped call.
        /// </summary>
        public static volatile bool On;
        public static ILogger Log;

        private static readonly object sync = new();
        /// <summary>Число вызовов, суммарное и максимальное время — по имени таймера.</summary>
        private static readonly Dictionary<string, long[]> timers = new();

        private static long startTs;
        private static long stopTs;

        /// <summary>Обёртка таймера: при включённом замере считает вызовы и время.</summary>
        public static System.Action<float> W(string name, System.Action<float> fn)
        {
            return dt =>
            {
                // When profiling is off, the only cost is the error guard.
                if (!On) { Run(name, fn, dt); return; }

                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                try { Run(name, fn, dt); }
                finally
                {
                    // The time is recorded in finally, so a failing call is still counted.
                    long d = System.Diagnostics.Stopwatch.GetTimestamp() - t0;
                    lock (sync)
                    {
                        if (!timers.TryGetValue(name, out var v)) timers[name] = v = new long[3];
                        v[0]++;
                        v[1] += d;
                        if (d > v[2]) v[2] = d;
                    }
                }
            };
        }


        /// <summary>Время последнего записанного в лог падения по имени таймера.</summary>
        private static readonly Dictionary<string, long> lastFail = new();

        /// <summary>
        /// Swallows the exception so the timer stays registered and runs again on its next tick.
        /// </summary>
        private static void Run(string name, Action<float> fn, float dt)
        {
            try { fn(dt); }
            catch (Exception e)
            {
                // Не чаще раза в минуту на таймер, чтобы не забивать консоль.
                long now = System.Environment.TickCount64;
                lock (lastFail)
                {
                    // At most one log line per timer name per 60000 ms of TickCount64; failures in
                    // between are silent.
                    if (lastFail.TryGetValue(name, out long last) && now - last < 60000) return;
                    lastFail[name] = now;
                }
                try { Log?.Error("[lorlaria] таймер «{0}» упал (следующий такт — как обычно): {1}", name, e); }
                catch { }
            }
        }

        public static void Start()
        {
            // Clears earlier samples; stopTs 0 means the measurement is still running.
            lock (sync) { timers.Clear(); startTs = System.Diagnostics.Stopwatch.GetTimestamp(); stopTs = 0; }
            On = true;
        }

        public static void Stop()
        {
            // Clearing On before taking stopTs lets calls already in flight still add to the
            // totals.
            On = false;
            lock (sync) stopTs = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        /// <summary>Отчёт по замеру — текст.</summary>
        public static string Report(int top = 20)
        {
            lock (sync)
            {
                double f = System.Diagnostics.Stopwatch.Frequency;
                // The window runs up to now while measuring, or up to Stop once stopped, in
                // seconds.
                double win = ((stopTs != 0
                    ? stopTs : System.Diagnostics.Stopwatch.GetTimestamp()) - startTs)
                    / f;
                // A startTs of 0 means Start has never been called.
                if (startTs == 0 || win <= 0) return "Замер не запускался: lhperf start";

                double sum = System.Linq.Enumerable.Sum(timers.Values, v => v[1]) / f * 1000d;
                var b = new System.Text.StringBuilder();
                // Milliseconds per second divided by 10 gives percent of one core: 5 ms/s reads as
                // 0.500%.
                b.AppendLine($"Окно {win:0.0} с, таймеры мода всего {sum:0.0} мс = {sum / win:0.00} мс/с" +
                    $" ({sum / win / 10d:0.000}% одного ядра){(On ? ", идёт" : "")}");
                // Lists the timers with the largest total time first, capped at top.
                foreach (var kv in System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(timers, k => k.Value[1]), top))
                {
                    var v = kv.Value;
                    // Columns: share of the window in ms/s, calls, average µs per call (Max avoids
                    // dividing by zero), longest call in µs, and the name.
                    b.AppendLine($"{v[1] / f * 1000d / win,7:0.000} мс/с  {v[0],7} выз.  " +
                        $"ср {v[1] / f * 1e6 / Math.Max(1, v[0]),7:0.0} мкс  макс {v[2] / f * 1e6,8:0} мкс  {kv.Key}");
                }

                return b.ToString();
            }
        }
    }

    /// <summary>
    /// Очередь сборки мешей существ: флаг включения и бюджет на кадр.
    /// </summary>
    public static class LHMeshQueue
    {
        /// <summary>
        /// Volatile, so a write from one thread is seen by others without a lock.
        /// </summary>
        public static volatile bool On;

        /// <summary>Бюджет на кадр, мс.</summary>
        public static volatile float BudgetMs = 2f;
    }
}
