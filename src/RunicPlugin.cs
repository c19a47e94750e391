/*
 * Registers the plugin: it binds config, sets the static hooks that every RunicNode shares,
 * applies the Harmony patches, adds translations and builds the hammer pieces (core, lectern and
 * shrine) once vanilla prefabs exist. Each frame it ticks the duo logic and the terminal UI, and
 * ticks the stations only after the local side reports ready. BulkDeposit moves eligible stacks
 * from the player's top rows into target inventories, and it re-equips any part of an equipped
 * stack that did not move. CharacterHandoff keeps a hashed pending-transfer file per world and
 * core, so that only one character can finish a transfer. PrefabNames caches prefab names by
 * object identity.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RunicStorage.Assets;
using RunicStorage.Core;
using RunicStorage.Integration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace RunicStorage
{
    /// <summary>
    /// Every peer must run this plugin, and versions must match at patch level, or the connection
    /// is refused.
    /// </summary>
    [BepInPlugin(Guid, "Runic Storage - Runenhain", "1.1.0")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.3")]
    public sealed class RunicPlugin : BaseUnityPlugin
    {
        public const string Guid = "local.runicstorage";
        internal const string CoreName = "RS_RuneCore";
        internal const string DeskName = "RS_RuneTerminal";
        internal const string ModuleName = "RS_StorageModule";
        /// <summary>
        /// Created in Awake and undone in OnDestroy; the services below live for the plugin's
        /// lifetime.
        /// </summary>
        Harmony harmony;
        GameObject templates;
        StationService stations;
        StorageService service;

        void Awake()
        {
            harmony = new Harmony(Guid);
            // Accepted values run from 5 to 100. The lambda passed to StorageService reads .Value
            // on each call, so a changed radius applies without rebuilding the service.
            var radius = Config.Bind("Storage", "Radius", 50f,
                new ConfigDescription("Core radius in metres. Only loaded pieces are accessible.", new AcceptableValueRange<float>(5f, 100f)));
            var effects = Config.Bind("Visuals", "RuneEffects", true, "Show short binding, transfer and upgrade effects.");
            Runes.Enabled = () => effects.Value;
            service = new StorageService(() => radius.Value);
            stations = new StationService(service, Logger, Config);
            // These statics are shared by every RunicNode and must be set before any node exists,
            // because nodes reach storage and the UI only through them.
            RunicNode.Service = service;
            RunicNode.Open = UI.TerminalUI.Open;
            harmony.CreateClassProcessor(typeof(HammerGuard)).Patch();
            harmony.CreateClassProcessor(typeof(RecoveryGuard)).Patch();
            harmony.CreateClassProcessor(typeof(PlacementGuard)).Patch();
            harmony.CreateClassProcessor(typeof(ProfileSaveObserver)).Patch();
            stations.Install(harmony);
            UI.TerminalUI.Install(harmony);
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string> {
                {"rs_core","Rune core"},{"rs_core_desc","Select this stone to bind nearby lecterns and storage modules."},
                {"rs_terminal","Runic lectern"},{"rs_terminal_desc","Store items and upgrade linked rune shrines."},
                {"rs_module","Rune shrine"},{"rs_module_desc","Stores 32 stacks. Upgrade this shrine at a linked lectern."}});
            LocalizationManager.Instance.GetLocalization().AddTranslation("German", new Dictionary<string, string> {
                {"rs_core","Runenkern"},{"rs_core_desc","Wähle diesen Stein aus, um Pulte und Speichermodule in der Nähe zu verbinden."},
                {"rs_terminal","Runenpult"},{"rs_terminal_desc","Verwalte Vorräte und verbessere verbundene Runenschreine."},
                {"rs_module","Runenschrein"},{"rs_module_desc","Fasst 32 Stapel. Am verbundenen Runenpult erweiterbar."}});
            // Pieces can only be built once vanilla prefabs are loaded, since the costs and
            // effects copy from them.
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
            PieceManager.OnPiecesRegistered += Inspect;
            var listed = Config.Bind("Storage", "AllowListedServer", false, "Allow storage on a listed server only if you trust every player. Each client verifies its own backpack.");
            Friends.Duo.Install(Logger, () => radius.Value, () => listed.Value);
            // Duo.BeforeShutdown runs as a prefix, so it sees the game state before Game.Shutdown
            // tears it down.
            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Shutdown), new[] { typeof(bool) }), prefix: new HarmonyMethod(typeof(Friends.Duo), nameof(Friends.Duo.BeforeShutdown)));
            Logger.LogInfo("Runenhain for solo play and trusted co-op (alpha). The host keeps storage data locally, including for cloud worlds.");
        }

        void AddPieces()
        {
            // Unsubscribing first means a later firing of the event cannot register the pieces
            // twice.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
            templates = new GameObject("RunicStorage_Templates");
            // The templates hang under an inactive root, so their components stay dormant and the
            // templates never act as placed world objects.
            templates.SetActive(false);
            templates.transform.SetParent(transform, false);
            Art.ResolveSurface(PrefabManager.Instance.GetPrefab("piece_workbench"), PrefabManager.Instance.GetPrefab("wood_floor"), PrefabManager.Instance.GetPrefab("forge"));
            var definitions = new[] {
                Build(NodeKind.Core, CoreName, "core", "core", "stone_wall_2x1", new Dictionary<string,int>{{"Stone",20},{"Bronze",4},{"SurtlingCore",3}}),
                Build(NodeKind.Terminal, DeskName, "terminal", "terminal", "piece_workbench", new Dictionary<string,int>{{"FineWood",10},{"Bronze",2},{"SurtlingCore",1}}),
                Build(NodeKind.Module, ModuleName, "module", "module1", "piece_chest_wood", Rules.GetTier(1).Cost) };
            // A failed registration aborts loading, so the game never runs with only some of the
            // pieces.
            foreach (var piece in definitions) if (!PieceManager.Instance.AddPiece(piece)) throw new InvalidOperationException("Hammer registration failed.");
            Logger.LogInfo("Registered rune core, lectern and shrine.");
        }

        CustomPiece Build(NodeKind kind, string prefab, string token, string key, string effectPrefab, IReadOnlyDictionary<string,int> costs)
        {
            var root = new GameObject(prefab);
            root.transform.SetParent(templates.transform, false);
            Art.AddStructure(root, key);
            // Persistent means placed pieces are saved with the world.
            var view = root.AddComponent<ZNetView>(); view.m_persistent = true; view.m_type = ZDO.ObjectType.Solid;
            var piece = root.AddComponent<Piece>();
            piece.m_enabled = piece.m_canBeRemoved = piece.m_canRotate = true; piece.m_noInWater = true; piece.m_noClipping = true;
            var wear = root.AddComponent<WearNTear>();
            // The core is stone with 1000 health; the lectern and shrine are hardwood with 500.
            // Only shrines support other pieces, and only the lectern takes roof wear.
            wear.m_materialType = kind == NodeKind.Core ? WearNTear.MaterialType.Stone : WearNTear.MaterialType.HardWood;
            wear.m_health = kind == NodeKind.Core ? 1000 : 500;
            wear.m_supports = kind == NodeKind.Module;
            wear.m_noRoofWear = kind != NodeKind.Terminal;
            wear.m_noSupportWear = false;
            wear.m_autoCreateFragments = false;
            var placeTemplate = PrefabManager.Instance.GetPrefab(effectPrefab);
            // Effects copy from the named vanilla prefab only when it and its component exist;
            // otherwise the defaults stay.
            if (placeTemplate && placeTemplate.TryGetComponent(out Piece source)) piece.m_placeEffect = source.m_placeEffect;
            if (placeTemplate && placeTemplate.TryGetComponent(out WearNTear sourceWear)) { wear.m_hitEffect = sourceWear.m_hitEffect; wear.m_destroyedEffect = sourceWear.m_destroyedEffect; }
            var node = root.AddComponent<RunicNode>();
            node.Kind = kind;
            var visuals = new GameObject("visual"); visuals.transform.SetParent(root.transform, false);
            // All three wear states point at one visual root, so damage never swaps the model.
            // Tier switching is done through node.Models instead.
            wear.m_new = wear.m_worn = wear.m_broken = visuals;
            // Shrines get one model per tier and other pieces get one. Only index 0 starts active;
            // with three tiers, models module1 to module3 are built and module1 shows.
            node.Models = new GameObject[kind == NodeKind.Module ? Rules.Tiers.Count : 1];
            for (int i = 0; i < node.Models.Length; i++) {
                var model = Art.Create(kind == NodeKind.Module ? "module" + (i+1) : key);
                model.transform.SetParent(visuals.transform, false);
                model.SetActive(i == 0);
                node.Models[i] = model;
            }
            // The final true on each requirement marks the resources as recovered when the piece
            // is removed.
            return new CustomPiece(root, false, new PieceConfig { Name = "$rs_" + token, Description = "$rs_" + token + "_desc", Icon = Art.Icon(key), PieceTable = "Hammer", Category = "Crafting", CraftingStation = "forge", Enabled = true, Requirements = costs.Select(kv => new RequirementConfig(kv.Key, kv.Value, 0, true)).ToArray() });
        }

        void Inspect()
        {
            // Skips logging until both the object database and the scene exist, because tier
            // availability depends on them.
            if (!ObjectDB.instance || !ZNetScene.instance) return;
            foreach (var tier in Rules.Tiers) Logger.LogInfo($"Tier {tier.Level} {tier.Name}: {(TerminalSession.Available(tier) ? "available" : "missing prefab or station")}");
        }

        void Update()
        {
            if (service == null) return;
            Friends.Duo.Tick();
            UI.TerminalUI.Tick();
            // Station ticks wait for Duo.LocalReady, while the UI and duo logic tick on every
            // frame.
            if (Friends.Duo.LocalReady) stations.Tick();
        }

        void OnDestroy()
        {
            UI.TerminalUI.Close();
            Friends.Duo.Reset();
            UI.InventoryStars.Clear();
            UI.PinBook.Clear();
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
            PieceManager.OnPiecesRegistered -= Inspect;
            // The null check covers a shutdown after Awake failed before Harmony was created.
            harmony?.UnpatchSelf();
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile), new[] { typeof(bool), typeof(bool) })]
    internal static class ProfileSaveObserver {
        // Priority.First lets the gate record the save frame before other prefixes run; with no
        // service yet this does nothing.
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Prefix() => RunicNode.Service?.Gate.ObserveProfileSave(Time.frameCount);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    static class PlacementGuard {
        /// <summary>
        /// Returning false cancels the vanilla placement. Non-rune pieces always pass. Rune pieces
        /// need Duo.CheckPlacement, and shrines also need tier 1 to be available.
        /// </summary>
        static bool Prefix(Piece __0) => !__0 || !__0.TryGetComponent(out RunicNode node) ||
            (Friends.Duo.CheckPlacement() && (node.Kind != NodeKind.Module || TerminalSession.Available(Rules.GetTier(1))));
    }

    internal static class BulkDeposit
    {
        /// <summary>
        /// Works in two passes. The first validates every entry and returns false before anything
        /// moves; the second stores the eligible stacks. Rows must lie between 1 and the inventory
        /// height, and ExistingMaterials needs a non-null existing set.
        /// </summary>
        internal static bool Apply(StackSnapshot entries, Inventory local, int rows,
            IReadOnlyList<Inventory> targets, DepositMode mode, ISet<string> stars,
            ISet<string> existing, Func<ItemDrop.ItemData, bool> isProtected,
            out int requested, out int moved, Player owner = null)
        {
            requested = moved = 0;
            if (rows <= 0 || stars == null || !NativeItems.ValidLayout(local) || rows > local.GetHeight() ||
                (mode != DepositMode.Materials && mode != DepositMode.ExistingMaterials && mode != DepositMode.All) ||
                (mode == DepositMode.ExistingMaterials && existing == null)) return false;
            for (int i = 0; i < entries.LocalCount; i++) {
                var entry = entries.Local(i);
                var item = entry.Original;
                // Each snapshot entry must belong to local, still be valid, sit in a row below
                // rows and have a prefab name. One bad entry rejects the whole deposit.
                if (!ReferenceEquals(entry.Source, local) || !entry.Valid || item.m_gridPos.y < 0 ||
                    item.m_gridPos.y >= rows || string.IsNullOrEmpty(entry.Prefab)) return false;
            }
            for (int i = 0; i < entries.LocalCount; i++) {
                var entry = entries.Local(i);
                var item = entry.Original;
                // Rules.AutoStoreEligible decides each stack from the mode, its protection,
                // whether it is in row 0, the starred set, whether it is a material and whether
                // it is already stored.
                if (!Rules.AutoStoreEligible(mode, isProtected(item), item.m_gridPos.y == 0,
                    stars.Contains(entry.Prefab), item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material,
                    existing != null && existing.Contains(entry.Prefab))) continue;
                // Checked arithmetic throws on overflow rather than wrapping. moved can fall short
                // of requested: stacks of 50 and 20 with room for 60 give requested 70 and moved
                // 60.
                requested = checked(requested + item.m_stack);
                moved = checked(moved + Store(owner, local, item, item.m_stack, targets));
            }
            return true;
        }

        /// <summary>
        /// Blocks quest items, items with a queued equip action, and items flagged equipped that
        /// the player does not report as equipped.
        /// </summary>
        internal static bool Blocked(Player player, ItemDrop.ItemData item)
            => item.m_shared.m_questItem || player.IsEquipActionQueued(item) || item.m_equipped && !player.IsItemEquiped(item);

        internal static int Store(Player player, Inventory local, ItemDrop.ItemData item, int amount,
            IReadOnlyList<Inventory> targets)
        {
            // With no player, the items simply move and no equipment state is touched.
            if (player == null) return NativeItems.Move(local, item, amount, targets);
            if (!player.IsItemEquiped(item)) {
                int full = item.m_stack;
                int stored = NativeItems.Move(local, item, amount, targets);
                // Unequips only when every unit left; a partial move leaves the item in local.
                if (stored > 0 && stored == full) player.UnequipItem(item, false);
                return stored;
            }

            // There is no high-level rollback for the precise equipped stack.
            // Synchronously reattach any unmoved amount before this transaction
            // can be followed by a profile save.
            player.UnequipItem(item, false);
            // After unequipping, the item must still be unprotected and still present, or the
            // deposit aborts before anything moves.
            if (NativeItems.Protected(player, item) || !local.ContainsItem(item))
                throw new InvalidOperationException("Equipment changed during deposit.");
            int deposited = NativeItems.Move(local, item, amount, targets);
            // Any remainder left in local is equipped again, so the player keeps the equipped
            // stack that did not move.
            if (local.ContainsItem(item) && !player.EquipItem(item, false))
                throw new InvalidOperationException("Could not restore unstored equipment.");
            return deposited;
        }
    }

    /// <summary>
    /// The file lives under config/RunicStorage/checks as "world-core.pending". It holds ASCII text
    /// (the prefix plus a player id) followed by the SHA-256 of that text. With no file, actor is
    /// 0. A valid file sets actor and fromDisk. Any other file makes the record Unreadable.
    /// </summary>
    internal sealed class CharacterHandoff
    {
        readonly string path; readonly string prefix; long actor; bool fromDisk;
        internal bool Unreadable { get; private set; }
        /// <summary>
        /// True only while a record names some other nonzero player.
        /// </summary>
        internal bool RequiresOther(long player) => actor != 0 && actor != player;
        internal CharacterHandoff(string config, long world, string core)
        {
            // The core must parse as a GUID in 32-digit "N" form, so the file stem has one
            // spelling per core.
            if (string.IsNullOrEmpty(config) || !Guid.TryParseExact(core, "N", out var id))
                throw new ArgumentException("Invalid local receipt key");
            var stem = world.ToString(CultureInfo.InvariantCulture) + "-" + id.ToString("N");
            path = Path.Combine(config, "RunicStorage", "checks", stem + ".pending");
            prefix = "RunicStorage 1 " + stem + " ";
            try
            {
                byte[] bytes = Read();
                // The last 32 bytes are the SHA-256 hash. A payload no longer than the prefix has
                // no id digits.
                int payload = bytes.Length - 32;
                if (payload <= prefix.Length) { Unreadable = true; return; }
                string text = Encoding.ASCII.GetString(bytes, 0, payload);
                // Comparing against a freshly built record checks the hash and the id spelling
                // together. Text ending in "+7" or "007" parses as 7 but encodes back as "7", so
                // it is rejected.
                if (!text.StartsWith(prefix, StringComparison.Ordinal) ||
                    !long.TryParse(text.Substring(prefix.Length), NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out actor) || actor == 0 || !Equal(bytes, Record(actor)))
                {
                    Unreadable = true; return;
                }
                fromDisk = true;
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (IOException) { Unreadable = true; }
            catch (UnauthorizedAccessException) { Unreadable = true; }
        }
        byte[] Record(long player)
        {
            var payload = Encoding.ASCII.GetBytes(prefix + player.ToString(CultureInfo.InvariantCulture));
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(payload);
            // Appends the 32-byte hash after the text, giving the exact layout the constructor
            // parses.
            Array.Resize(ref payload, payload.Length + hash.Length);
            Buffer.BlockCopy(hash, 0, payload, payload.Length - hash.Length, hash.Length);
            return payload;
        }
        static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        byte[] Read()
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Records larger than 160 bytes are treated as read failures, so the caller marks them
            // Unreadable.
            if (stream.Length > 160) throw new IOException("Invalid verification record");
            using var reader = new BinaryReader(stream);
            return reader.ReadBytes((int)stream.Length);
        }
        internal bool Matches(long player, string worldMark, string playerMark)
        {
            // Fails when the record is unreadable, the player id is 0, another player holds the
            // record or the marks are inconsistent. With nothing on disk, the match succeeds at
            // once.
            if (Unreadable || player == 0 || RequiresOther(player) || !TransactionGate.Consistent(worldMark, playerMark)) return false;
            if (!fromDisk) return true;
            // The file is read again and must match this player's record before it is deleted.
            // Only then is actor cleared, so a new Reserve can run.
            try { if (!Equal(Read(), Record(player))) { Unreadable = true; return false; } File.Delete(path); fromDisk = false; actor = 0; return true; }
            catch (IOException) { Unreadable = true; return false; }
            catch (UnauthorizedAccessException) { Unreadable = true; return false; }
        }
        internal void Reserve(long player)
        {
            // Refuses while an on-disk record awaits Matches or another player holds one. Calling
            // again for the current actor in this session returns early.
            if (Unreadable || fromDisk || player == 0 || RequiresOther(player))
                throw new InvalidOperationException("The preceding character transfer needs verification.");
            if (actor == player) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var payload = Record(player);
            // CreateNew throws if the file already exists, so an earlier record is never
            // overwritten. Flush(true) forces the bytes to disk.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(payload, 0, payload.Length);
                stream.Flush(true);
            }
            // Reading the file back confirms the write before actor is set.
            if (!Equal(Read(), payload)) throw new IOException("Character marker write failed.");
            actor = player;
        }
    }

    internal sealed class PrefabNames
    {
        internal void Clear() => names.Clear();
        /// <summary>
        /// An item without a drop prefab returns an empty string and adds nothing to the cache.
        /// </summary>
        internal string Get(ItemDrop.ItemData item)
        {
            var prefab = item?.m_dropPrefab;
            // The pattern "is null" skips Unity's overloaded null check, so a destroyed object
            // that is still referenced is looked up as usual.
            if (prefab is null) return "";
            // Each drop prefab object is resolved through NativeItems.Prefab once and then served
            // from the cache until Clear runs.
            if (!names.TryGetValue(prefab, out var value)) names.Add(prefab, value = NativeItems.Prefab(item));
            return value;
        }
        readonly Dictionary<GameObject, string> names = new(ByReference);
        internal static readonly IEqualityComparer<GameObject> ByReference = new Identity();
        /// <summary>
        /// Compares by reference and uses the runtime identity hash, so GameObject's own equality
        /// and hashing overrides play no part in cache lookups.
        /// </summary>
        sealed class Identity : IEqualityComparer<GameObject>
        {
            public bool Equals(GameObject a, GameObject b) => ReferenceEquals(a, b);
            public int GetHashCode(GameObject obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
