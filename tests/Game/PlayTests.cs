/*
 * Plays features through Game1 as a user would, mixing served server lines with clicks and key
 * presses and reading back the lines the client sends. Three tests end the session: by menu
 * logout, by a lost connection, and by the death popup's OK. The last two log in again through the
 * fixture so the game is logged in afterwards. Pointer positions come from tile offsets around the
 * player at 100,100,7, and CrosshairCornerOver adjusts them for actions aimed with the crosshair.
 * Reused state, such as open backpacks or the held mouse button, is put back in finally blocks.
 */
using Alvatro.Tests.Support;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TheGame.Protocol;
using TheGame.UI;
using Xunit;

namespace Alvatro.Tests.Game
{
    /// <summary>Jobs played through Game1 as a user plays them: the session ending, targets, item aim, the loot window and the chat.</summary>
    public class PlayTests : GameTest
    {
        public PlayTests(GameFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void EscLogoutSendsLogoutAndResetsTheUi()
        {
            // Opens two windows so the logout can be seen closing them.
            _fixture.Run(() => GameUI.Drawequipment = GameUI.DrawOpenSpellsbool = true);
            Press(Keys.Escape);
            _fixture.Run(() => _game.RunOneFrame());
            // Button 5 of the game menu is the logout entry.
            Click(Get<List<Rectangle>>(UI, "menuButtonRectangles")[5].Center);
            Assert.Equal("LOGOUT", Sent("LOGOUT"));
            // After logout the menu and both windows must be closed.
            Assert.False(UI.IsMenuOpen || GameUI.Drawequipment || GameUI.DrawOpenSpellsbool);
        }

        [Fact]
        public void ALostConnectionWithWindowsOpenEndsTheSessionAndLogsInAgain()
        {
            _fixture.Run(() =>
            {
                GameUI.Drawequipment = GameUI.DrawQuestLog = true;
                // Sets a target so the session end can be seen clearing it.
                Renderer.targetid = 3001;
                _game.RunOneFrame();
            });
            // Disposing the fixture's writer closes the server side, which the client must see as
            // a lost connection.
            _fixture.PeerWriter.Dispose();
            _fixture.RunFramesUntil(() => !_game.networkManager.IsConnected);
            // After logging in again the equipment window is still flagged open, while the target
            // is back to 0.
            _fixture.LogIn();
            Assert.True(GameUI.Drawequipment);
            Assert.Equal(0u, Renderer.targetid);
        }

        [Fact]
        public void DeathShowsThePopupAndItsOkEndsTheSession()
        {
            // Health 0 for the player brings up the death popup a frame later.
            Serve("PlayerHealth", new { Health = 0 }, () => _game.contentLoader._player.Health == 0);
            _fixture.Run(() => _game.RunOneFrame());
            Assert.True(Get<bool>(UI, "showDeathPopup"));

            Point ok = Get<Rectangle>(UI, "okButtonRect").Center;
            try
            {
                // Pressing OK is enough: within that same frame the player is cleared and the
                // popup hidden. The release runs in finally so the button is never left down.
                LeftButton(ok, "down");
                _fixture.Run(() => _game.RunOneFrame());
                Assert.Null(_game.contentLoader._player);
                Assert.False(Get<bool>(UI, "showDeathPopup"));
            }
            finally
            {
                LeftButton(ok, "up");
            }
            // Logs in again so a player exists for later tests.
            _fixture.LogIn();
        }

        [Fact]
        public void ACreatureThatDiesOrLeavesIsNoLongerTheTargetAndComesBackWithoutAHealingNumber()
        {
            // An anonymous object, so "with" can make copies that differ only in health and
            // IsDead.
            var rat = new { id = "3005", name = "Rat", looktype = 21, Location = new { X = 103, Y = 98, Z = 7 }, HealthNow = 30, HealthMax = 30, IsDead = false };
            Serve("Creature", rat, () => _game.contentLoader.GetCreature("3005") != null);
            // The rat stands 3 tiles east and 2 north of the player at 100,100, and a left click
            // there makes it the target.
            Click(Tile(3, -2));
            Assert.Equal(3005u, Renderer.targetid);

            // The rat drops from 30 to 10 and then dies. When it comes back at 30, GetHealthChange
            // must be null, or the 10 to 30 jump would show as a heal of 20.
            Serve("Creature", rat with { HealthNow = 10 }, () => _game.contentLoader.GetCreature("3005").HealthNow == 10);
            Serve("Creature", rat with { HealthNow = 0, IsDead = true }, () => _game.contentLoader.GetCreature("3005") == null);
            Assert.Equal(0u, Renderer.targetid);
            Serve("Creature", rat, () => _game.contentLoader.GetCreature("3005") != null);
            Assert.Null(_game.healthTracker.GetHealthChange("3005"));

            // Targets the rat again, then tests the other way out: a RemoveCreature line.
            Click(Tile(3, -2));
            Serve("RemoveCreature", new { id = "3005" }, () => _game.contentLoader.GetCreature("3005") == null);
            Assert.Equal(0u, Renderer.targetid);
            // It returns at 20 after leaving at 30, and no change may be recorded against the
            // health it had before leaving.
            Serve("Creature", rat with { HealthNow = 20 }, () => _game.contentLoader.GetCreature("3005") != null);
            Assert.Null(_game.healthTracker.GetHealthChange("3005"));
        }

        [Fact]
        public void RightClickUsesAMapItemAndAUseWithItemAimsWithTheCrosshairsCentre()
        {
            // Two tiles get a usable item on top: 2050 at 98,98 and 2268 at 102,98. The wait
            // checks that 2268 is the top item on its tile.
            Serve("AddTiles", new { Tiles = new[] { GroundWith(98, 98, 2050), GroundWith(102, 98, 2268) } },
                () => _game.contentLoader.GetTopInteractionItemInLocation(102, 98, 7) == 2268);
            // A right click on 98,98 sends a plain useItem with that location and id.
            Click(Tile(-2, -2), right: true);
            Assert.Equal("{\"clientRequest\":\"useItem\",\"location\":\"98,98,7\",\"itemId\":2050}", Sent("useItem"));

            // A right click on 2268 enters use-with mode instead, so the next click picks the
            // target.
            Click(Tile(2, -2), right: true);
            Assert.True(Get<bool>(UI, "isUsingWith"));
            // Aiming at offset -1,1 from 100,100 gives 99,101. That tile is sent as the target,
            // along with the source item's id and location.
            Click(CrosshairCornerOver(-1, 1));
            Assert.Contains("\"location\":\"99,101,7\",\"itemId\":2268,\"fromLocation\":\"102,98,7\"", Sent("usewith"));
        }

        [Fact]
        public void ABackpackItemDraggedOntoTheMapIsThrownWhereTheCrosshairsCentreIs()
        {
            // An equipped backpack with room for 8, then a torch inside it.
            Serve("Equipment", new[] { new { EquipmentSlot = "Backpack1", Sid = 2382, Name = "backpack", ContainerSize = 8 } },
                () => UI.playerEquipmentSlots.Count > 0);
            Serve("Inventory", new { Backpack1 = new[] { new { Id = 2050, Sid = 2050, Name = "torch", Count = 1 } } },
                () => _game.contentLoader._player.Inventory?.Backpack1.Count == 1);
            try
            {
                _fixture.Run(() =>
                {
                    // The toggle flips all backpack windows, so it runs here only when they are
                    // closed. Finally flips them again.
                    if (!UI.DrawInventory)
                        UI.ToggleAllBackpacksHotkey();
                    _game.RunOneFrame();
                });
                var window = Get<System.Collections.IList>(UI, "openBackpackWindows")[0];
                // The window's close icon is drawn over the window (closeicon.png is red).
                Assert.Equal(new Color(150, 50, 50), _fixture.Run(() =>
                {
                    var device = _fixture.GraphicsDevice;
                    // Renders the window into a viewport-sized RenderTarget2D and reads the one
                    // pixel at the close icon's centre, then sets the back buffer again.
                    using var target = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(device, device.Viewport.Width, device.Viewport.Height);
                    device.SetRenderTarget(target);
                    UI.DrawBackpackWindow(new GameTime());
                    device.SetRenderTarget(null);
                    var pixel = new Color[1];
                    Point close = Get<Rectangle>(window, "CloseIconRect").Center;
                    target.GetData(0, new Rectangle(close.X, close.Y, 1, 1), pixel, 0, 1);
                    return pixel[0];
                }));
                Point item = Get<List<(Rectangle Rect, TheGame.GameFolder.InventoryItem Item)>>(window, "ItemRectangles")[0].Rect.Center;
                // A left press over the first item starts the drag, and a frame with the pointer
                // at the drop point ends it there.
                Input(new KeyboardState(), Mouse(item, left: true));
                // Offset 1,2 from 100,100 is 101,102, the position expected in the throwItem line.
                Point drop = CrosshairCornerOver(1, 2);
                _fixture.Run(() =>
                {
                    Microsoft.Xna.Framework.Input.Mouse.SetPosition(drop.X, drop.Y);
                    _game.RunOneFrame();
                });
                Assert.Equal("{\"command\":\"throwItem\",\"backpack\":\"backpack1\",\"position\":\"101,102,7\",\"itemId\":2050,\"count\":1}", Sent("throwItem"));
            }
            finally
            {
                _fixture.Run(() => UI.ToggleAllBackpacksHotkey());
            }
        }

        [Fact]
        public void AClickTheLootWindowHandledEndsThere()
        {
            // Sets LootButton to Left, so the right click below is the other action on the loot
            // item, a use.
            _fixture.Run(() => _game.settings.LootButton = "Left");
            Serve("UpdateContainer", new { Location = new { X = 101, Y = 101, Z = 7 }, Items = new[] { new { UniqueId = 78, otcontainerint = 1, ContainerItemsLoot = new[] { new { Id = 2050, Name = "torch", Count = 1 } } } } },
                () => _game.networkManager.UpdateContainers.Any(c => c.Items[0].UniqueId == 78));
            _fixture.Run(() =>
            {
                // Places the loot window at 101,101 and opens it, so a frame lays out its item
                // rectangles.
                Set(UI, "lootContainerPosition", new Point(101, 101));
                UI.Drawlootopen = true;
                _game.RunOneFrame();
            });
            Point item = UI.ItemRectangles[0].Center;
            // The map tile under the item's rectangle also gets an item. A click that also reached
            // the map would then send a second line.
            var under = _fixture.Run(() => UI.MousePosToWorldPos(item, TheGame.Game1._frameArea, TheGame.Game1.scaleFactor));
            Serve("AddTiles", new { Tiles = new[] { GroundWith((int)under.X, (int)under.Y, 2050) } },
                () => _game.contentLoader.GetTopInteractionItemInLocation((int)under.X, (int)under.Y, 7) == 2050);

            // Drains earlier lines so only the click's lines are left to read.
            while (_fixture.SentLines.TryTake(out _))
            {
            }
            Click(item, right: true);
            Assert.Contains("\"uid\":78", Sent("useContainerItem"));
            // No further line within 300 ms shows that the click stopped at the loot window. The
            // message reports any extra line.
            Assert.False(_fixture.SentLines.TryTake(out string more, TimeSpan.FromMilliseconds(300)), more);
        }

        [Fact]
        public void TheWheelScrollsTheChatUpToOlderLinesAndDownToNewer()
        {
            // The chat box gets its size once the channels are served.
            Serve("ChatChannels", new[] { new { Id = 1, Name = "Default" } }, () => Get<Rectangle>(_game.chatUI, "chatBoxRect").Height > 0);
            _fixture.Run(() =>
            {
                // Adds 30 lines, enough to scroll, and the view is left at the newest.
                for (int i = 0; i < 30; i++)
                    _game.chatUI.AddMessage("Bob", "line " + i);
            });
            int newest = Get<int>(_game.chatUI, "scrollPosition");
            Point over = Get<Rectangle>(_game.chatUI, "chatBoxTextureRect").Center;
            // A wheel value of 120 is one notch up from 0, and the scroll position must fall
            // toward older lines.
            Input(new KeyboardState(), new MouseState(over.X, over.Y, 120, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Assert.True(Get<int>(_game.chatUI, "scrollPosition") < newest);
            // Going back to 0 is one notch down, which must return to the newest position.
            Input(new KeyboardState(), new MouseState(over.X, over.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Assert.Equal(newest, Get<int>(_game.chatUI, "scrollPosition"));
        }

        private static object GroundWith(int x, int y, int itemId)
        {
            // A ground tile with one item on it, on floor 7.
            return new { Location = new { X = x, Y = y, Z = 7 }, Ground = new { Id = 101 }, Items = new[] { new { Id = itemId } } };
        }

        /// <summary>Where the pointer is when the crosshair, drawn from the pointer, has its centre over the middle of tile (dx, dy).</summary>
        private static Point CrosshairCornerOver(int dx, int dy)
        {
            // The pointer goes 16 px up and left of Tile's point. For example,
            // CrosshairCornerOver(1, 2) is Tile(1, 2) minus 16,16.
            return Tile(dx, dy) - new Point(16, 16);
        }
    }
}
