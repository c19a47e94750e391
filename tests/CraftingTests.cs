/*
 * Exercises crafting at a forge and an upgrader when the materials sit in a linked shrine rather
 * than in the bag. It checks which counts the tooltips show, where a payment is taken from, and
 * when crafting stays on the game's own path. Stocked builds the world, links shrine and lectern,
 * deposits the materials with ctrl clicks and closes the dialog. Craft opens the forge and plays
 * further session lines, and the asserts search the text those lines print. Two tests set the
 * cloud-related error session flag and clear it in finally, and one loads a stub plug-in into the
 * chainloader and removes it again. Tests run one at a time (the assembly disables parallel runs),
 * so this shared state cannot leak into a concurrent test.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

namespace RunicStorage.Tests
{
    /// <summary>Another plug-in that crafts from containers, loaded beside Runic Storage.</summary>
    [BepInPlugin("aedenthorn.CraftFromContainers", "Craft From Containers", "3.5.0")]
    public sealed class CraftFromContainersPlugin : BaseUnityPlugin { }

    public class CraftingTests
    {
        /// <summary>
        /// Links the shrine and lectern of a built world and deposits the given materials (bag slots 4,0
        /// on) at the lectern, then closes the dialog: by default Copper 10 and Tin 5, which the forge's
        /// Bronze (Copper 2, Tin 1) then takes from storage.
        /// </summary>
        static Play Stocked(Play play, params string[] materials)
        {
            // With no materials given it falls back to Copper 10 and Tin 5, which is five times
            // the Bronze recipe's Copper 2 and Tin 1.
            if (materials.Length == 0) materials = new[] { "Copper 10", "Tin 5" };
            // Built ends by selecting the core, so using the lectern and then the shrine links
            // both to it; linking without a selected core is refused.
            var lines = new List<string> { "use shrine", "use lectern" };
            // The gifts land after Built's four stacks (Stone, Bronze, SurtlingCore, FineWood),
            // which is why the deposits below start at bag cell 4,0.
            lines.AddRange(materials.Select(m => "give " + m));
            // Once the lectern is linked, using it again opens the storage dialog.
            lines.Add("use lectern");
            // Ctrl on bag cell (4+i),0 stores material i, so the two defaults are cells 4,0 and
            // 5,0; each wait lets one transfer finish before the next begins.
            for (int i = 0; i < materials.Length; i++) lines.AddRange(new[] { "wait 20", "slot " + (4 + i) + " 0 ctrl" });
            // Escape closes the dialog, so the forge is used later with no lectern open.
            lines.AddRange(new[] { "wait 20", "key Escape", "wait 10" });
            play.Built().Run(lines.ToArray());
            return play;
        }

        /// <summary>
        /// Run clears the output first, so the result holds only what the forge lines and the
        /// caller's lines printed, never the stocking text.
        /// </summary>
        static string Craft(Play play, params string[] lines) => play.Run(new[] { "use forge", "wait 60" }.Concat(lines).ToArray());

        [Fact]
        public void RecipeFromStorageAloneShowsCraftableWithBothCountsInItsTooltip()
        {
            using var play = Stocked(new Play());
            var text = Craft(play, "crafting", "tooltip 0", "tooltip 1");
            Assert.Contains("recipe: Bronze\n", text.Replace("\r", ""));
            // Shows available over needed: 0 in the bag plus 10 in storage against the recipe's 2.
            Assert.Contains("requires: Copper 10/2", text);
            Assert.Contains("craft: ready", text);
            // Each tooltip splits the count between the bag and storage.
            Assert.Contains("tooltip: Copper | Inventory 0  ·  Runic storage 10", text);
            Assert.Contains("tooltip: Tin | Inventory 0  ·  Runic storage 5", text);
        }

        [Fact]
        public void CraftingPaysFromTheBackpackFirstThenTheShrinesAndDeliversToTheBag()
        {
            using var play = Stocked(new Play());
            // One Copper is given to the bag first, so the bag pays half the Copper and storage
            // pays the rest plus all the Tin.
            var text = Craft(play, "give Copper 1", "craft", "tooltip 0", "tooltip 1", "print bag", "print messages");
            Assert.Contains("message: $msg_crafted Bronze", text);
            // The crafted Bronze joins the bag's existing stack at 1,0: the 28 left after building
            // plus one makes 29.
            Assert.Contains("bag 1,0: Bronze x29", text);
            // The given Copper is gone from the bag, so the bag paid before storage did.
            Assert.DoesNotContain("Copper x", text);
            // Storage Copper drops 10 to 9 and Tin drops 5 to 4, exactly the part the bag could
            // not cover.
            Assert.Contains("tooltip: Copper | Inventory 0  ·  Runic storage 9", text);
            Assert.Contains("tooltip: Tin | Inventory 0  ·  Runic storage 4", text);
        }

        [Fact]
        public void ProductThatDoesNotFitSpendsNothing()
        {
            using var play = Stocked(new Play());
            // Bronze tops up to a full stack and Wood fills the 28 free cells.
            var text = Craft(play, "give Bronze 22", "give Wood 1400", "craft", "tooltip 0", "print bag", "print messages");
            // Bronze 28 + 22 fills the stack at 50, and Wood 1400 is 28 cells of 50, so the
            // product has nowhere to go.
            Assert.Contains("message: Not enough inventory space.", text);
            Assert.DoesNotContain("$msg_crafted", text);
            // Storage still holds Copper 10, so the refusal came before any payment.
            Assert.Contains("tooltip: Copper | Inventory 0  ·  Runic storage 10", text);
            Assert.Contains("bag 1,0: Bronze x50", text);
            // A single Bronze stack proves no partial product was put in a new cell.
            Assert.Single(play.Host.Player.GetInventory().GetAllItems(), i => i.m_shared.m_name == "Bronze");
        }

        [Fact]
        public void RecipeTheBackpackCoversCraftsNativelyWithoutStorage()
        {
            using var play = Stocked(new Play());
            // A storage payment could not be saved now; a native craft needs no save.
            SaveSystem.SetSessionFlag(SaveSystemSessionFlags.CloudRelatedError, true);
            try
            {
                // Copper 2 and Tin 1 in the bag cover the recipe exactly, so storage is not
                // needed.
                var text = Craft(play, "give Copper 2", "give Tin 1", "craft", "tooltip 0", "print bag", "print messages");
                Assert.Contains("message: $msg_crafted Bronze", text);
                Assert.Contains("bag 1,0: Bronze x29", text);
                Assert.DoesNotContain("Copper x", text);
                // Storage Copper stays at 10 because the native craft never touched it.
                Assert.Contains("tooltip: Copper | Inventory 0  ·  Runic storage 10", text);
            }
            finally { SaveSystem.SetSessionFlag(SaveSystemSessionFlags.CloudRelatedError, false); }
        }

        [Fact]
        public void FailedPaymentAtAnUpgraderLeavesTheItemAsItWas()
        {
            // Storage is stocked with Resin 10 only, since Resin is what the upgrade below pays
            // with.
            using var play = Stocked(new Play(), "Resin 10");
            play.Run("give Club 1");
            var club = play.Host.Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "Club");
            // Durability is set to an odd value so the test can tell whether the failed upgrade
            // altered the item.
            club.m_durability = 10f;
            // The upgrader is placed one unit to the left of the origin and opened, and the Club
            // +2 recipe is selected.
            play.Run("place upgrader piece_upgrader -1 0 0", "use upgrader", "wait 60", "recipe Club +2");
            SaveSystem.SetSessionFlag(SaveSystemSessionFlags.CloudRelatedError, true);
            string failed;
            try { failed = play.Run("craft", "print messages", "tooltip 0"); }
            finally { SaveSystem.SetSessionFlag(SaveSystemSessionFlags.CloudRelatedError, false); }
            // The failed payment is reported as a missing requirement.
            Assert.Contains("message: $msg_missingrequirement", failed);
            // Storage still shows Resin 10, so nothing was taken.
            Assert.Contains("tooltip: Resin | Inventory 0  ·  Runic storage 10", failed);
            // Quality 1 and durability 10 are unchanged.
            Assert.Equal((1, 10f), (club.m_quality, club.m_durability));
            // With the flag cleared the same craft goes through, taking 2 Resin from storage (10
            // to 8) and raising quality to 2.
            var paid = play.Run("craft", "tooltip 0");
            Assert.Contains("tooltip: Resin | Inventory 0  ·  Runic storage 8", paid);
            Assert.Equal(2, club.m_quality);
        }

        [Fact]
        public void CraftingStaysNativeWhenSwitchedOffOrAnotherPluginCraftsFromStorage()
        {
            using (var play = Stocked(new Play()))
            {
                ((BaseUnityPlugin)Chainloader.PluginInfos[RunicPlugin.Guid].Instance).Config.Bind("Crafting", "FromStorage", true).Value = false;
                var text = Craft(play, "crafting", "tooltip 0");
                // With the feature off, the bag's empty Copper makes the recipe show as missing.
                Assert.Contains("recipe: Bronze (missing)", text);
                Assert.Contains("craft: disabled", text);
                Assert.DoesNotContain("Runic storage", text);
            }
            // The stub plug-in loads after the host starts and before the world is stocked and the
            // forge is used, and the logged line names it as the reason storage crafting is off.
            try
            {
                using var play = new Play();
                Chainloader.Load(typeof(CraftFromContainersPlugin));
                var text = Craft(Stocked(play), "crafting", "tooltip 0");
                Assert.Contains(play.Host.Log, l => l.Contains("Station crafting from storage disabled: aedenthorn.CraftFromContainers"));
                Assert.Contains("recipe: Bronze (missing)", text);
                Assert.DoesNotContain("Runic storage", text);
            }
            finally { Chainloader.PluginInfos.Remove("aedenthorn.CraftFromContainers"); }
        }
    }
}
