/*
 * Checks what loading the plug-in sets up and how the example program starts: hammer pieces and
 * their costs, the config file, a Harmony patch, localized texts, log order, placement gates,
 * hover texts and rune meshes. Most tests create a Play, which starts the host in a fresh
 * temporary folder and plays session lines. Start instead calls the example's Main with a folder
 * option and captures the console. Asserts read game singletons such as ObjectDB, Localization and
 * Harmony patch info directly, which relies on the tests running one at a time.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace RunicStorage.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingRegistersTheThreePiecesWithTheHammerAndTheirCosts()
        {
            using var play = new Play();
            // The build pieces are reached through the Hammer prefab's shared item data.
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Costs joins name:amount pairs in the order of the piece's resources, so the expected
            // strings also fix that order.
            string Costs(string prefab) => string.Join(",", table.m_pieces.Single(p => p.name == prefab).GetComponent<Piece>()
                .m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Assert.Equal("Stone:20,Bronze:4,SurtlingCore:3", Costs("RS_RuneCore"));
            Assert.Equal("FineWood:10,Bronze:2,SurtlingCore:1", Costs("RS_RuneTerminal"));
            Assert.Equal("Bronze:6,SurtlingCore:2", Costs("RS_StorageModule"));
            // The core's crafting station is the forge, so a core can only be placed near one.
            Assert.Equal("$piece_forge", table.m_pieces.Single(p => p.name == "RS_RuneCore").GetComponent<Piece>().m_craftingStation.m_name);
        }

        /// <summary>Runs the example's start with these options in a fresh folder and returns what it printed.</summary>
        static string Start(params string[] options)
        {
            // Each start gets its own folder, so saves from earlier runs cannot affect it.
            var folder = Path.Combine(Path.GetTempPath(), "runic-tests", Guid.NewGuid().ToString("N"));
            var output = new StringWriter();
            // The current console writer is kept so the finally can restore it.
            var console = System.Console.Out;
            System.Console.SetOut(output);
            // Main must return 0; the finally restores the console even when Main throws or the
            // assert fails.
            try { Assert.Equal(0, RunicStorage.Example.Program.Main(new[] { "--folder", folder }.Concat(options).ToArray())); }
            finally { System.Console.SetOut(console); }
            return output.ToString();
        }

        [Fact]
        public void ThePlainStartPlaysTheSampleSessionToTheEndWithTheDialog()
        {
            var output = Start();
            Assert.Contains("Rune shrine · Tier 1", output);
            Assert.Contains("dialog Label: 1 / 32 slots", output);
            // The sample session ends with Stone 20 in bag cell 5,3, so seeing it shows the
            // session played to its end.
            Assert.Contains("bag 5,3: Stone x20", output);
        }

        [Fact]
        public void TheGamesLanguageSettingShowsTheGermanTextsAndEnglishStaysTheDefault()
        {
            // The language option makes the dialog, the hover text and the messages come out in
            // German.
            var output = Start("--language", "German");
            foreach (var text in new[] { "Runenkern", "Auswählen", "message: Runenkern ausgewählt", "dialog Label: 1 / 32 Plätze" })
                Assert.Contains(text, output);
            using var play = new Play();
            // A later Play with no language option prints the English message, so the German
            // setting does not stick.
            Assert.Contains("message: Runic core selected", play.Built().Run("print messages"));
        }

        [Fact]
        public void LoadingBindsConfigPatchesTextsAndLogsTiersAfterRegistration()
        {
            using var play = new Play();
            // Loading writes the bound entries with their defaults into this file under the
            // BepInEx config path.
            var config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "local.runicstorage.cfg"));
            Assert.Contains("Radius = 50", config);
            Assert.Contains("RuneEffects = true", config);
            Assert.Contains("AllowListedServer = false", config);
            // The plug-in's Guid among the patch owners shows it patched piece placement through
            // Harmony.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece))).Owners, o => o == RunicPlugin.Guid);
            Assert.Equal("Runic lectern", Localization.instance.Localize("$rs_terminal"));
            var log = play.Host.Log;
            int registered = log.FindIndex(l => l.Contains("Registered rune core, lectern and shrine."));
            // The registration line must come before the Tier 1 line, so the tiers are logged only
            // after the pieces exist.
            Assert.True(registered >= 0 && log.FindIndex(l => l.Contains("Tier 1 Bronze: available")) > registered);
            Assert.Contains(log, l => l.Contains("Tier 6 Flametal: available"));
        }

        [Fact]
        public void PlacingIsRefusedUntilStorageIsReady()
        {
            using var play = new Play();
            // Right after start storage is not ready, so placing the core is refused with a
            // loading message and no label is created.
            Assert.Contains("message: Loading runic storage …", play.Run("place core RS_RuneCore 0 0 3", "print messages"));
            Assert.False(play.Session.Labels.ContainsKey("core"));
            // Built waits before placing, after which the core and the shrine both get their
            // labels.
            play.Built();
            Assert.True(play.Session.Labels.ContainsKey("core") && play.Session.Labels.ContainsKey("shrine"));
        }

        [Fact]
        public void ShrinesNeedTierOneAvailable()
        {
            using var play = new Play();
            // No core is placed here; this only sets up the forge the shrine needs nearby.
            play.Run("give Bronze 20", "give SurtlingCore 20", "wait 30", "place forge forge 2 0 0");
            // Removing the Bronze prefab takes away tier 1's material, so the shrine placed next
            // is refused and gets no label.
            ObjectDB.instance.m_items.Remove(ObjectDB.instance.GetItemPrefab("Bronze"));
            play.Run("place shrine RS_StorageModule -2 0 3");
            Assert.False(play.Session.Labels.ContainsKey("shrine"));
        }

        [Fact]
        public void EachPieceShowsItsHoverText()
        {
            using var play = new Play();
            var text = play.Built().Run("hover core", "hover lectern", "hover shrine");
            Assert.Contains("Rune core", text);
            Assert.Contains("Select", text);
            Assert.Contains("Runic lectern", text);
            Assert.Contains("Rune shrine", text);
            Assert.Contains("Link", text);
        }

        [Fact]
        public void UsingACoreSelectsIt()
        {
            using var play = new Play();
            Assert.Contains("message: Runic core selected", play.Built().Run("print messages"));
        }

        [Fact]
        public void RuneEffectsBuildTheirMeshesWithAGraphicsDevice()
        {
            using var play = new Play();
            // The short wait lets the rune effects build their meshes.
            play.Built().Run("wait 2");
            // FindObjectsOfTypeAll also returns inactive objects, so only active RS_Runes objects
            // are kept.
            var meshes = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.MeshFilter>()
                .Where(f => f.gameObject.name == "RS_Runes" && f.gameObject.activeInHierarchy).ToList();
            Assert.NotEmpty(meshes);
            Assert.Contains(meshes, f => f.sharedMesh.vertices.Length > 0);
        }
    }
}
