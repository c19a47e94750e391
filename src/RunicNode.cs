/*
 * Identifies each storage piece and loads its contents safely. On the owning client, while the
 * service is offline, Initialize reads the node's ID from its ZDO, or creates one for a brand-new
 * piece. Modules then fill an inventory page by page in a coroutine that shares a time budget of
 * about 4 ms per frame across all nodes. Before and after the load notification, it checks that
 * owner, ID, format and stored pages have not changed. Only then does it publish the node in the
 * static Loaded and ByInventory registries. Any exception locks the node and leaves its ZDO data
 * untouched, and two Harmony patches stop protected nodes from being removed with the hammer or
 * destroyed by wear.
 */
using BepInEx;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace RunicStorage
{
    public sealed class RunicNode : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Holds nodes that have a published ID; Finish scans it to reject a second live node with
        /// the same ID.
        /// </summary>
        internal static readonly HashSet<RunicNode> Loaded = new HashSet<RunicNode>();
        /// <summary>
        /// Maps an inventory back to its node. Borrow and LoadPages add to it, while ReturnStock
        /// and OnDestroy remove from it; Dictionary.Add throws if the inventory is already mapped.
        /// </summary>
        internal static readonly Dictionary<Inventory, RunicNode> ByInventory = new();
        internal BeforeImage Checkpoint;
        internal static StorageService Service;
        internal static Action<ITerminal> Open;
        internal ZNetView View { get; private set; }
        internal string Id { get; private set; }
        internal Inventory Items { get; private set; }
        /// <summary>
        /// A core is bound to itself; any other kind reads its binding from the ZDO, and that is an
        /// empty string when the node is unbound.
        /// </summary>
        internal string CoreId => Kind == NodeKind.Core ? Id : Data.GetString(Binding, "");
        const string Identity = "RunicStorage.Id";
        const string Binding = "RunicStorage.Core";
        const string Format = "RunicStorage.Format";
        public NodeKind Kind;
        public GameObject[] Models;
        internal ZDO Data => View.GetZDO();
        internal int Tier { get; set; }

        internal long Revision => State?.Revision ?? 0;
        internal Core.ModulePages State { get; set; }
        internal string ReceiptKey { get; private set; }
        /// <summary>
        /// True only when the given core is valid, its ID equals this node's CoreId, this node's
        /// pages are loaded, and Friends.Duo holds this node.
        /// </summary>
        internal bool ConfirmedBy(RunicNode core) => core && core.Valid && core.Id == CoreId && State != null && Friends.Duo.Holds(this);
        /// <summary>
        /// The ID can be set once; publishing the same ID again is allowed, but a different one
        /// throws.
        /// </summary>
        internal void Publish(string id) { if (Id != null && Id != id) throw new InvalidDataException("A loaded piece changed identity."); Id = id; Loaded.Add(this); }

        /// <summary>
        /// Static, so the frame stamp and start time are shared by every loading coroutine and the
        /// 4 ms budget is per frame, not per node.
        /// </summary>
        static int loadFrame;
        static float loadStarted;
        bool loading;

        /// <summary>
        /// Swaps in an inventory supplied from outside. ReturnStock runs first so the previous
        /// inventory is unregistered before the new one is added.
        /// </summary>
        internal void Borrow(Inventory stock, Core.ModulePages state)
        {
            ReturnStock();
            Tier = state.Tier;
            Checkpoint = NativeItems.NotifyLoaded(stock);
            Items = stock;
            State = state;
            ByInventory.Add(stock, this);
            ShowTier();
        }

        /// <summary>
        /// Drops the loaded contents but keeps Id and Tier.
        /// </summary>
        internal void ReturnStock()
        {
            if (Items != null) ByInventory.Remove(Items);
            State = null;
            Checkpoint = null;
            Items = null;
        }
        internal bool Locked { get; private set; }
        /// <summary>
        /// `this` is Unity's destroyed-object check; a locked node is never valid.
        /// </summary>
        internal bool Valid => this && isActiveAndEnabled && View && View.IsValid() && Id != null && !Locked;

        void Start()
        {
            View = GetComponent<ZNetView>();
            if (View && View.IsValid()) Friends.Duo.Attach(this);
        }

        void OnDestroy()
        {
            Friends.Duo.Detach(this);
            Loaded.Remove(this);
            if (Items != null) ByInventory.Remove(Items);
        }
        internal void Initialize()
        {
            // Runs at most once per node: only on the owner, only while offline, and never after
            // locking, during loading or once an ID exists.
            if (Locked || loading || Id != null || !View || !View.IsOwner() || !StorageService.Offline) return;
            try
            {
                string id = Data.GetString(Identity, "");
                int format = Data.GetInt(Format, 0);
                // When no ID, format, page data or binding is present, the piece is treated as
                // new. Anything else must be format 2 with a 32-hex-digit "N" GUID, or it is
                // locked.
                if (id == "" && format == 0 && Data.GetByteArray("RunicStorage.RMS2", null) == null &&
                    Data.GetByteArray("RunicStorage.RMS1", null) == null && Data.GetString(Binding, "") == "")
                {
                    id = Guid.NewGuid().ToString("N");
                    if (Kind == NodeKind.Module) PageStorage.Save(Data, Core.ModulePages.Empty());
                    Data.Set(Identity, id);
                    Data.Set(Format, 2);
                }
                else if (format != 2 || !Guid.TryParseExact(id, "N", out _))
                    throw new InvalidDataException("Unknown node schema or missing ID.");
                if (Kind == NodeKind.Module)
                {
                    State = PageStorage.Read(Data);
                    Tier = State.Tier;
                    // Starts from an empty inventory sized for the tier; the coroutine fills it
                    // page by page.
                    Items = PageStorage.Empty(Tier);
                    ShowTier();
                    // The loading flag makes Initialize return early until the coroutine finishes,
                    // stops or locks the node.
                    loading = true;
                    StartCoroutine(LoadPages(id));
                }
                else Finish(id);
            }
            catch (Exception e) { Quarantine(e); }
        }

        IEnumerator LoadPages(string id)
        {
            for (int page = 0; page < State.Count; page++)
            {
                // Waits a frame only when a page was already loaded this frame and more than 4 ms
                // have passed since the first one. Example: a page starting at 3 ms runs, but the
                // next check at 5 ms yields. The check happens before loading, so a single page
                // can run past the budget.
                while (loadFrame == Time.frameCount && Time.realtimeSinceStartup - loadStarted > .004f)
                    yield return null;
                // The first page loaded in a new frame restarts the budget clock.
                if (loadFrame != Time.frameCount) { loadFrame = Time.frameCount; loadStarted = Time.realtimeSinceStartup; }
                try
                {
                    // Losing ownership or leaving offline mode stops loading without locking. Id
                    // stays null, so a later Initialize can start again.
                    if (!View || !View.IsOwner() || !StorageService.Offline) { loading = false; yield break; }
                    PageStorage.LoadInto(Items, State, page);
                }
                catch (Exception e) { Quarantine(e); yield break; }
            }
            try
            {
                // Ownership may move while inventory notifications propagate;
                // never register or finish a piece under a newly transferred ZDO.
                if (!PageStorage.Matches(Data, State))
                    throw new InvalidDataException("Inventory changed during load.");
                // NotifyLoaded can run other code, so everything is checked again afterwards
                // before the node is published.
                NativeItems.Validate(Items);
                Checkpoint = NativeItems.NotifyLoaded(Items);
                if (!View || !View.IsOwner() || !StorageService.Offline || !PageStorage.Matches(Data, State) ||
                    Data.GetString(Identity, "") != id || Data.GetInt(Format, 0) != 2)
                    throw new InvalidDataException("Storage identity, owner or pages changed during load notification.");
                Finish(id);
                // Registered only after Finish succeeds, so a duplicate ID never enters
                // ByInventory.
                ByInventory.Add(Items, this);
                loading = false;
            }
            catch (Exception e) { Quarantine(e); }
        }

        void Quarantine(Exception e)
        {
            // Permanent for this instance: Initialize returns early and Valid stays false, while
            // the ZDO is never rewritten.
            Locked = true;
            loading = false;
            Debug.LogError("[RunicStorage] Locked node, retained original data. " + e);
        }

        void Finish(string id)
        {
            // `other &&` skips destroyed objects still held in the set.
            if (Loaded.Any(other => other && other != this && other.Id == id))
                throw new InvalidDataException("Duplicate storage identity.");
            // Id is assigned only after the duplicate check, so a duplicate stays without an ID
            // and is locked by the caller's catch.
            ReceiptKey = "RunicStorage.Receipt." + id;
            Id = id;
            Runes.Cast(Spell.Wake, this);
        }
        internal void ShowTier()
        {
            if (Models == null) return;
            // Tier t shows Models[t-1] and hides the rest; a tier of 0 or past the array hides
            // every model.
            for (int i = 0; i < Models.Length; i++) if (Models[i]) Models[i].SetActive(i == Tier - 1);
        }
        public string GetHoverName() => Localization.instance.Localize(GetComponent<Piece>().m_name);
        public float GetHoverOffset() => 0f;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public string GetHoverText()
        {
            return Friends.Duo.Hint(this, GetHoverName());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return Friends.Duo.Interact(this, user, hold, alt);
        }

        /// <summary>
        /// Counts as empty only with a loaded inventory holding no items, an unchanged checkpoint,
        /// and ZDO pages that still match State.
        /// </summary>
        bool EmptyAndVerified() => Items != null && Items.NrOfItems() == 0 && Checkpoint != null && !Checkpoint.Changed(false) && State != null && PageStorage.Matches(Data, State);

        internal bool Protected() => !Friends.Duo.Removable(this);

        /// <summary>
        /// Searches saved module and terminal ZDOs for one bound to this Id. It answers true when
        /// ZDOMan is absent or when an incomplete scan stops advancing its cursor, so an uncertain
        /// result counts as linked.
        /// </summary>
        bool PersistedLinks()
        {
            if (ZDOMan.instance == null) return true;
            foreach (string prefab in new[] { "RS_StorageModule", "RS_RuneTerminal" })
            {
                List<ZDO> list = new(); int cursor = 0; bool complete;
                do
                {
                    list.Clear(); int before = cursor;
                    complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref cursor);
                    if (list.Any(z => z.GetString(Binding, "") == Id)) return true;
                    if (!complete && cursor <= before) return true;
                } while (!complete);
            }
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    static class HammerGuard
    {
        /// <summary>
        /// Can only turn an allowed removal into a refusal: a protected node, or one the local
        /// player cannot access through Service, cannot be removed.
        /// </summary>
        static void Postfix(Piece __instance, ref bool __result)
        {
            if (__result && __instance.TryGetComponent(out RunicNode node))
                __result = !node.Protected() && RunicNode.Service.Accessible(Player.m_localPlayer, node.View);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
    static class RecoveryGuard
    {
        static bool Prefix(WearNTear __instance)
        {
            // Non-nodes and unlinked nodes are destroyed normally. Returning false skips Destroy
            // for linked nodes, and only the owner writes health back to 1.
            if (!__instance.TryGetComponent(out RunicNode node) || Friends.Duo.Unlinked(node)) return true;
            if (node.View && node.View.IsOwner()) node.Data.Set(ZDOVars.s_health, 1f);
            return false;
        }
    }
}
