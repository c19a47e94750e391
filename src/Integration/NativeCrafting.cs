/*
 * Lets the local player's crafting use items held in networked storage as well as the backpack, by
 * having Harmony transpilers reroute calls inside the game's crafting and recipe GUI methods to
 * static wrappers here. For display and requirement checks, a per-frame Totals snapshot of the
 * storage network is put in scope through ReadScope, and Count adds it to spendable backpack
 * counts. Pressing craft records a CraftOrder in StartAmount. FinishCraft later either runs the
 * native craft or calls DoCrafting inside storage.Atomic with a Payment set. During that call, the
 * redirected cost, cheat, result and removal calls debit the backpack first and the modules
 * second, checking every step. Shared state lives in static fields and in thread-static fields
 * that are valid only during the calls that set them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RunicStorage.Integration;

internal static class NativeCrafting {
    /// <summary>
    /// Set by Install, which must run before any transpiled method executes, because nearly every
    /// wrapper reads service or storage.
    /// </summary>
    private static StationService service;
    private static IStorage storage;
    private static readonly PreviewCache cache = new PreviewCache();
    /// <summary>
    /// The preview result is reused for the rest of a frame while player and position stay the
    /// same. Setting previewFrame to -1 forces the next Preview call to read again, which is done
    /// after every payment.
    /// </summary>
    private static Totals preview;
    private static int previewFrame = -1;
    private static Player previewPlayer;
    private static Vector3 previewPosition;
    /// <summary>
    /// Non-null only inside a ReadScope; Count adds these totals to backpack counts while it is
    /// set.
    /// </summary>
    [ThreadStatic] private static Totals reading;
    /// <summary>
    /// Mirrors the recipe's m_requireOnlyOneIngredient flag for the active ReadScope, so Count can
    /// withhold storage from unknown materials.
    /// </summary>
    [ThreadStatic] private static bool alternatives;
    /// <summary>
    /// Non-null only while FinishCraft's Atomic body runs DoCrafting; every payment wrapper
    /// switches between native and storage behaviour on it.
    /// </summary>
    [ThreadStatic] private static Payment payment;
    /// <summary>
    /// The ingredient chosen by Calculate, visible to SelectedIngredient only for the duration of
    /// one recipe.GetAmount call.
    /// </summary>
    [ThreadStatic] private static Choice choice;
    /// <summary>
    /// Written by StartAmount on each craft press and consumed at most once by FinishCraft, which
    /// clears it before checking anything.
    /// </summary>
    private static CraftOrder pending;
    /// <summary>
    /// A delegate to DoCrafting taken after DoCrafting is patched. Calling it therefore runs the
    /// redirected body, and that is how the payment wrappers get invoked.
    /// </summary>
    private static Action<InventoryGui, Player> doCrafting;
    private static readonly FieldInfo Timer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");

    /// <summary>
    /// Item totals keyed by name and quality, where quality -1 holds the sum across all qualities.
    /// A wood stack of 5 at quality 2 adds 5 to both (wood, -1) and (wood, 2).
    /// </summary>
    private sealed class Totals {
        private readonly Dictionary<(string, int), int> counts =new Dictionary<(string, int), int>();

        internal Totals(IReadOnlyList<Inventory> inventories) {
            foreach (var inventory in inventories)
                foreach (var item in inventory.GetAllItems()) {
                    // Empty stacks, items below the current world level and items with quality
                    // under 1 are never counted, so they cannot count toward a recipe.
                    if (item.m_stack <= 0 || item.m_worldLevel < Game.m_worldLevel || item.m_quality < 1)
                        continue;
                    var name = item.m_shared.m_name;
                    Add(name, -1, item.m_stack);
                    Add(name, item.m_quality, item.m_stack);
                }
        }

        /// <summary>
        /// A pair that was never seen reads as 0, so callers need no existence check.
        /// </summary>
        internal int Get(string name, int quality) => counts.TryGetValue((name, quality), out var found) ? found : 0;
        private void Add(string name, int q, int n) => counts[(name, q)] = IntegrationPolicy.AddCount(Get(name, q), n);
    }

    /// <summary>
    /// Keeps the last counted Totals for one storage network. It is reused only while the network
    /// id, revision, world level and the exact inventory objects are unchanged. Weak references let
    /// the cache hold no inventory alive.
    /// </summary>
    private sealed class PreviewCache {
        private WeakReference<Inventory>[] sources;
        private int level;
        private string core;
        private long epoch;
        private Totals totals;

        internal void Clear() { totals = null; sources = null; core = null; }

        /// <summary>
        /// Order matters: the same inventories in a different order, or one that has been
        /// collected, count as different sources and force a recount.
        /// </summary>
        private bool SameSources(IReadOnlyList<Inventory> inventories) {
            if (sources == null || sources.Length != inventories.Count) return false;
            for (var i = 0; i < sources.Length; i++)
                if (!sources[i].TryGetTarget(out var source) || !ReferenceEquals(source, inventories[i])) return false;
            return true;
        }

        /// <summary>
        /// Returns null for a missing or empty inventory list and also drops the cache, so callers
        /// fall back to native counts.
        /// </summary>
        internal Totals Read(string id, long revision, IReadOnlyList<Inventory> inventories) {
            if (inventories == null || inventories.Count == 0) { Clear(); return null; }
            // A negative revision or empty id cannot be compared, so such networks get a fresh
            // count every time and the cache is left as it was.
            if (revision < 0 || string.IsNullOrEmpty(id)) return new Totals(inventories);
            if (totals != null && id == core && revision == epoch &&
                level == Game.m_worldLevel && SameSources(inventories))
                return totals;
            // The recount happens before any field is updated, so an exception while counting
            // leaves the previous cache entry intact.
            var counted = new Totals(inventories);
            var references = new WeakReference<Inventory>[inventories.Count];
            for (var i = 0; i < references.Length; i++) references[i] = new WeakReference<Inventory>(inventories[i]);
            sources = references;
            core = id;
            epoch = revision;
            level = Game.m_worldLevel;
            return totals = counted;
        }
    }

    /// <summary>
    /// Returns null when the recipe preview setting is off. With reading null, Count and
    /// DisplayCount then behave natively.
    /// </summary>
    private static Totals Preview(Player player, Vector3 position) {
        if (!RunicStorage.Friends.Duo.RecipePreview) return null;
        if (previewFrame != Time.frameCount || previewPlayer != player || !position.Equals(previewPosition)) {
            // A different player invalidates the cross-frame cache as well as the per-frame one,
            // so one player's network totals are never reused for another.
            if (!ReferenceEquals(previewPlayer, player)) cache.Clear();
            var network = storage.Resolve(player, position);
            // A null network passes null inventories, which clears the cache and yields null.
            preview = cache.Read(network?.Id, network?.Epoch ?? -1, network?.Inventories);
            previewPosition = position;
            previewFrame = Time.frameCount;
            previewPlayer = player;
        }
        return preview;
    }

    /// <summary>
    /// Saves the previous thread-static reading and alternatives values and restores them on
    /// Dispose. Used with `using`, nested scopes and exceptions inside HaveRequirements therefore
    /// leave the outer state untouched.
    /// </summary>
    private readonly struct ReadScope : IDisposable {
        private readonly Totals previousReading;
        private readonly bool previousAlternatives;

        internal ReadScope(Totals totals, bool onlyOne) {
            previousReading = reading;
            previousAlternatives = alternatives;
            reading = totals;
            alternatives = onlyOne;
        }

        public void Dispose() {
            reading = previousReading;
            alternatives = previousAlternatives;
        }
    }

    /// <summary>
    /// Stands in for Inventory.CountItems inside Player.HaveRequirementItems. Storage is added only
    /// for world counts on the local player's inventory while a ReadScope is active, and then only
    /// spendable backpack items are counted locally. For example, 3 spendable backpack units plus 7
    /// in storage give 10.
    /// </summary>
    private static int Count(Inventory inventory, string name, int quality, bool world) {
        var actor = Player.m_localPlayer;
        if (reading == null || !world || !ReferenceEquals(inventory, actor.GetInventory()))
            return inventory.CountItems(name, quality, world);
        var local = LocalCount(inventory, name, quality, PlayerSlots.VisibleRows(inventory), actor);
        // On one-ingredient recipes, materials the player has not yet discovered count from the
        // backpack only, so storage cannot make an unknown alternative appear available.
        return alternatives && !actor.IsKnownMaterial(name)
            ? local
            : IntegrationPolicy.AddCount(local, reading.Get(name, quality));
    }

    private static bool HaveAny(Inventory inventory, string name, bool world) =>
        reading != null && world && ReferenceEquals(inventory, Player.m_localPlayer.GetInventory())
            ? Count(inventory, name, -1, world) > 0
            : inventory.HaveItem(name, world);

    /// <summary>
    /// Gates every storage-backed path. It requires crafting enabled, the local player, no no-cost
    /// cheat, a known backpack layout (VisibleRows above 0) and no no-workbench world key.
    /// </summary>
    private static bool AtStation(Player player, out CraftingStation station) {
        station = null;
        if (!service.CanCraft || !player || player != Player.m_localPlayer ||
            player.NoCostCheat() || PlayerSlots.VisibleRows(player.GetInventory()) <= 0 ||
            ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return false;
        // station is assigned before the distance and access checks, so it can be non-null even
        // when the method returns false. Callers use it only on true.
        station = player.GetCurrentCraftingStation();
        return station && station.isActiveAndEnabled && station.InUseDistance(player) &&
               storage.Accessible(player, station.GetComponent<ZNetView>());
    }

    /// <summary>
    /// True only while a pending order for this core exists, the crafting GUI is visible, and
    /// m_craftTimer reads as a float of 0 or more.
    /// </summary>
    internal static bool Running(string core) {
        var gui = InventoryGui.instance;
        return pending?.Core == core && gui && InventoryGui.IsVisible() && Timer?.GetValue(gui) is float time && time >= 0f;
    }

    /// <summary>
    /// Gives the station position only when the crafting GUI is the active view, with no menu,
    /// console or container open, and AtStation passes. Otherwise point is the default vector.
    /// </summary>
    internal static bool NeedsStorage(Player player, out Vector3 point) {
        point = default;
        if (!player || !InventoryGui.instance || Menu.IsVisible() || global::Console.IsVisible() ||
            !InventoryGui.IsVisible() || InventoryGui.instance.IsContainerOpen() ||
            !AtStation(player, out var station)) return false;
        point = station.transform.position;
        return true;
    }

    /// <summary>
    /// Uses &amp;&amp; before ||: the season check applies only to disabled recipes, and a null
    /// season fails the Unity truth test before Recipes is read.
    /// </summary>
    private static bool Known(Player player, Recipe recipe) =>
        recipe && recipe.m_item && player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) &&
        (recipe.m_enabled || player.CurrentSeason && player.CurrentSeason.Recipes.Contains(recipe));

    /// <summary>
    /// Replaces HaveRequirements in the recipe list and recipe update. Discovery checks and players
    /// away from a usable station keep the native result. Otherwise the nested Count calls see the
    /// preview totals.
    /// </summary>
    private static bool CheckRecipe(Player player, Recipe recipe, bool discover, int quality, int amount) {
        if (discover || !AtStation(player, out var station) || !Known(player, recipe))
            return player.HaveRequirements(recipe, discover, quality, amount);
        using (new ReadScope(Preview(player, station.transform.position), recipe.m_requireOnlyOneIngredient))
            return player.HaveRequirements(recipe, false, quality, amount);
    }

    /// <summary>
    /// Replaces HaveRequirements inside DoCrafting. During a payment, any request that differs from
    /// the recorded order returns false, so DoCrafting does not craft, Paid stays false and the
    /// Atomic body reports failure.
    /// </summary>
    private static bool CheckCommit(Player player, Recipe recipe, bool discover, int quality, int amount) {
        if (payment == null) return player.HaveRequirements(recipe, discover, quality, amount);
        var order = payment.Order;
        if (discover || order == null || order.Actor != player ||
            order.Recipe != recipe || order.Quality != quality ||
            order.Multiplier != amount || !Known(player, recipe))
            return false;
        // Checks against Counts, the module snapshot taken inside the Atomic body, and not against
        // the per-frame preview, so the decision reflects storage at commit time.
        using (new ReadScope(payment.Counts, recipe.m_requireOnlyOneIngredient))
            return player.HaveRequirements(recipe, false, quality, amount);
    }

    /// <summary>
    /// Replaces CountItems in SetupRequirement. It returns the number the requirement row shows and
    /// has IngredientHint split it into backpack and storage parts. Without preview totals, the
    /// hint is restored and the native count returned.
    /// </summary>
    private static int DisplayCount(Inventory inventory, string name, int quality, bool world,
        Transform element, Piece.Requirement requirement, Player player, int resultQuality) {
        var actual = inventory.CountItems(name, quality, world);
        if (!world || !player || player != Player.m_localPlayer) return actual;
        Totals totals = resultQuality > 0 && AtStation(player, out var station)
            ? Preview(player, station.transform.position)
            : null;
        if (totals == null) {
            IngredientHint.Restore(element);
            return actual;
        }
        var potential = totals.Get(name, quality);
        var rows = PlayerSlots.VisibleRows(inventory);
        // Once storage is involved, the backpack share is recounted with Spendable, so equipped or
        // hidden-row items stop counting toward the shown total.
        actual = LocalCount(inventory, name, quality, rows, player);
        var reachable = IntegrationPolicy.AddCount(actual, potential);
        // For ingredients with several qualities, the row shows the single quality with the
        // largest combined count. With backpack and storage counts q1 2+0, q2 0+5 and q3 1+1, it
        // shows 5, split as 0 and 5. Ties keep the lower quality because of `<=`.
        if (resultQuality > 0 && requirement.m_resItem.m_itemData.m_shared.m_maxQuality > 1) {
            reachable = 0;
            for (var q = 1; q <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; q++) {
                var qualified = LocalCount(inventory, name, q, rows, player);
                var found = totals.Get(name, q);
                var total = IntegrationPolicy.AddCount(qualified, found);
                if (total <= reachable) continue;
                actual = qualified;
                potential = found;
                reachable = total;
            }
        }
        IngredientHint.Show(element, actual, potential);
        return reachable;
    }

    /// <summary>
    /// Replaces GetAmount in OnCraftPressed. Every press first discards any earlier order. A new
    /// order is recorded only when station, knowledge, preview setting and a non-empty network all
    /// check out.
    /// </summary>
    private static int StartAmount(Recipe recipe, int quality, out int cost, out ItemDrop.ItemData item,
        int multiplier) {
        pending = null;
        var actor = Player.m_localPlayer;
        if (!InventoryGui.IsVisible() || !AtStation(actor, out var station) || !Known(actor, recipe))
            return Calculate(recipe, quality, out cost, out item, multiplier, null);
        if (!RunicStorage.Friends.Duo.RecipePreview)
            return Calculate(recipe, quality, out cost, out item, multiplier, null);
        var network = storage.Resolve(actor, station.transform.position);
        if (network != null && network.Inventories.Count > 0)
            pending = new CraftOrder {
                Actor = actor, Recipe = recipe, Station = station, Core = network.Id,
                Quality = quality, Multiplier = multiplier
            };
        // Passing the network inventories lets Calculate pick a one-ingredient alternative that
        // exists only in storage.
        return Calculate(recipe, quality, out cost, out item, multiplier,
            network != null ? network.Inventories : null);
    }

    /// <summary>
    /// Replaces GetAmount in DoCrafting. Outside a payment, modules is null, so no storage
    /// alternative can be chosen.
    /// </summary>
    private static int FinishAmount(Recipe recipe, int quality, out int cost, out ItemDrop.ItemData item,
        int multiplier) => Calculate(recipe, quality, out cost, out item, multiplier, payment?.Modules);

    /// <summary>
    /// Replaces the DoCrafting call in UpdateRecipe. It returns without crafting while a payment is
    /// active, and runs natively when no order was recorded.
    /// </summary>
    private static void FinishCraft(InventoryGui gui, Player player) {
        if (payment != null) return;
        var order = pending;
        pending = null;
        if (order == null) { doCrafting(gui, player); return; }
        // Any change since the press (player, GUI, container, station, recipe knowledge or station
        // usability) drops the craft without a message.
        if (!service.CanCraft || order.Actor != player || gui != InventoryGui.instance ||
            !InventoryGui.IsVisible() || gui.IsContainerOpen() || !AtStation(player, out var station) ||
            order.Station != station || !Known(player, order.Recipe) || !station.CheckUsable(player, false)) return;
        // When the backpack alone satisfies the recipe and no required material sits in
        // unspendable slots, the native craft runs and storage is never touched.
        if (player.HaveRequirements(order.Recipe, false, order.Quality, order.Multiplier) &&
            !HasProtectedInput(player, order.Recipe.m_resources, order.Quality, station.m_upgrader)) {
            doCrafting(gui, player);
            return;
        }
        var point = station.transform.position;
        // The network at the station must still be the one the order was made against, and the
        // core must allow a start. Otherwise the player is told to retry.
        if (storage.Resolve(player, point)?.Id != order.Core ||
            !RunicStorage.Friends.Duo.CanStart(order.Core)) {
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.GetSelectedLanguage() == "German" ? "Lager gerade nicht verfügbar. Versuche es erneut."
                    : "Storage unavailable. Please try again.");
            return;
        }
        // Snapshot of equipped items so the rollback callback can re-equip any that the payment or
        // craft unequipped. If re-equipping fails, the item's equipped flag is cleared instead.
        var equipped = player.GetInventory().GetAllItems().FindAll(i => i.m_equipped && player.IsItemEquiped(i));
        UpgradeCheckpoint upgrade = null;
        var noSpace = false;
        if (!storage.Atomic(player, point, order.Core, true, modules => {
            // The Payment is built inside the Atomic body, so its module snapshot and backpack
            // layout reflect the moment of commit.
            payment = new Payment(player, modules, order);
            try {
                if (!CheckCommit(player, order.Recipe, false, order.Quality, order.Multiplier)) return false;
                if (station.m_upgrader) upgrade = new UpgradeCheckpoint(UpgradeCheckpoint.Seeds(player));
                doCrafting(gui, player);
                // Success requires every unit debited and every delivered product count still
                // matching what AddCraftResult recorded. A false result leads to the rollback
                // callback.
                return payment.Paid && payment.ResultsIntact();
            } catch (ResultDidNotFit) {
                noSpace = true;
                return false;
            } finally { payment = null; previewFrame = -1; }
        }, () => {
            upgrade?.Restore(UpgradeCheckpoint.Seeds(player));
            foreach (var item in equipped)
                if (player.GetInventory().ContainsItem(item) && !player.IsItemEquiped(item) &&
                    !player.EquipItem(item, false)) item.m_equipped = false;
        }))
            player.Message(MessageHud.MessageType.Center, noSpace
                ? Localization.instance.GetSelectedLanguage() == "German" ? "Zu wenig Platz im Inventar."
                    : "Not enough inventory space."
                : "$msg_missingrequirement");
    }

    /// <summary>
    /// Picks the ingredient for one-ingredient recipes, then lets the native GetAmount compute the
    /// amount with that choice in place. Other recipes, or a disabled service, go straight to the
    /// native method.
    /// </summary>
    private static int Calculate(Recipe recipe, int quality, out int cost, out ItemDrop.ItemData item,
        int multiplier, IReadOnlyList<Inventory> modules) {
        if (!service.CanCraft || !recipe.m_requireOnlyOneIngredient)
            return recipe.GetAmount(quality, out cost, out item, multiplier);
        var actor = Player.m_localPlayer;
        var inventory = actor.GetInventory();
        item = actor.GetFirstRequiredItem(inventory, recipe, quality, out cost, out var extra, multiplier);
        var rows = PlayerSlots.VisibleRows(inventory);
        Choice picked = null;
        // && binds tighter than ||. The native pick is replaced when there is none, or when
        // modules exist and that item cannot actually be spent from the visible backpack in the
        // needed quantity.
        if (item == null || modules is { Count: > 0 } &&
            (!Spendable(item, item.m_shared.m_name, item.m_quality, rows, actor) ||
             LocalCount(inventory, item.m_shared.m_name, item.m_quality, rows, actor) < cost))
            picked = FindAlternative(actor, recipe, quality, multiplier, modules);
        else picked = new Choice { Recipe = recipe, Item = item, Cost = cost, Extra = extra };
        // No usable option reports zero cost, no item and a zero amount.
        if (picked == null) {
            cost = 0;
            item = null;
            return 0;
        }
        var previous = choice;
        choice = picked;
        if (payment != null) payment.Ingredient = picked;
        // SelectedIngredient, redirected inside GetAmount, returns this choice. The previous
        // choice is restored in finally so nested or failing calls leave no residue.
        try { return recipe.GetAmount(quality, out cost, out item, multiplier); } finally { choice = previous; }
    }

    /// <summary>
    /// Searches the recipe's requirements for the station type in order. The first quality the
    /// backpack alone covers wins at once. Otherwise the first quality covered by backpack plus
    /// modules is kept while the search continues for a backpack-only match.
    /// </summary>
    private static Choice FindAlternative(Player actor, Recipe recipe, int quality, int multiplier,
        IReadOnlyList<Inventory> modules) {
        if (modules == null || modules.Count == 0 || !AtStation(actor, out var station)) return null;
        var inventory = actor.GetInventory();
        var rows = PlayerSlots.VisibleRows(inventory);
        Choice found = null;
        foreach (var requirement in recipe.m_resources) {
            if (!requirement.m_resItem || requirement.m_upgraderResource != station.m_upgrader) continue;
            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            // checked makes an overflowing cost throw instead of wrapping to a small or negative
            // value.
            var cost = checked(requirement.GetAmount(quality) * multiplier);
            if (cost <= 0 || !actor.IsKnownMaterial(name)) continue;
            for (var q = 1; q <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; q++) {
                long total = LocalCount(inventory, name, q, rows, actor);
                if (total >= cost) {
                    var local = inventory.GetAllItems().Find(i => Spendable(i, name, q, rows, actor));
                    return new Choice {
                        Recipe = recipe, Item = local, Cost = cost,
                        Extra = requirement.m_extraAmountOnlyOneIngredient
                    };
                }
                // Modules are added in list order. For a cost of 4 with 1 unit in the backpack, 2
                // in module A and 3 in module B, the total reaches 6 at module B, and the choice
                // references B's item.
                if (found == null)
                    foreach (var module in modules) {
                        total += module.CountItems(name, q);
                        if (total < cost) continue;
                        var referenced = module.GetAllItems().Find(i =>
                            i.m_shared.m_name == name && i.m_quality == q &&
                            i.m_worldLevel >= Game.m_worldLevel && i.m_stack > 0);
                        // If the module that crossed the threshold has no stack matching name,
                        // quality and world level, this quality yields no choice and the next
                        // quality is tried.
                        if (referenced == null) break;
                        found = new Choice {
                            Recipe = recipe, Item = referenced, Cost = cost,
                            Extra = requirement.m_extraAmountOnlyOneIngredient
                        };
                        break;
                    }
            }
        }
        return found;
    }

    /// <summary>
    /// Replaces GetFirstRequiredItem inside GetAmount. It returns the prepared choice only for the
    /// recipe it was made for and defers to the native pick otherwise.
    /// </summary>
    private static ItemDrop.ItemData SelectedIngredient(Player player, Inventory inventory,
        Recipe recipe, int quality, out int amount, out int extra, int multiplier) {
        if (choice == null || choice.Recipe != recipe)
            return player.GetFirstRequiredItem(inventory, recipe, quality, out amount, out extra, multiplier);
        amount = choice.Cost;
        extra = choice.Extra;
        return choice.Item;
    }

    /// <summary>
    /// Applies the payment patches first and stops with craft false if either fails. Only after
    /// those succeed are the crafting patches applied, and craft becomes true only if all of them
    /// succeed.
    /// </summary>
    internal static void Install(StationService stations, IStorage api, Harmony harmony, ManualLogSource log,
        out bool craft) {
        service = stations;
        storage = api;
        craft = false;
        // A missing target method throws MissingMethodException, which the surrounding try turns
        // into a logged error.
        void patch(Type type, string name, string transpiler, Type[] parameters = null) {
            var original = AccessTools.Method(type, name, parameters) ??
                           throw new MissingMethodException(type.FullName, name);
            harmony.Patch(original, transpiler: new HarmonyMethod(typeof(NativeCrafting), transpiler));
        }
        try {
            patch(typeof(Player), "ConsumeResources", nameof(Consumption));
            patch(typeof(InventoryGui), "SetupRequirement", nameof(RequirementDisplay));
        } catch (Exception e) {
            log.LogError("Remote resource payments disabled. " + e);
            return;
        }
        try {
            patch(typeof(Player), "HaveRequirementItems", nameof(IngredientCheck));
            patch(typeof(Recipe), "GetAmount", nameof(IngredientChoice));
            patch(typeof(InventoryGui), "OnCraftPressed", nameof(CraftStart));
            patch(typeof(InventoryGui), "DoCrafting", nameof(CraftFinish));
            doCrafting = AccessTools.MethodDelegate<Action<InventoryGui, Player>>(
                AccessTools.Method(typeof(InventoryGui), "DoCrafting"));
            patch(typeof(InventoryGui), "UpdateRecipeList", nameof(RecipeList));
            patch(typeof(InventoryGui), "UpdateRecipe", nameof(RecipeUpdate));
            craft = true;
        } catch (Exception e) {
            log.LogError("Station crafting from modules disabled. " + e);
        }
    }

    /// <summary>
    /// Rewrites every call to owner.method whose return type and leading parameter types match the
    /// static wrapper. An instance method's receiver counts as its first parameter. extra supplies
    /// instructions that push the wrapper's trailing arguments.
    /// </summary>
    private static void Redirect(List<CodeInstruction> code, Type owner, string method, string wrapper,
        int expected = 1, params CodeInstruction[] extra) {
        var replacement = typeof(NativeCrafting).GetMethod(wrapper, BindingFlags.Static | BindingFlags.NonPublic) ??
                         throw new MissingMethodException(nameof(NativeCrafting), wrapper);
        var signature = replacement.GetParameters().Select(p => p.ParameterType).ToArray();
        var changed = 0;
        // Iterates backwards so inserting extra instructions before a match never shifts indices
        // that are still to be visited.
        for (var i = code.Count - 1; i >= 0; i--) {
            var current = code[i];
            if (current.opcode != OpCodes.Call && current.opcode != OpCodes.Callvirt) continue;
            if (!(current.operand is MethodInfo original) || original.DeclaringType != owner ||
                original.Name != method || original.ReturnType != replacement.ReturnType) continue;
            var match = original.GetParameters().Select(p => p.ParameterType).ToList();
            if (!original.IsStatic) match.Insert(0, owner);
            if (match.Count + extra.Length != signature.Length ||
                !match.SequenceEqual(signature.Take(match.Count))) continue;
            current.opcode = OpCodes.Call;
            current.operand = replacement;
            // The extra pushes go just before the call, after the original arguments, and take
            // over its labels and exception blocks. Any jump that targeted the call therefore runs
            // the pushes too.
            if (extra.Length > 0) {
                extra[0].labels.AddRange(current.labels);
                extra[0].blocks.AddRange(current.blocks);
                current.labels.Clear();
                current.blocks.Clear();
                code.InsertRange(i, extra);
            }
            changed++;
        }
        // An unexpected number of matches throws, which aborts the patch instead of leaving a
        // partly redirected method.
        if (changed != expected)
            throw new InvalidOperationException(
                $"{owner.Name}.{method} via {wrapper} expected {expected}, found {changed}");
    }

    /// <summary>
    /// Inside ConsumeResources, every ingredient removal goes through RemoveIngredient, which
    /// debits storage only while a payment is charging.
    /// </summary>
    private static IEnumerable<CodeInstruction> Consumption(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        Redirect(code, typeof(Inventory), nameof(Inventory.RemoveItem), nameof(RemoveIngredient));
        return code;
    }

    private static IEnumerable<CodeInstruction> RequirementDisplay(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        // Appends the patched method's arguments 0, 1, 2 and 4, which DisplayCount takes as
        // element, requirement, player and result quality.
        Redirect(code, typeof(Inventory), nameof(Inventory.CountItems), nameof(DisplayCount),
            1, new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Ldarg_S, (byte)4));
        return code;
    }

    /// <summary>
    /// Inside HaveRequirementItems, counts go through Count, which adds the active read totals.
    /// </summary>
    private static IEnumerable<CodeInstruction> IngredientCheck(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        Redirect(code, typeof(Inventory), nameof(Inventory.CountItems), nameof(Count));
        return code;
    }

    /// <summary>
    /// Inside GetAmount, the ingredient pick goes through SelectedIngredient.
    /// </summary>
    private static IEnumerable<CodeInstruction> IngredientChoice(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        Redirect(code, typeof(Player), nameof(Player.GetFirstRequiredItem), nameof(SelectedIngredient));
        return code;
    }

    /// <summary>
    /// Inside OnCraftPressed, the amount calculation goes through StartAmount, which also records
    /// the order.
    /// </summary>
    private static IEnumerable<CodeInstruction> CraftStart(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        Redirect(code, typeof(Recipe), nameof(Recipe.GetAmount), nameof(StartAmount));
        return code;
    }

    /// <summary>
    /// Reroutes all payment-relevant calls in DoCrafting. Each redirect must find its exact count,
    /// four for AddItem, or the whole transpiler throws.
    /// </summary>
    private static IEnumerable<CodeInstruction> CraftFinish(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        Redirect(code, typeof(Recipe), nameof(Recipe.GetAmount), nameof(FinishAmount));
        Redirect(code, typeof(Player), nameof(Player.HaveRequirements), nameof(CheckCommit));
        Redirect(code, typeof(Inventory), nameof(Inventory.ItemCheated), nameof(IsMarked));
        Redirect(code, typeof(Inventory), nameof(Inventory.AddItem), nameof(AddCraftResult), expected: 4);
        Redirect(code, typeof(Inventory), nameof(Inventory.RemoveItem), nameof(PayAlternative));
        Redirect(code, typeof(Player), nameof(Player.ConsumeResources), nameof(PayRequirements));
        return code;
    }

    /// <summary>
    /// The recipe list has two HaveRequirements call sites, and both must be replaced.
    /// </summary>
    private static IEnumerable<CodeInstruction> RecipeList(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        Redirect(code, typeof(Player), nameof(Player.HaveRequirements), nameof(CheckRecipe), 2);
        return code;
    }

    /// <summary>
    /// Besides the availability check, the recipe update's DoCrafting call is routed to
    /// FinishCraft, which is where storage-backed crafts start.
    /// </summary>
    private static IEnumerable<CodeInstruction> RecipeUpdate(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        Redirect(code, typeof(Player), nameof(Player.HaveRequirements), nameof(CheckRecipe));
        Redirect(code, typeof(InventoryGui), "DoCrafting", nameof(FinishCraft));
        return code;
    }

    /// <summary>
    /// Counts a product by prefab identity. A quality of 0 or below matches every quality, and
    /// stacks are summed as long.
    /// </summary>
    private static long ProductCount(Inventory inventory, GameObject prefab, int quality) {
        long total = 0;
        foreach (var item in inventory.GetAllItems())
            if (item.m_dropPrefab == prefab && (quality <= 0 || item.m_quality == quality))
                total += item.m_stack;
        return total;
    }

    /// <summary>
    /// Replaces AddItem in DoCrafting. During a payment it delivers into the actor's backpack only,
    /// never drops on a full inventory, and records the expected product count per prefab and
    /// quality for ResultsIntact.
    /// </summary>
    private static ItemDrop.ItemData AddCraftResult(Inventory inventory, string name, int stack, int quality,
        int variant, long maker, string makerName, Vector2i position, bool cheated, bool pickedUp,
        bool dropIfFull) {
        if (payment?.Order == null)
            return inventory.AddItem(name, stack, quality, variant, maker, makerName, position, cheated, pickedUp, dropIfFull);
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab || stack <= 0 || !ReferenceEquals(inventory, payment.Actor.GetInventory()))
            throw new InvalidOperationException("Unexpected craft result");
        var key = (prefab, quality);
        var existing = ProductCount(inventory, prefab, quality);
        // A later delivery of the same product must start from the count recorded after the
        // previous one. Any difference means the backpack changed mid-craft.
        if (payment.Results.TryGetValue(key, out var counted) && counted != existing)
            throw new InvalidOperationException("Craft result changed before the final payment");
        // dropIfFull is forced false, so a full backpack returns null instead of dropping the
        // result, and the craft is rolled back.
        var item = inventory.AddItem(name, stack, quality, variant, maker, makerName, position, cheated, pickedUp, false);
        if (item == null) throw new ResultDidNotFit();
        // 3 existing units and a stack of 2 must give exactly 5. That 5 is then stored as the
        // expected count.
        if (ProductCount(inventory, prefab, quality) != existing + stack)
            throw new InvalidOperationException("Native craft result was not fully delivered");
        payment.Results[key] = existing + stack;
        return item;
    }

    /// <summary>
    /// An item is spendable only from a visible backpack row and at the current world level or
    /// above. It must not be empty, equipped, queued to equip or a quest item. A negative quality
    /// matches any quality, and a null actor skips the equip checks.
    /// </summary>
    private static bool Spendable(ItemDrop.ItemData item, string name, int quality, int rows, Player actor) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) &&
        item.m_worldLevel >= Game.m_worldLevel && item.m_stack > 0 && item.m_gridPos.y >= 0 &&
        item.m_gridPos.y < rows && !item.m_equipped && !item.m_shared.m_questItem &&
        (actor is null || (!actor.IsItemEquiped(item) && !actor.IsEquipActionQueued(item)));

    private static int LocalCount(Inventory local, string name, int quality, int rows, Player actor) {
        var total = 0;
        foreach (var item in local.GetAllItems()) {
            if (!Spendable(item, name, quality, rows, actor)) continue;
            total = IntegrationPolicy.AddCount(total, item.m_stack);
        }
        return total;
    }

    /// <summary>
    /// True when some required material has backpack units that Spendable rejects. FinishCraft then
    /// avoids the native consumption, which would not make that distinction.
    /// </summary>
    private static bool HasProtectedInput(Player actor, Piece.Requirement[] resources, int quality, bool upgrader) {
        var inventory = actor.GetInventory();
        var rows = PlayerSlots.VisibleRows(inventory);
        foreach (var requirement in resources) {
            if (!requirement.m_resItem || requirement.m_upgraderResource != upgrader ||
                requirement.GetAmount(quality) <= 0) continue;
            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (ProtectedStock(inventory, name, rows, actor)) return true;
        }
        return false;
    }

    /// <summary>
    /// For example, 5 units in the backpack with 1 of them equipped gives 5 against 4, so the stock
    /// counts as protected.
    /// </summary>
    private static bool ProtectedStock(Inventory local, string name, int rows, Player actor) =>
        local.CountItems(name) != LocalCount(local, name, -1, rows, actor);

    /// <summary>
    /// Debits amount units, taking spendable backpack stacks first and then modules in list order.
    /// It verifies the totals before, during and after, and throws on any mismatch. With 4 in the
    /// backpack, 3 in A and 5 in B, a cost of 10 takes 4, 3 and 3, leaving 2 of the starting 12.
    /// </summary>
    private static void Withdraw(Inventory local, IReadOnlyList<Inventory> modules, string name, int amount,
        int quality, int rows, Player actor) {
        // Removes up to required from one module by name and quality, checks the count fell by
        // exactly that much, and returns what is still owed.
        int Debit(Inventory source, int required) {
            var present = source.CountItems(name, quality);
            if (present == 0) return required;
            var remove = Math.Min(present, required);
            source.RemoveItem(name, remove, quality);
            if (source.CountItems(name, quality) != present - remove)
                throw new InvalidOperationException("Native resource removal returned an unexpected amount");
            return required - remove;
        }
        var localCount = LocalCount(local, name, quality, rows, actor);
        long budgeted = localCount;
        foreach (var module in modules) budgeted += module.CountItems(name, quality);
        // The whole amount must be available before anything is removed, so a shortfall fails
        // without a partial debit.
        if (amount <= 0 || budgeted < amount) throw new InvalidOperationException("Insufficient ingredients");
        var needed = amount;
        if (localCount > 0) {
            // Iterates a copy because removing stacks changes the inventory's item list.
            foreach (var item in local.GetAllItems().ToArray()) {
                if (!Spendable(item, name, quality, rows, actor)) continue;
                var remove = Math.Min(item.m_stack, needed);
                if (!local.RemoveItem(item, remove)) throw new InvalidOperationException("Player stack changed");
                needed -= remove;
                if (needed == 0) break;
            }
            if (LocalCount(local, name, quality, rows, actor) != localCount - (amount - needed))
                throw new InvalidOperationException("Native backpack debit did not persist");
        }
        foreach (var module in modules) {
            if (needed == 0) break;
            needed = Debit(module, needed);
        }
        long finalBudget = LocalCount(local, name, quality, rows, actor);
        foreach (var module in modules) finalBudget += module.CountItems(name, quality);
        if (needed != 0 || finalBudget != budgeted - amount)
            throw new InvalidOperationException("Resource stack changed during payment");
    }

    /// <summary>
    /// Replaces ItemCheated in DoCrafting. Beyond the native check, during a payment it inspects
    /// only the modules that will actually be drawn from. That is the cost minus the spendable
    /// backpack units, walked in module order.
    /// </summary>
    private static bool IsMarked(Inventory local, Piece.Requirement[] resources, int quality, bool world) {
        if (local.ItemCheated(resources, quality, world)) return true;
        if (payment == null || !ReferenceEquals(local, payment.Actor.GetInventory())) return false;
        var planned = payment.Ingredient;
        var order = payment.Order;
        foreach (var requirement in resources) {
            if (!requirement.m_resItem || requirement.m_upgraderResource != order.Station.m_upgrader) continue;
            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            // With a planned one-ingredient choice, only that material is inspected, at the chosen
            // item's quality and cost.
            if (planned != null && planned.Item.m_shared.m_name != name) continue;
            var materialQuality = planned?.Item.m_quality ?? quality;
            var remaining = (planned?.Cost ?? checked(requirement.GetAmount(order.Quality) * order.Multiplier)) -
                       LocalCount(local, name, materialQuality, payment.VisibleRows, payment.Actor);
            // With a cost of 6 and 2 spendable in the backpack, 4 remain to cover. If module A
            // holds 3, A is checked and 1 remains, so B is checked as well, and the walk stops
            // once nothing remains.
            foreach (var module in payment.Modules) {
                if (remaining <= 0) break;
                if (module.ItemCheated(name, materialQuality, world)) return true;
                remaining -= module.CountItems(name, materialQuality, world);
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces ConsumeResources in DoCrafting. During a payment it accepts exactly one call
    /// matching the order, sums the costs for the station type into Remaining, and lets the native
    /// routine run while Charging is set. Each of its removals then goes through RemoveIngredient.
    /// </summary>
    private static void PayRequirements(Player player, Piece.Requirement[] resources, int quality,
        int itemQuality, int multiplier) {
        if (payment == null) { player.ConsumeResources(resources, quality, itemQuality, multiplier); return; }
        var order = payment.Order;
        if (payment.Actor != player || !ReferenceEquals(resources, order.Recipe.m_resources) ||
            payment.Charging || payment.Paid || quality != order.Quality ||
            multiplier != order.Multiplier || itemQuality != -1)
            throw new InvalidOperationException("Unexpected recipe payment");
        var upgrader = order.Station.m_upgrader;
        foreach (var req in resources)
            if (req.m_resItem && req.m_upgraderResource == upgrader)
                payment.Remaining += checked(Math.Max(0, req.GetAmount(quality)) * multiplier);
        if (payment.Remaining <= 0) throw new InvalidOperationException("Missing native costs");
        payment.Charging = true;
        try { player.ConsumeResources(resources, quality, itemQuality, multiplier); }
        finally { payment.Charging = false; }
        // Paid is set only when the spends covered every unit. Anything short leaves Paid false
        // and fails the Atomic body.
        payment.Paid = payment.Remaining == 0;
        previewFrame = -1;
    }

    /// <summary>
    /// While charging, each native removal is turned into a Spend against backpack and modules.
    /// Charging is off during the Spend and restored afterwards, even when the Spend throws.
    /// </summary>
    private static void RemoveIngredient(Inventory source, string name, int amount, int quality, bool world) {
        if (payment != null && payment.Charging) {
            payment.Charging = false;
            try { payment.Spend(source, name, amount, quality, world); } finally { payment.Charging = true; }
        } else source.RemoveItem(name, amount, quality, world);
    }

    /// <summary>
    /// Replaces RemoveItem in DoCrafting, which is used for one-ingredient recipes. The removal
    /// must match the planned choice's name, quality, cost and recipe, and it sets Remaining to
    /// that cost before spending.
    /// </summary>
    private static void PayAlternative(Inventory source, string name, int amount, int quality, bool world) {
        if (payment == null) { source.RemoveItem(name, amount, quality, world); return; }
        var planned = payment.Ingredient;
        if (planned == null || planned.Cost != amount || planned.Item.m_quality != quality ||
            planned.Item.m_shared.m_name != name || planned.Recipe != payment.Order.Recipe)
            throw new InvalidOperationException("Alternative ingredient changed");
        payment.Remaining = amount;
        payment.Spend(source, name, amount, quality, world);
        payment.Paid = payment.Remaining == 0;
        previewFrame = -1;
    }

    /// <summary>
    /// What the player pressed craft on, used by FinishCraft and the payment wrappers to reject any
    /// call that differs from it.
    /// </summary>
    private sealed class CraftOrder {
        internal Player Actor;
        internal Recipe Recipe;
        internal CraftingStation Station;
        internal string Core;
        internal int Quality;
        internal int Multiplier;
    }

    /// <summary>
    /// A chosen ingredient for one recipe: the item to report, the cost to charge and the extra
    /// amount value for that requirement.
    /// </summary>
    private sealed class Choice {
        internal Recipe Recipe;
        internal ItemDrop.ItemData Item;
        internal int Cost;
        internal int Extra;
    }

    /// <summary>
    /// Per-commit payment state, created inside the Atomic body and discarded when it ends. Counts
    /// is the module snapshot used by CheckCommit, Results holds the expected product counts, and
    /// Remaining holds the units still to debit.
    /// </summary>
    private sealed class Payment {
        internal readonly Player Actor;
        internal readonly IReadOnlyList<Inventory> Modules;
        internal readonly Totals Counts;
        internal readonly CraftOrder Order;
        internal readonly Dictionary<(GameObject prefab, int quality), long> Results = new Dictionary<(GameObject, int), long>();
        internal readonly int VisibleRows;
        internal Choice Ingredient;
        internal bool Charging;
        internal bool Paid;
        internal long Remaining;

        internal Payment(Player player, IReadOnlyList<Inventory> modules, CraftOrder order) {
            Actor = player;
            Modules = modules;
            Counts = new Totals(modules);
            Order = order ?? throw new ArgumentNullException(nameof(order));
            VisibleRows = PlayerSlots.VisibleRows(player.GetInventory());
            // An unknown backpack layout aborts the payment before anything is debited.
            if (VisibleRows <= 0) throw new InvalidOperationException("Unknown backpack layout");
        }

        internal bool ResultsIntact() {
            // An empty result record counts as intact only at a station whose m_upgrader flag is
            // set.
            if (Results.Count == 0) return Order.Station.m_upgrader;
            foreach (var expected in Results)
                if (ProductCount(Actor.GetInventory(), expected.Key.prefab, expected.Key.quality) != expected.Value)
                    return false;
            return true;
        }

        /// <summary>
        /// Refuses debits after full payment, non-positive amounts, non-world removals and
        /// inventories other than the actor's backpack. Remaining falls only after Withdraw
        /// succeeds.
        /// </summary>
        internal void Spend(Inventory inventory, string name, int amount, int quality, bool world) {
            if (Paid || amount <= 0 || !world || !ReferenceEquals(inventory, Actor.GetInventory()))
                throw new InvalidOperationException("Unexpected resource debit");
            Withdraw(inventory, Modules, name, amount, quality, VisibleRows, Actor);
            Remaining -= amount;
        }
    }

    /// <summary>
    /// Thrown by AddCraftResult when the backpack cannot take a result; FinishCraft catches it to
    /// show the space message.
    /// </summary>
    private sealed class ResultDidNotFit : Exception { }
}
