/*
 * Drives PlayerInput and GameUI through the GameTest base: keyboard and mouse states go in through
 * Press, Click and Input, and Serve delivers a server message and waits on a condition. Outgoing
 * traffic is checked by searching what Sent returns for JSON fragments. Private GameUI fields and
 * methods are read and written by name, through Get, Set and reflection. Many tests run one frame
 * before clicking, so that the rectangles they target are laid out. Static flags such as
 * PlayerInput.chatActive and GameUI.Drawequipment are reset at the end of a test so the next test
 * does not start with them set.
 */
using System.Reflection;
using Alvatro.Tests.Support;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TheGame;
using TheGame.GameFolder;
using TheGame.Protocol;
using TheGame.UI;
using Xunit;

namespace Alvatro.Tests.Game
{
    /// <summary>The input joins of the running game: PlayerInput and GameUI as Game1 wires them, the peer recording what is sent.</summary>
    public class GameInputTests : GameTest
    {
        /// <summary>
        /// All setup is left to the GameTest base.
        /// </summary>
        public GameInputTests(GameFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void EscOpensAndClosesTheGameMenu()
        {
            Press(Keys.Escape);
            Assert.True(UI.IsMenuOpen);
            // One frame lays out menuButtonRectangles before they are clicked.
            _fixture.Run(() => _game.RunOneFrame());
            // Menu button 2 opens graphics options and button 4 opens chat options. In each case a
            // click near the top-left corner closes the panel and brings the menu back.
            foreach (var (button, panel) in new[] { (2, "isGraphicsOptionsOpen"), (4, "isChatOptionsOpen") })
            {
                Click(Get<List<Rectangle>>(UI, "menuButtonRectangles")[button].Center);
                Assert.True(Get<bool>(UI, panel) && !UI.IsMenuOpen);
                Click(new Point(5, 5));
                Assert.True(!Get<bool>(UI, panel) && UI.IsMenuOpen);
            }
            Press(Keys.Escape);
            Assert.False(UI.IsMenuOpen);
        }

        [Fact]
        public void WindowHotkeysToggleTheirWindowsButNotWhileTheChatHasTheKeys()
        {
            // The equipment, with a backpack in Backpack1, is served before the hotkeys are
            // pressed, and the test waits until the equipment slots are filled.
            Serve("Equipment", new[] { new { EquipmentSlot = "Backpack1", Sid = 2382, Name = "backpack", ContainerSize = 8 } },
                () => UI.playerEquipmentSlots.Count > 0);
            Press(Keys.P);
            Press(Keys.C);
            Press(Keys.L);
            Press(Keys.I);
            Press(Keys.O);
            Assert.True(GameUI.DrawOpenSpellsbool && GameUI.Drawequipment && GameUI.DrawQuestLog && GameUI.DrawFriendsList);
            Assert.True(UI.DrawInventory);
            // Opening the friends list also sends a request with the list action.
            Assert.Contains("\"Action\":\"list\"", Sent("friends"));

            // With chat active, P is expected to be taken by the chat, so the spell window that P
            // opened stays open.
            TheGame.Client.PlayerInput.chatActive = true;
            Press(Keys.P);
            TheGame.Client.PlayerInput.chatActive = false;
            // An input frame with no keys or buttons held comes between releasing the chat and the
            // next key press.
            Input(new KeyboardState(), new MouseState());
            Assert.True(GameUI.DrawOpenSpellsbool);
            Press(Keys.I);
            Assert.False(UI.DrawInventory);
        }

        [Fact]
        public void ActionBarKeyCastsTheSlotsSpell()
        {
            // UI slot 0 is the one bound to the 1 key.
            _fixture.Run(() => UI.assignedSpellNames[0] = "Fire Ball");
            Press(Keys.D1);
            Assert.Contains("\"spellName\":\"Fire Ball\"", Sent("castSpell"));
        }

        [Fact]
        public void ActionBarMenuAssignsAHotkeyAndClearsTheSlot()
        {
            _fixture.Run(() =>
            {
                // The spell needs an icon as well as a name in slot 3 before its context menu is
                // opened.
                UI.spellIcons["Fire Ball"] = UI.assignedIcons[3] = new Microsoft.Xna.Framework.Graphics.Texture2D(_fixture.GraphicsDevice, 1, 1);
                UI.assignedSpellNames[3] = "Fire Ball";
            });
            Point slot = UI.spellSlotRectangles[3].Center;

            Click(slot, right: true);
            Assert.True(UI.showContextMenu);
            // The menu entry 30 pixels down starts hotkey assignment, and the entry 10 pixels down
            // clears the slot.
            Click(new Point(UI.contextMenuRectangle.X + 5, UI.contextMenuRectangle.Y + 30));
            Assert.True(UI.isAssigningHotkey);
            Press(Keys.G);
            Assert.False(UI.isAssigningHotkey);
            // UI slot 3 is stored in settings as ActionbarKey4 and AssignedSpells[4], one above
            // the UI index.
            Assert.Equal(Keys.G, _game.settings.ActionbarKey4);
            Assert.Equal("Fire Ball", _game.settings.AssignedSpells[4]);

            Click(slot, right: true);
            Click(new Point(UI.contextMenuRectangle.X + 5, UI.contextMenuRectangle.Y + 10));
            Assert.False(UI.assignedIcons.ContainsKey(3));
            Assert.False(UI.assignedSpellNames.ContainsKey(3));
            Assert.False(_game.settings.AssignedSpells.ContainsKey(4));
            Assert.Equal(Keys.None, _game.settings.ActionbarKey4);
        }

        [Fact]
        public void RightClickOnAnotherPlayerOpensThePartyMenu()
        {
            Serve("Creature", new { id = "p2", name = "Bob", looktype = 129, IsPlayer = true, Location = new { X = 99, Y = 99, Z = 7 }, HealthNow = 50, HealthMax = 50 },
                () => _game.contentLoader.GetCreature("p2") != null);
            // Tile(dx, dy) gives the screen point of the map position offset from (100, 100). Here
            // Bob at (99, 99) is Tile(−1, −1), and later the rat at (101, 100) is Tile(1, 0).
            Point at = Tile(-1, -1);
            Click(at, right: true);
            Assert.True(UI.showPartyContextMenu);
            Assert.Equal("Bob", UI._contextMenuTargetPlayer.name);
            // The party menu opens with its corner at the click point, so a point 5 pixels inside
            // it hits its first entry.
            Assert.Equal(at, UI.partyMenuRect.Location);

            Click(new Point(at.X + 5, at.Y + 5));
            Assert.Contains("\"target_name\":\"Bob\"", Sent("\"action\":\"invite\""));
        }

        [Fact]
        public void LeftClickOnAMonsterTargetsIt()
        {
            Serve("Creature", new { id = "3001", name = "Rat", looktype = 21, Location = new { X = 101, Y = 100, Z = 7 }, HealthNow = 20, HealthMax = 20 },
                () => _game.contentLoader.GetCreature("3001") != null);
            Click(Tile(1, 0));
            // The target id is held as an unsigned number, while the profile keeps it as a string.
            Assert.Equal(3001u, Renderer.targetid);
            Assert.Equal("3001", UI.SelectedCreatureForProfile.id);
            Assert.Contains("\"targetId\":3001", Sent("\"attack\""));
        }

        [Fact]
        public void DraggingAGroundItemStartsMovingIt()
        {
            Serve("AddTiles", new { Tiles = new[] { new { Location = new { X = 102, Y = 102, Z = 7 }, Ground = new { Id = 101 }, Items = new[] { new { Id = 2376, IsMoveable = true, IsPickupable = true } } } } },
                () => _game.contentLoader.GetTopMoveableItemInLocation(102, 102, 7) == 2376);
            Point at = Tile(2, 2);
            Input(new KeyboardState(), Mouse(at));
            // Pressing the button without moving the mouse must not start a drag.
            Input(new KeyboardState(), Mouse(at, left: true));
            Assert.False(UI.IsHandlingItemOrDrag);
            // A 12-pixel move with the button held is what starts it.
            Input(new KeyboardState(), Mouse(at + new Point(12, 0), left: true));
            Assert.True(UI.IsHandlingItemOrDrag);
            Assert.Equal(2376, Get<int>(UI, "movingItemId"));
            // Move mode is switched off so that it does not stay on after the test.
            _fixture.Run(() => UI.SetMoveItemMode(false));
        }

        [Fact]
        public void AClickOnTheMinimapWalksThere()
        {
            Point? onMinimap = _fixture.Run(() =>
            {
                // Scans the frame in 2-pixel steps for a point that the minimap maps to tile (100,
                // 102).
                for (int x = 0; x < Game1._frameArea.Width; x += 2)
                {
                    for (int y = 0; y < Game1._frameArea.Height; y += 2)
                    {
                        if (UI.TryGetMinimapWalkTarget(new Point(x, y), out Point tile) && tile == new Point(100, 102))
                            return (Point?)new Point(x, y);
                    }
                }
                return null;
            });
            Assert.NotNull(onMinimap);
            Click(onMinimap.Value);
            // The click sends a single move South toward the target tile.
            Assert.Equal("{\"command\":\"move\",\"dir\":\"South\"}", Sent("\"move\""));
        }

        [Fact]
        public void EveryFrameEndsASpellDragWhenTheButtonIsUp()
        {
            _fixture.Run(() =>
            {
                Set(UI, "draggedIcon", new Microsoft.Xna.Framework.Graphics.Texture2D(_fixture.GraphicsDevice, 1, 1));
                Set(UI, "isDragging", true);
                // The frame ends the drag because no mouse button is held in it.
                _game.RunOneFrame();
            });
            Assert.False(Get<bool>(UI, "isDragging"));
        }

        [Fact]
        public void MouseSettingsLootButtonLineTogglesAndSaves()
        {
            _fixture.Run(() =>
            {
                UI.isMouseSettingsOpen = true;
                // A frame with mouse settings open lays out lootButtonRect before it is clicked.
                _game.RunOneFrame();
            });
            string before = _game.settings.LootButton;
            Click(UI.lootButtonRect.Center);
            Assert.NotEqual(before, _game.settings.LootButton);
            // Loading the settings again gives the new value, so the click also saved it.
            Assert.Equal(_game.settings.LootButton, TheGame.Client.GameSettings.Load().LootButton);
        }

        [Fact]
        public void LowerVendorSlotsSellTheirOwnItems()
        {
            // There are ten wares, named ware0 to ware9.
            var wares = Enumerable.Range(0, 10).Select(i => new NpcItemOption { ItemId = 2376, SpriteID = 2376, ItemName = "ware" + i, Price = 10 + i }).ToList();
            _fixture.Run(() =>
            {
                UI.LoadNpcInteraction(new NpcInteraction { Typeofnpc = "Trader", Message = "Wares", Options = new List<string>(), ItemOptions = wares });
                _game.RunOneFrame();
            });
            var slots = Get<Dictionary<VendorSlot, Rectangle>>(UI, "vendorItemRectangles");
            // Slot names count from one and wares from zero, so slot Seven sells ware6 and Nine
            // sells ware8. The (65, 12) offset puts the click inside each slot.
            Click(slots[VendorSlot.Seven].Location + new Point(65, 12));
            Assert.Contains("ware6", Sent("npcResponse"));
            Click(slots[VendorSlot.Nine].Location + new Point(65, 12));
            Assert.Contains("ware8", Sent("npcResponse"));
        }

        [Fact]
        public void QuestLogRemoveButtonAfterScrollingNamesTheQuestBesideIt()
        {
            var quests = Enumerable.Range(0, 9).Select(i => new Quest { QuestName = "Quest " + i, Description = "Hunt", TargetCreature = "Rat", RequiredAmount = 5 }).ToList();
            _fixture.Run(() =>
            {
                UI.UpdateQuestLog(quests);
                GameUI.DrawQuestLog = true;
                // An offset of 1000 lies past the end of nine quests; the first row is then
                // expected to show a quest other than Quest 0.
                Set(UI, "questLogScrollOffset", 1000f);
                _game.RunOneFrame();
            });
            var removeButtons = Get<List<Rectangle>>(UI, "removeQuestButtonRectangles");
            var rows = Get<List<(Rectangle QuestRect, Quest Quest)>>(UI, "questRectangles");
            Assert.NotEqual("Quest 0", rows[0].Quest.QuestName);
            // The first remove button must name the quest in the first visible row, not the first
            // quest in the list.
            Click(removeButtons[0].Center);
            Assert.Equal(rows[0].Quest.QuestName, Get<string>(UI, "questToRemove"));
            // Clears the confirmation that the click opened.
            Set(UI, "showQuestRemoveConfirmation", false);
        }

        [Fact]
        public void LootWindowIsClickedThroughTheListItIsDrawnFrom()
        {
            _fixture.Run(() => _game.settings.LootButton = "Left");
            // LootItems holds 2193, while the container at (101, 101) holds 2268. The pickup of
            // 2268 shows the click went through the container's own item list.
            Serve("LootItems", new[] { new { Id = 2193, Name = "gold coin", Count = 9 } }, () => true);
            Serve("UpdateContainer", new { Location = new { X = 101, Y = 101, Z = 7 }, Items = new[] { new { UniqueId = 77, otcontainerint = 1, ContainerItemsLoot = new[] { new { Id = 2268, Name = "rune", Count = 1 } } } } },
                () => _game.networkManager.UpdateContainers.Any(c => c.Items[0].UniqueId == 77));
            _fixture.Run(() =>
            {
                // Points the loot window at the served container's position before the frame draws
                // it.
                Set(UI, "lootContainerPosition", new Point(101, 101));
                UI.Drawlootopen = true;
                _game.RunOneFrame();
            });
            Click(UI.ItemRectangles[0].Center);
            Assert.Contains("\"itemId\":2268", Sent("pickupItem"));
        }

        [Fact]
        public void LootButtonLeftLootsWithTheLeftButton()
        {
            // The check is private, so it is reached by reflection with the mouse state as its
            // only argument.
            var isLootButtonPressed = typeof(GameUI).GetMethod("IsLootButtonPressed", BindingFlags.Instance | BindingFlags.NonPublic);
            _game.settings.LootButton = "Left";
            // The same left press counts as looting only while the setting is "Left".
            Assert.True((bool)isLootButtonPressed.Invoke(UI, new object[] { Mouse(Point.Zero, left: true) }));
            _game.settings.LootButton = "Right";
            Assert.False((bool)isLootButtonPressed.Invoke(UI, new object[] { Mouse(Point.Zero, left: true) }));
        }

        [Fact]
        public void NewNpcTextStartsAtTheTop()
        {
            // Starts from a nonzero scroll so the reset to 0 can be observed.
            Set(UI, "_npcScroll", 120);
            _fixture.Run(() => UI.LoadNpcInteraction(new NpcInteraction { Typeofnpc = "Trainer", Message = "Train with me.", Options = new List<string> { "Train" }, ItemOptions = new List<NpcItemOption>() }));
            Assert.Equal(0, Get<int>(UI, "_npcScroll"));
        }

        [Fact]
        public void ClosedEquipmentWindowNoLongerBlocksMapClicks()
        {
            _fixture.Run(() =>
            {
                GameUI.Drawequipment = true;
                _game.RunOneFrame();
            });
            // The slot rectangles remain after the window closes, so the blocking check has to
            // follow the Drawequipment flag.
            Point slot = Get<Dictionary<TheGame.Client.EquipmentSlot, Rectangle>>(UI, "equipmentSlotRectangles").Values.First().Center;
            Assert.True(UI.IsOverBlockingGUI(slot));
            GameUI.Drawequipment = false;
            Assert.False(UI.IsOverBlockingGUI(slot));
        }

        [Fact]
        public void PrivateChatOpenedOnAFriendKeepsTheFirstLetter()
        {
            _fixture.Run(() => _game.chatUI.OpenPrivateChatWith("Bob"));
            Assert.True(TheGame.Client.PlayerInput.chatActive);
            // ignoreNextTextInput stays false, so the first letter typed into the new chat is
            // kept.
            Assert.False(_game.chatUI.ignoreNextTextInput);
            TheGame.Client.PlayerInput.chatActive = false;
        }
    }
}
