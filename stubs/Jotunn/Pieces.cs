// Stand-in for Jotunn's PrefabManager, PieceManager and CustomPiece (mod library, not served by any
// registry). GetPrefab resolves registered custom pieces first, then the game's own ZNetScene and
// ObjectDB. AddPiece registers a piece into the game at once when the game's ZNetScene and ObjectDB
// exist (else at the next RegisterPieces): its prefab joins ZNetScene and the named piece table, its
// crafting station and requirements resolve through the game's lookups onto the Piece component.
// Host-side addition: Jotunn raises its two events from its own hooks into the game start-up; here the
// host calls PrefabManager.RaiseVanillaPrefabsAvailable() once ObjectDB and ZNetScene are filled, and
// PieceManager.RegisterPieces() after that, which registers any pending piece and raises
// OnPiecesRegistered.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        internal GameObject PiecePrefab { get; }
        internal Piece Piece { get; }
        internal PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig ?? new PieceConfig();
            Piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null;
            if (!Piece) return;
            if (Config.Name != null) Piece.m_name = Config.Name;
            if (Config.Description != null) Piece.m_description = Config.Description;
            if (Config.Icon) Piece.m_icon = Config.Icon;
            if (Config.Category != null && Enum.TryParse(Config.Category, true, out Piece.PieceCategory category)) Piece.m_category = category;
            Piece.m_enabled = Config.Enabled;
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Host-side: the game's prefabs are loaded (Jotunn raises this from its own hooks).</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            var custom = PieceManager.Instance.Find(name);
            if (custom != null) return custom.PiecePrefab;
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab && ObjectDB.instance) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab ? prefab : null;
        }
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;
        readonly List<CustomPiece> pieces = new();
        readonly HashSet<CustomPiece> registered = new();

        internal CustomPiece Find(string name) => pieces.FirstOrDefault(p => p.PiecePrefab && p.PiecePrefab.name == name);

        /// <summary>
        /// False for a piece without a prefab or Piece component, a name already taken, or (when the
        /// game is up) a piece whose table, station or requirement items cannot be found.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.PiecePrefab || !customPiece.Piece) return false;
            pieces.RemoveAll(p => !p.PiecePrefab);
            var name = customPiece.PiecePrefab.name;
            if (Find(name) != null || ZNetScene.instance && ZNetScene.instance.GetPrefab(name)) return false;
            if (GameReady() && !Register(customPiece)) return false;
            pieces.Add(customPiece);
            return true;
        }

        /// <summary>Host-side: registers pending pieces into the current game and raises OnPiecesRegistered.</summary>
        public static void RegisterPieces()
        {
            Instance.pieces.RemoveAll(p => !p.PiecePrefab);
            if (GameReady()) foreach (var piece in Instance.pieces) Instance.Register(piece);
            OnPiecesRegistered?.Invoke();
        }

        static bool GameReady() => ZNetScene.instance && ObjectDB.instance;

        bool Register(CustomPiece custom)
        {
            if (registered.Contains(custom) && ZNetScene.instance.GetPrefab(custom.PiecePrefab.name)) return true;
            var config = custom.Config;
            var table = FindTable(config.PieceTable);
            if (!table) return false;
            CraftingStation station = null;
            if (!string.IsNullOrEmpty(config.CraftingStation))
            {
                var stationPrefab = ZNetScene.instance.GetPrefab(config.CraftingStation);
                station = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
                if (!station) return false;
            }
            var requirements = new List<Piece.Requirement>();
            foreach (var need in config.Requirements ?? Array.Empty<RequirementConfig>())
            {
                var item = ObjectDB.instance.GetItemPrefab(need.Item);
                var drop = item ? item.GetComponent<ItemDrop>() : null;
                if (!drop) return false;
                requirements.Add(new Piece.Requirement { m_resItem = drop, m_amount = need.Amount, m_amountPerLevel = need.AmountPerLevel, m_recover = need.Recover });
            }
            custom.Piece.m_craftingStation = station;
            custom.Piece.m_resources = requirements.ToArray();
            if (!table.m_pieces.Contains(custom.PiecePrefab)) table.m_pieces.Add(custom.PiecePrefab);
            ZNetScene.instance.AddPrefab(custom.PiecePrefab);
            registered.Add(custom);
            return true;
        }

        /// <summary>A table is named by its tool item ("Hammer") or by its own name ("_HammerPieceTable").</summary>
        static PieceTable FindTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var item in ObjectDB.instance.m_items)
            {
                var drop = item ? item.GetComponent<ItemDrop>() : null;
                var table = drop ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table && (item.name == name || table.name == name || table.name == "_" + name + "PieceTable")) return table;
            }
            return null;
        }
    }
}
