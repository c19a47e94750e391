/*
 * The host's part of the start: what the game and BepInEx do around the plug-in, and no more. It
 * builds the stand-in game's prefabs (items, stations and their recipes, vanilla pieces, the hammer,
 * the player), loads RunicPlugin through the BepInEx stand-in's chainloader, raises Jotunn's two
 * events where Jotunn raises them, starts the world as host (with or without a local player) or
 * joins one, and runs frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RunicStorage.Example
{
    public sealed class HostOptions
    {
        /// <summary>Folder holding the save path (save/) and BepInEx's config path (config/).</summary>
        public string Folder = Path.Combine(Path.GetTempPath(), "runic-example");
        public string World = "Runenhain";
        public string Character = "Astrid";
        /// <summary>The game's language setting, read before the plug-in loads.</summary>
        public string Language = "English";
        /// <summary>As host, the port to listen on (0: any free one, -1: none, a local world); with Join set, the host's port.</summary>
        public int Port = -1;
        public string Join;
        public bool Dedicated;
        /// <summary>The host is listed on the game's community server list.</summary>
        public bool Public;
        /// <summary>Writes each log line to the console as it comes.</summary>
        public bool Echo;
    }

    public sealed class Host
    {
        public readonly List<string> Log = new List<string>();
        public readonly HostOptions Options;
        public Player Player => Player.m_localPlayer;
        public int ListenPort { get; private set; }
        /// <summary>A joined game's connection to its host.</summary>
        public ServerLink Link { get; private set; }
        GameObject prefabs, main;
        static Host current;

        /// <summary>Item prefabs: name (also the shared name), type, stack size.</summary>
        static readonly (string Name, ItemDrop.ItemData.ItemType Type, int Stack)[] Items = {
            ("Wood", ItemDrop.ItemData.ItemType.Material, 50), ("Stone", ItemDrop.ItemData.ItemType.Material, 50),
            ("FineWood", ItemDrop.ItemData.ItemType.Material, 50), ("Resin", ItemDrop.ItemData.ItemType.Material, 50),
            ("Bronze", ItemDrop.ItemData.ItemType.Material, 50), ("Iron", ItemDrop.ItemData.ItemType.Material, 50),
            ("Silver", ItemDrop.ItemData.ItemType.Material, 50), ("BlackMetal", ItemDrop.ItemData.ItemType.Material, 50),
            ("Eitr", ItemDrop.ItemData.ItemType.Material, 50), ("FlametalNew", ItemDrop.ItemData.ItemType.Material, 50),
            ("SurtlingCore", ItemDrop.ItemData.ItemType.Material, 50), ("Raspberry", ItemDrop.ItemData.ItemType.Consumable, 50),
            ("Torch", ItemDrop.ItemData.ItemType.Torch, 1), ("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1),
            ("Copper", ItemDrop.ItemData.ItemType.Material, 50), ("Tin", ItemDrop.ItemData.ItemType.Material, 50) };

        Host(HostOptions options) { Options = options; }

        public static Host Start(HostOptions options = null)
        {
            current?.Stop();
            var host = current = new Host(options ?? new HostOptions());
            host.Boot();
            return host;
        }

        void Boot()
        {
            var o = Options;
            Directory.CreateDirectory(o.Folder);
            Utils.SaveDataPath = Path.Combine(o.Folder, "save");
            Paths.ConfigPath = Path.Combine(o.Folder, "config");
            // A game with its own player has a graphics device; a dedicated server runs headless.
            SystemInfo.graphicsDeviceType = o.Dedicated ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            Localization.instance.SetLanguage(o.Language);
            BepInEx.Logging.Logger.LineLogged += Record;
            EngineHost.Log = (level, text) => Record("[" + level + "] " + text);
            // BepInEx loads the plug-in at the game's start, before any world exists.
            Chainloader.Load(typeof(RunicPlugin));
            prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            main = new GameObject("_GameMain");
            var db = main.AddComponent<ObjectDB>();
            var scene = main.AddComponent<ZNetScene>();
            main.AddComponent<ZoneSystem>();
            var hammer = Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            hammer.m_itemData.m_shared.m_buildPieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            hammer.m_itemData.m_shared.m_buildPieces.transform.SetParent(prefabs.transform, false);
            db.m_items.Add(hammer.gameObject);
            foreach (var item in Items) db.m_items.Add(Item(item.Name, item.Type, item.Stack).gameObject);
            var table = hammer.m_itemData.m_shared.m_buildPieces;
            foreach (var station in new[] { ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge"), ("blackforge", "$piece_blackforge") })
            {
                var go = Piece(station.Item1, station.Item2);
                go.AddComponent<CraftingStation>().m_name = station.Item2;
                table.m_pieces.Add(go);
            }
            // An upgrader station raises carried items' quality in place.
            var upgrader = Piece("piece_upgrader", "$piece_upgrader");
            var anvil = upgrader.AddComponent<CraftingStation>();
            anvil.m_name = "$piece_upgrader";
            anvil.m_upgrader = true;
            table.m_pieces.Add(upgrader);
            Recipes(db, table);
            foreach (var name in new[] { "wood_floor", "stone_wall_2x1", "piece_chest_wood" }) table.m_pieces.Add(Piece(name, "$" + name));
            var ward = Piece("guard_stone", "$piece_guardstone");
            ward.AddComponent<PrivateArea>();
            table.m_pieces.Add(ward);
            foreach (var piece in table.m_pieces) scene.AddPrefab(piece);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PieceManager.RegisterPieces();
            // The world: host (with its own player unless dedicated) or a joined game.
            if (o.Join != null) ZNet.ConfigureClient(Link = new ServerLink(ZTcpSocket.Connect(o.Join, o.Port)));
            else ZNet.ConfigureServer(new World(o.World, FileHelpers.FileSource.Local), o.Dedicated, o.Port >= 0, o.Public);
            var net = main.AddComponent<ZNet>();
            if (o.Join == null && o.Port >= 0) ListenPort = net.Listen(o.Port);
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            var gui = new GameObject("GUI");
            gui.AddComponent<Canvas>();
            gui.AddComponent<EventSystem>();
            gui.AddComponent<MessageHud>();
            gui.AddComponent<KeyHints>();
            new GameObject("InventoryGui").transform.SetParent(gui.transform, false);
            gui.transform.Find("InventoryGui").gameObject.AddComponent<InventoryGui>();
            if (o.Dedicated)
            {
                // A dedicated server runs the game without a character.
                Game.SetProfile(null, FileHelpers.FileSource.Local);
                main.AddComponent<Game>();
                return;
            }
            var player = new GameObject("Player");
            player.transform.SetParent(prefabs.transform, false);
            player.AddComponent<ZNetView>();
            player.AddComponent<Player>();
            Game.SetProfile(o.Character, FileHelpers.FileSource.Local);
            var game = main.AddComponent<Game>();
            game.m_playerPrefab = player;
            game.SpawnPlayer(Vector3.zero);
        }

        ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, int stack)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabs.transform, false);
            var drop = go.AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = name; shared.m_itemType = type; shared.m_maxStackSize = stack;
            shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false, false), new Rect(0, 0, 1, 1), Vector2.zero) };
            drop.m_itemData.m_dropPrefab = go;
            return drop;
        }

        /// <summary>Bronze at the forge (Copper 2, Tin 1); a club goes up a quality at the upgrader for Resin 2 a level.</summary>
        static void Recipes(ObjectDB db, PieceTable table)
        {
            ItemDrop Drop(string name) => db.GetItemPrefab(name).GetComponent<ItemDrop>();
            CraftingStation Station(string name) => table.m_pieces.Find(p => p.name == name).GetComponent<CraftingStation>();
            Drop("Club").m_itemData.m_shared.m_maxQuality = 4;
            var bronze = new Recipe { name = "Recipe_Bronze", m_item = Drop("Bronze"), m_craftingStation = Station("forge") };
            bronze.m_resources = new[] { new Piece.Requirement { m_resItem = Drop("Copper"), m_amount = 2 }, new Piece.Requirement { m_resItem = Drop("Tin"), m_amount = 1 } };
            var club = new Recipe { name = "Recipe_Club", m_item = Drop("Club"), m_craftingStation = Station("piece_upgrader") };
            club.m_resources = new[] { new Piece.Requirement { m_resItem = Drop("Resin"), m_amount = 0, m_amountPerLevel = 2, m_upgraderResource = true } };
            db.m_recipes.AddRange(new[] { bronze, club });
        }

        GameObject Piece(string name, string token)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabs.transform, false);
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<Piece>().m_name = token;
            go.AddComponent<WearNTear>();
            return go;
        }

        void Record(string line) { lock (Log) Log.Add(line); if (Options.Echo) System.Console.WriteLine(line); }

        /// <summary>Runs frames; a networked game keeps about the clock's pace, as the games it talks to do.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineHost.RunFrame();
                if (Options.Port >= 0) System.Threading.Thread.Sleep(8);
            }
        }

        /// <summary>Leaves the world (the game's own shutdown), unloads the plug-in and clears the engine.</summary>
        public void Stop()
        {
            if (Game.instance) Game.instance.Shutdown();
            Frames(1);
            BepInEx.Logging.Logger.LineLogged -= Record;
            EngineHost.Reset();
            ZInput.Reset();
            if (current == this) current = null;
        }
    }
}
