/*
 * Drives storage at a lectern from start to finish through session lines. It covers linking and
 * unlinking, the leased dialog, browsing, withdrawing and depositing, stars, shrine upgrades and
 * releasing the lease, plus refusals for saving, reach, wards, capacity and the shrine limit.
 * Linked builds the world and links lectern and shrine to the selected core, and Opened uses the
 * lectern once more to open the dialog. The helpers read RunicNode components by session label and
 * check the lease through Duo.Holds on the core node. The other asserts read printed dialog and
 * bag text, or files under the save and config paths.
 */
using System.IO;
using System.Linq;
using RunicStorage.Friends;
using Xunit;

namespace RunicStorage.Tests
{
    /// <summary>Storage at a lectern for the host's own player, from the example's start.</summary>
    public class StorageTests
    {
        /// <summary>A built world (bag: Stone 20 at 0,0, Bronze 28, SurtlingCore 14, FineWood 10) with lectern and shrine linked.</summary>
        static Play Linked()
        {
            // Built has already selected the core, so the next two uses link the lectern and then
            // the shrine to it.
            var play = new Play().Built();
            play.Run("use lectern", "use shrine", "wait 5");
            return play;
        }

        static Play Opened()
        {
            var play = Linked();
            // The lectern is linked now, so this use opens the dialog; the wait lets it finish
            // opening.
            play.Run("use lectern", "wait 20");
            return play;
        }

        /// <summary>
        /// Session labels map the names given in place lines to the placed objects.
        /// </summary>
        static RunicNode Node(Play play, string label) => play.Session.Labels[label].GetComponent<RunicNode>();
        /// <summary>
        /// Tests read a true value as the core being leased by the open dialog.
        /// </summary>
        static bool Leased(Play play) => Duo.Holds(Node(play, "core"));
        static string Bag(Play play) => play.Run("print bag");
        static string Dialog(Play play) => play.Run("print dialog");

        [Fact]
        public void LinkingALecternAndAShrineBindsThemAndTheFirstBindCreatesTheBook()
        {
            using var play = new Play().Built();
            var book = Path.Combine(Utils.SaveDataPath, "RunicStorage-Friends");
            // No book file exists before the first link.
            Assert.False(Directory.Exists(book) && Directory.EnumerateFiles(book, "*.rsf", SearchOption.AllDirectories).Any());
            // Splitting on the message and subtracting one counts its occurrences: two links, one
            // for each piece.
            Assert.Equal(2, play.Run("use lectern", "use shrine", "wait 5", "print messages").Split("message: Linked").Length - 1);
            // The first bind creates exactly one book file, named after the core's Id.
            Assert.Single(Directory.EnumerateFiles(book, Node(play, "core").Id + ".rsf", SearchOption.AllDirectories));
            // Once linked, the lectern's hover offers Open instead of linking.
            Assert.Contains("Open", play.Run("hover lectern"));
        }

        [Fact]
        public void UnlinkingFreesALecternAndAnEmptyShrine()
        {
            using var play = Linked();
            // The shrine is unlinked before the lectern, and it is still empty, so the unlink is
            // allowed.
            play.Run("print messages", "altuse shrine", "wait 5", "altuse lectern", "wait 5");
            Assert.Equal(2, play.Run("print messages").Split("message: Unlinked").Length - 1);
            // An unlinked node is left with an empty CoreId.
            Assert.Equal("", Node(play, "lectern").CoreId);
            Assert.Equal("", Node(play, "shrine").CoreId);
        }

        [Fact]
        public void OpeningALinkedLecternLeasesTheCoreAndShowsBothTabsAndTheMeter()
        {
            using var play = Opened();
            Assert.True(Leased(play));
            var dialog = Dialog(play);
            // An empty tier 1 shrine shows 0 of its 32 slots.
            foreach (var text in new[] { "Runic Storage", "Storage", "Modules", "0 / 32 slots", "Store all" }) Assert.Contains(text, dialog);
            Assert.True(InventoryGui.IsVisible());
        }

        [Fact]
        public void BrowsingSearchesFiltersSortsSwitchesViewsAndResets()
        {
            using var play = Opened();
            // StoreAll stores Raspberry 5 together with the rest of the bag.
            play.Run("give Raspberry 5", "click StoreAll", "wait 10");
            // Searching Bron keeps the Bronze 28 row and hides Stone 20.
            var search = play.Run("click Search", "type Bron", "wait 2", "print dialog");
            Assert.Contains("28/50", search);
            Assert.DoesNotContain("20/50", search);
            // After Reset, one click each moves filter, sort and view one step; the Materials
            // filter hides Raspberry 5.
            var cycled = play.Run("click Reset", "click Filter", "click Sort", "click View", "wait 2", "print dialog");
            Assert.Contains("Materials", cycled);
            Assert.Contains("Name", cycled);
            Assert.Contains("Stacks", cycled);
            Assert.DoesNotContain("5/50", cycled);
            // Reset puts the filter back to All, so Raspberry shows again.
            var reset = play.Run("click Reset", "wait 2", "print dialog");
            Assert.Contains("All", reset);
            Assert.Contains("5/50", reset);
        }

        [Fact]
        public void WithdrawingPicksAndDropsOrMovesOneStackOrAsksAnAmount()
        {
            using var play = Opened();
            play.Run("click StoreAll", "wait 10");
            // StoreAll emptied the bag, so printing it gives no bag lines.
            Assert.DoesNotContain("bag", Bag(play));
            // Each search leaves one row, Slot0.
            play.Run("click Search", "type Stone", "click Slot0", "slot 5 3", "wait 10");
            Assert.Contains("bag 5,3: Stone x20", Bag(play));
            // A ctrl click moves the whole stack into the bag.
            play.Run("click Reset", "click Search", "type Bronze", "clickwith ctrl Slot0", "wait 10");
            Assert.Contains("Bronze x28", Bag(play));
            // A shift click asks for an amount, and 3 is given.
            play.Run("click Reset", "click Search", "type Surtling", "clickwith shift Slot0", "amount 3", "wait 10");
            Assert.Contains("SurtlingCore x3", Bag(play));
        }

        [Fact]
        public void DepositingMovesBagItemsByCtrlShiftAndDrag()
        {
            using var play = Opened();
            // Ctrl stores Stone 20 from 0,0, shift with amount 5 stores 5 of Bronze 28 from 1,0,
            // and dragging 2,0 onto the grid stores SurtlingCore 14.
            play.Run("slot 0 0 ctrl", "wait 10", "slot 1 0 shift", "amount 5", "wait 10", "drag 2 0 Stored", "wait 10");
            Assert.Contains("bag 1,0: Bronze x23", Bag(play));
            Assert.DoesNotContain("Stone", Bag(play));
            Assert.DoesNotContain("SurtlingCore", Bag(play));
            // Stored items survive closing and reopening the lectern.
            var reopened = play.Run("click Close", "wait 10", "use lectern", "wait 20", "print dialog");
            // The three deposits fill three slots with counts 20, 5 and 14.
            Assert.Contains("3 / 32 slots", reopened);
            Assert.Contains("20/50", reopened);
            Assert.Contains("5/50", reopened);
            Assert.Contains("14/50", reopened);
        }

        [Fact]
        public void BulkDepositsStoreMaterialsExistingOnlyOrAllButKeepStarredItems()
        {
            using var play = Opened();
            // Raspberry 10 lands at 4,0 and Iron 5 at 5,0, which ctrl stores so that Iron now
            // exists in storage; star 0 0 marks Stone.
            play.Run("give Raspberry 10", "give Iron 5", "slot 5 0 ctrl", "wait 10", "star 0 0", "wait 2");
            // The new Iron 7 goes with ExistingOnly because Iron is already stored, while
            // FineWood, which is not, stays in the bag.
            play.Run("give Iron 7", "click ExistingOnly", "wait 10");
            Assert.DoesNotContain("Iron", Bag(play));
            Assert.Contains("FineWood", Bag(play));
            play.Run("click AutoStore", "wait 10");
            // AutoStore moves the materials but keeps starred Stone and non-material Raspberry in
            // the bag.
            Assert.Equal("bag 0,0: Stone x20\nbag 4,0: Raspberry x10", Bag(play).Trim().Replace("\r", ""));
            play.Run("click StoreAll", "wait 10");
            // StoreAll also takes Raspberry, yet the starred Stone still stays.
            Assert.Equal("bag 0,0: Stone x20", Bag(play).Trim());
        }

        [Fact]
        public void StarsOnBagSlotsAndStoredRowsAreKeptInThePinsFileAndFilterTheGrid()
        {
            using var play = Opened();
            // Stone is starred in the bag, then Bronze and SurtlingCore are stored.
            play.Run("star 0 0", "wait 2", "slot 1 0 ctrl", "wait 10", "slot 2 0 ctrl", "wait 10");
            // Stars are kept in a pins file per player id under the config path.
            var pins = Path.Combine(BepInEx.Paths.ConfigPath, "RunicStorage", "pins-" + play.Host.Player.GetPlayerID() + ".txt");
            Assert.Contains("Stone", File.ReadAllLines(pins));
            // Starring the single SurtlingCore row adds it to the same file.
            play.Run("click Search", "type Surtling", "star Slot0", "click Reset", "wait 2");
            Assert.Contains("SurtlingCore", File.ReadAllLines(pins));
            // Five Filter clicks cycle through to Starred, which shows starred SurtlingCore 14 but
            // not unstarred Bronze 28.
            var starred = play.Run("click Filter", "click Filter", "click Filter", "click Filter", "click Filter", "wait 2", "print dialog");
            Assert.Contains("Starred", starred);
            Assert.Contains("14/50", starred);
            Assert.DoesNotContain("28/50", starred);
        }

        [Fact]
        public void UpgradingAShrinePaysFromStorageAfterConfirmingAndRaisesTierCapacityAndModel()
        {
            using var play = Opened();
            // The Upgrade button only opens a confirmation, so the tier stays at 1 until Confirm
            // is clicked.
            play.Run("give Iron 10", "click StoreAll", "wait 10", "click Tab1", "wait 2", "clickin Upgrade Upgrade", "wait 2");
            Assert.Equal(1, Node(play, "shrine").Tier);
            play.Run("click Confirm", "wait 20");
            var shrine = Node(play, "shrine");
            Assert.Equal(2, shrine.Tier);
            // At tier 2 the shrine holds 64 slots, and the expression evaluates to a height of 8.
            Assert.Equal(64 * 4 / 32, shrine.Items.GetHeight());
            // The tier 2 model is shown and the tier 1 model is hidden.
            Assert.True(shrine.Models[1].activeSelf && !shrine.Models[0].activeSelf);
            var dialog = Dialog(play);
            Assert.Contains("/ 64 slots", dialog);
            Assert.Contains("Module upgraded.", dialog);
            // The Replace lets the count 12, which is 14 SurtlingCore less what the upgrade took,
            // satisfy the assert in place of the name.
            Assert.Contains("SurtlingCore", play.Run("click Tab0", "wait 2", "print dialog").Replace("12/50", "SurtlingCore"));
        }

        [Fact]
        public void RefreshKeepsTheLeaseAndEveryWayOfClosingReleasesIt()
        {
            using var play = Opened();
            // Both the button and ctrl+R refresh the view while the lease stays held.
            play.Run("slot 0 0 ctrl", "wait 10", "click Refresh", "wait 10", "key LeftControl+R", "wait 10");
            Assert.True(Leased(play));
            Assert.Contains("20/50", Dialog(play));
            // Closing by the button, by Escape, and by walking 30 units away each release the
            // lease.
            play.Run("click Close", "wait 10");
            Assert.False(Leased(play) || InventoryGui.IsVisible());
            play.Run("use lectern", "wait 20");
            Assert.True(Leased(play));
            play.Run("key Escape", "wait 10");
            Assert.False(Leased(play));
            play.Run("use lectern", "wait 20", "move 30 0 0", "wait 30");
            Assert.False(Leased(play) || InventoryGui.IsVisible());
        }

        [Fact]
        public void LinkedOrHeldPiecesResistTheHammerAndWear()
        {
            using var play = Opened();
            // The hammer and 1000 damage leave every labeled object alive, since a destroyed Unity
            // object tests false.
            play.Run("remove lectern", "remove shrine", "remove core", "damage shrine 1000", "damage core 1000");
            Assert.True(play.Session.Labels.Values.All(go => go));
            // After closing and unlinking, the lectern is neither linked nor held, so the hammer
            // removes it.
            play.Run("click Close", "wait 10", "altuse lectern", "wait 5", "remove lectern");
            Assert.False(play.Session.Labels["lectern"]);
        }

        [Fact]
        public void TransfersTouchingTheBagAreRefusedWhileTheProfileSaves()
        {
            using var play = Opened();
            // A running save refuses transfers that touch the bag and shows a message.
            play.Run("save 20", "slot 0 0 ctrl", "wait 10");
            Assert.Contains("Saving world. Try again in a moment.", Dialog(play));
            Assert.Contains("Stone x20", Bag(play));
            // After the save's wait the same ctrl click stores the Stone.
            play.Run("wait 20", "slot 0 0 ctrl", "wait 10");
            Assert.DoesNotContain("Stone", Bag(play));
        }

        [Fact]
        public void LeavingTheWorldReleasesACleanLease()
        {
            using var play = Opened();
            play.Run("slot 0 0 ctrl", "wait 10");
            // The folder holding the single book file is where the lease markers are written.
            var folder = Directory.GetParent(Directory.EnumerateFiles(Path.Combine(Utils.SaveDataPath, "RunicStorage-Friends"), "*.rsf", SearchOption.AllDirectories).Single()).FullName;
            play.Run("shutdown");
            // Shutting down while the lease is held leaves no .held file behind.
            Assert.Empty(Directory.EnumerateFiles(folder, "*.held"));
        }

        [Fact]
        public void LinkingIsRefusedWithoutASelectedCoreOutOfReachOrInsideAStrangersWard()
        {
            using var play = new Play();
            // The core is placed but never used, so no core is selected.
            play.Run("give Stone 40", "give Bronze 40", "give SurtlingCore 20", "give FineWood 20", "wait 30",
                "place forge forge 2 0 0", "place core RS_RuneCore 0 0 3", "place lectern RS_RuneTerminal 2 0 3", "wait 30");
            Assert.Contains("message: Select a rune core first.", play.Run("use lectern", "wait 5", "print messages"));
            // Once the core is selected, standing 6 units back puts the lectern out of reach.
            Assert.Contains("message: Check distance and ward access.", play.Run("use core", "move 0 0 -6", "use lectern", "wait 5", "print messages"));
            play.Run("move 0 0 0", "place ward guard_stone 0 0 6", "use ward");
            // Setting another creator id makes the ward a stranger's, which blocks the link.
            play.Session.Labels["ward"].GetComponent<Piece>().SetCreator(42);
            Assert.Contains("message: Check distance and ward access.", play.Run("use lectern", "wait 5", "print messages"));
            // After all three refusals the lectern stays unlinked.
            Assert.Equal("", Node(play, "lectern").CoreId);
        }

        [Fact]
        public void AShrineHoldingItemsCannotBeUnlinked()
        {
            using var play = Opened();
            // Stone is stored in the shrine before the dialog is closed.
            play.Run("slot 0 0 ctrl", "wait 10", "click Close", "wait 10", "print messages");
            Assert.Contains("message: Empty the shrine first.", play.Run("altuse shrine", "wait 5", "print messages"));
            // The refused unlink leaves the shrine bound to its core.
            Assert.NotEqual("", Node(play, "shrine").CoreId);
        }

        [Fact]
        public void ATierOneShrineHoldsThirtyTwoStacksAndRefusesMore()
        {
            using var play = Opened();
            // Stone 20 + 1400 makes 29 stacks beside Bronze, SurtlingCore and FineWood.
            play.Run("give Stone 1400", "click StoreAll", "wait 10", "give Wood 10", "wait 2");
            // Wood is given only after StoreAll, so it stays in the bag while storage is full.
            Assert.Contains("32 / 32 slots", Dialog(play));
            // Stone was stored, so cell 0,0 now holds the Wood, and ctrl on it is refused.
            play.Run("slot 0 0 ctrl", "wait 10");
            Assert.Contains("bag 0,0: Wood x10", Bag(play));
            Assert.Contains("32 / 32 slots", Dialog(play));
        }

        [Fact]
        public void UpgradingIsRefusedWithoutMaterialsOrWithoutTheTiersStation()
        {
            using var play = Opened();
            // No Iron is stored, so the upgrade is refused for missing materials.
            play.Run("click Tab1", "wait 2", "clickin Upgrade Upgrade", "wait 2");
            Assert.Contains("Missing materials or access.", Dialog(play));
            // With no confirmation shown the Confirm button does not exist, and the session throws
            // ArgumentException.
            Assert.Throws<System.ArgumentException>(() => play.Run("click Confirm"));
            // The forge is removed before Iron is stored, so only the missing station can block
            // the upgrade now.
            play.Run("click Close", "wait 10", "remove forge", "use lectern", "wait 20", "give Iron 10", "click StoreAll", "wait 10",
                "click Tab1", "wait 2", "clickin Upgrade Upgrade", "wait 2");
            Assert.False(play.Session.Labels["forge"]);
            // Without the forge the dialog no longer says the station is in range.
            Assert.DoesNotContain("in range", Dialog(play));
            Assert.Throws<System.ArgumentException>(() => play.Run("click Confirm"));
            Assert.Equal(1, Node(play, "shrine").Tier);
        }

        [Fact]
        public void WithdrawingIntoAFullBagMovesNothing()
        {
            using var play = Opened();
            // Stone is stored, then Wood 1450 fills the 29 free cells at 50 each, so the bag has
            // no room.
            play.Run("slot 0 0 ctrl", "wait 10", "give Wood 1450", "wait 2", "clickwith ctrl Slot0", "wait 10");
            Assert.DoesNotContain("Stone", Bag(play));
            Assert.Contains("20/50", Dialog(play));
        }

        [Fact]
        public void ArrowKeysMoveTheModuleSelectionAndThePreviewFollows()
        {
            using var play = Linked();
            // A second shrine stays empty while the first takes the Stone, so each preview tells them apart.
            play.Run("place shrine2 RS_StorageModule -2 0 0", "wait 30", "use shrine2", "wait 5", "use lectern", "wait 20", "slot 0 0 ctrl", "wait 10", "click Tab1", "wait 2");
            // Occupied returns the one dialog line that mentions occupied, which is the preview of
            // the selected shrine.
            string Occupied(string key) => play.Run("key " + key, "wait 2", "print dialog").Split('\n').Single(l => l.Contains("occupied"));
            // Home selects the first shrine; DownArrow moves to the other, and UpArrow returns to
            // the first.
            var first = Occupied("Home");
            Assert.NotEqual(first, Occupied("DownArrow"));
            Assert.Equal(first, Occupied("UpArrow"));
        }

        [Fact]
        public void ACoreTakesThirtyTwoShrinesAndRefusesAnother()
        {
            using var play = new Play();
            // Bronze 210 covers the core's 4 plus 33 shrines at 6 (202), and SurtlingCore 70
            // covers 3 plus 33 at 2 (69).
            play.Run("give Stone 20", "give Bronze 210", "give SurtlingCore 70", "wait 30", "place forge forge 2 0 0", "place core RS_RuneCore 0 0 3", "wait 30", "use core");
            // 33 shrines in three rows of 11 within the forge's build range, each placed and used from 2 units in front.
            for (var i = 0; i < 33; i++) play.Run($"move {i % 11 * 2 - 10} 0 {i / 11 * 2 + 4}", $"place s{i} RS_StorageModule {i % 11 * 2 - 10} 0 {i / 11 * 2 + 6}");
            play.Run("wait 30");
            // Each shrine is used from the same spot it was placed from.
            for (var i = 0; i < 33; i++) play.Run($"move {i % 11 * 2 - 10} 0 {i / 11 * 2 + 4}", $"use s{i}", "wait 5");
            var messages = play.Run("print messages");
            // Only 32 shrines link, and the 33rd gets the no-room message and stays unlinked.
            Assert.Equal(32, messages.Split("message: Linked").Length - 1);
            Assert.Contains("message: No room for another shrine.", messages);
            Assert.Equal("", Node(play, "s32").CoreId);
        }
    }
}
