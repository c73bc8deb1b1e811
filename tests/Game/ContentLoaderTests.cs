/*
 * Tests the map, creature, inventory, minimap and pathfinding paths of ContentLoader against the
 * Data folder shipped beside the test binary, plus TileMeshBatch and CreatureHealthTracker on
 * their own. Every call that touches loader or graphics state goes through the fixture's Run, so
 * it executes on the fixture's game thread. Map input is built the way the network sends it:
 * anonymous objects are round-tripped through JSON into Tile, serialized as a MapDescription and
 * queued as text. WaitUntil then polls, and on each pass it applies pending tile updates and
 * decays before checking the expected stack at plane 7.
 */
using System.Diagnostics;
using Alvatro.Tests.Support;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using TheGame.Client;
using TheGame.GameFolder;
using TheGame.Protocol;
using Xunit;

namespace Alvatro.Tests.Game
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other.
    /// </summary>
    [Collection("Game")]
    public class ContentLoaderTests
    {
        /// <summary>
        /// Supplies the graphics device and Run, which executes a delegate on the game thread and
        /// returns its result.
        /// </summary>
        private readonly GameFixture _fixture;

        public ContentLoaderTests(GameFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Each test builds its own loader, so map, creature and minimap state from one test cannot
        /// leak into another.
        /// </summary>
        private ContentLoader NewLoader()
        {
            string data = Path.Combine(AppContext.BaseDirectory, "Data");
            // Construction is given the graphics device, so it also goes through Run, like every
            // later use of that device.
            return _fixture.Run(() => new ContentLoader(_fixture.GraphicsDevice, Path.Combine(data, "Tibia.dat"), Path.Combine(data, "Tibia.spr")));
        }

        /// <summary>
        /// Serializing an anonymous object and deserializing it as Tile lets a test name only the
        /// properties it cares about, with item fields matched by name. Z is always 7, and that is
        /// the plane every query in these tests reads.
        /// </summary>
        private static Tile Tile(int x, int y, int groundId, params object[] items)
        {
            return JsonConvert.DeserializeObject<Tile>(JsonConvert.SerializeObject(
                new { Location = new { X = x, Y = y, Z = 7 }, Ground = new { Id = groundId }, Items = items }));
        }

        /// <summary>
        /// A single item with the on-top and blocking flags; the tests expect the loader to
        /// classify it as "IsWall" and to block pathfinding on its tile.
        /// </summary>
        private static readonly object Wall = new { Id = 1100, AlwaysOnTop = true, AlwaysOnTopOrder = 2, BlockObject = true, BlockProjectile = true };

        /// <summary>Loads a map description as the network does and applies it on the game thread.</summary>
        private void LoadMap(ContentLoader loader, params Tile[] tiles)
        {
            loader.QueueLoadTilesFromJson(JsonConvert.SerializeObject(new MapDescription { Tiles = tiles.ToList() }));
            // Done when each tile's position lists the ground id followed by its item ids in the
            // given order. For example, Tile(100, 100, 101, 2376, 2193) is done once IdsAt returns
            // [101, 2376, 2193]. Polling is needed because queued text is only applied later, by
            // ApplyPendingTileUpdates.
            WaitUntil(loader, () => tiles.All(t => IdsAt(loader, t.Location.X, t.Location.Y).SequenceEqual(t.Items.Select(i => i.Id).Prepend(t.Ground.Id))));
        }

        /// <summary>
        /// Polls on the game thread until the condition holds, and fails the test after 10 seconds.
        /// </summary>
        private void WaitUntil(ContentLoader loader, Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!_fixture.Run(() =>
            {
                loader.ApplyPendingTileUpdates();
                // Decays are processed on every poll, which is what lets the decay test observe
                // its replacement item.
                loader.ProcessTileDecays();
                return condition();
            }))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                // Sleeps off the game thread between polls, so the loader's background work is not
                // blocked while waiting.
                Thread.Sleep(10);
            }
        }

        private static List<int> IdsAt(ContentLoader loader, int x, int y)
        {
            // A position with no entry yields an empty list, so callers can wait for Count == 0
            // after a removal.
            return loader.TilesByPosition.TryGetValue((x, y, 7), out var tiles) ? tiles.Select(t => t.Id).ToList() : new List<int>();
        }

        /// <summary>
        /// Checks stack order, that a later description adds tiles without clearing earlier ones,
        /// and that RemoveTiles clears only the positions it is given.
        /// </summary>
        [Fact]
        public void MapDescriptionBecomesStackedTilesAndRemovalEmptiesThem()
        {
            var loader = NewLoader();
            var stacked = Tile(100, 100, 101, new { Id = 2376, StackIndex = 1 }, new { Id = 2193, Count = 7, StackIndex = 2 });
            LoadMap(loader, stacked, Tile(101, 100, 101, Wall));

            Assert.Equal(new[] { 101, 2376, 2193 }, IdsAt(loader, 100, 100));
            // The ground is index 0 of the stack, and the items follow in StackIndex order.
            Assert.Equal("Ground", loader.TilesByPosition[(100, 100, 7)][0].Type);
            // Index 1 is the only item above the ground on the walled tile.
            var wall = loader.TilesByPosition[(101, 100, 7)][1];
            Assert.Equal("IsWall", wall.Type);
            Assert.True(wall.BlockPathFind);

            // This description does not mention (100, 100), and that tile is still expected to be
            // intact afterwards.
            LoadMap(loader, Tile(102, 100, 102));
            Assert.Equal(new[] { 101, 2376, 2193 }, IdsAt(loader, 100, 100));

            // RemoveTiles is called directly on the game thread, but its effect is still awaited
            // through WaitUntil.
            _fixture.Run(() => loader.RemoveTiles(new MapDescription { Tiles = new List<Tile> { stacked } }));
            WaitUntil(loader, () => IdsAt(loader, 100, 100).Count == 0);
            Assert.Equal(new[] { 102 }, IdsAt(loader, 102, 100));
        }

        /// <summary>
        /// The first text holds 150 × 150 = 22,500 tiles and the second holds only two, so the
        /// second finishes parsing first. Position (0, 0) appears in both: the large text puts
        /// [101, 2376] there, the small one puts [102]. The expected [102] means the order of
        /// queuing decides which description wins, not the order in which parsing ends.
        /// </summary>
        [Fact]
        public void ALaterMapDescriptionWinsOverAnEarlierLargerOne()
        {
            var loader = NewLoader();
            ThreadPool.SetMinThreads(4, 4); // a free pool thread for each text, as in a running game
            var large = new List<Tile>();
            for (int x = 0; x < 150; x++)
            {
                for (int y = 0; y < 150; y++)
                    large.Add(Tile(x, y, 101, new { Id = 2376 }));
            }
            _fixture.Run(() =>
            {
                loader.QueueLoadTilesFromJson(JsonConvert.SerializeObject(new MapDescription { Tiles = large }));
                loader.QueueLoadTilesFromJson(JsonConvert.SerializeObject(new MapDescription { Tiles = new List<Tile> { Tile(0, 0, 102), Tile(170, 170, 102) } }));
            });
            // (149, 149) holding ground plus item proves the large text was applied, and (170,
            // 170) proves the small one was too.
            WaitUntil(loader, () => IdsAt(loader, 149, 149).Count == 2 && IdsAt(loader, 170, 170).Count == 1);
            Assert.Equal(new[] { 102 }, IdsAt(loader, 0, 0));
        }

        /// <summary>
        /// Indices run from 0 to 16384 inclusive, giving 16,385 one-pixel quads laid row by row
        /// across a 256-wide target. The first 16,384 fill rows 0 to 63 exactly, so only the last
        /// quad lands on row 64, at pixel index 64 × 256. The target is 65 rows high just to hold
        /// that quad, and a white pixel there shows it was drawn.
        /// </summary>
        [Fact]
        public void TheTileBatchDrawsTheQuadsPastSixteenBitIndices()
        {
            Color pixel = _fixture.Run(() =>
            {
                var device = _fixture.GraphicsDevice;
                using var target = new RenderTarget2D(device, 256, 65);
                using var white = new Texture2D(device, 1, 1);
                white.SetData(new[] { Color.White });
                using var batch = new TileMeshBatch(device);
                device.SetRenderTarget(target);
                device.Clear(Color.Black);
                batch.Begin(256, 65);
                for (int i = 0; i <= 16384; i++)
                    batch.AddQuad(white, new Rectangle(i % 256, i / 256, 1, 1), Color.White);
                batch.Flush();
                // Rendering switches back to the back buffer before the target's pixels are read.
                device.SetRenderTarget(null);
                var data = new Color[256 * 65];
                target.GetData(data);
                return data[64 * 256];
            });
            Assert.Equal(Color.White, pixel);
        }

        /// <summary>
        /// In each query, 0 means no matching item at that position.
        /// </summary>
        [Fact]
        public void ClickQueriesReadTheTopOfTheStack()
        {
            var loader = NewLoader();
            LoadMap(loader,
                Tile(100, 100, 101, new { Id = 2376, IsMoveable = true, IsPickupable = true, StackIndex = 1 }, new { Id = 2193, Count = 7, IsMoveable = true, IsPickupable = true, StackIndex = 2 }),
                Tile(101, 100, 101, new { Id = 1740, IsMoveable = false, IsPickupable = false }),
                Tile(102, 100, 101, new { Id = 2376, IsMoveable = true, IsPickupable = false }));

            _fixture.Run(() =>
            {
                // 2193 has the higher StackIndex, so it is the top item and it wins both the
                // moveable and the pickupable query.
                Assert.Equal(2193, loader.GetTopMoveableItemInLocation(100, 100, 7));
                Assert.Equal(2193, loader.GetTopPickupableItemInLocation(100, 100, 7));
                Assert.Equal(7, loader.GetTopStackCountAt(100, 100, 7, 2193));
                // 2376 was given no Count, and its count reads as 1.
                Assert.Equal(1, loader.GetTopStackCountAt(100, 100, 7, 2376));
                // An item that is neither moveable nor pickupable is still returned as the item to
                // interact with.
                Assert.Equal(1740, loader.GetTopInteractionItemInLocation(101, 100, 7));
                Assert.Equal(0, loader.GetTopMoveableItemInLocation(101, 100, 7));
                // At (102, 100) the item is moveable but not pickupable, so the two queries
                // disagree.
                Assert.Equal(2376, loader.GetTopMoveableItemInLocation(102, 100, 7));
                Assert.Equal(0, loader.GetTopPickupableItemInLocation(102, 100, 7));
            });
        }

        [Fact]
        public void CreaturesAreAddedUpdatedAndDeadMonstersLeave()
        {
            var loader = NewLoader();
            _fixture.Run(() =>
            {
                // The second message reuses id 3001, so it updates the existing creature rather
                // than adding another one. Its looktype 0 must not overwrite 21, while its
                // position and health do replace the earlier values.
                loader.LoadCreactureFromJson("{\"id\":\"3001\",\"name\":\"Rat\",\"looktype\":21,\"Location\":{\"X\":5,\"Y\":6,\"Z\":7},\"HealthNow\":20,\"HealthMax\":20}");
                loader.LoadCreactureFromJson("{\"id\":\"3001\",\"name\":\"Rat\",\"looktype\":0,\"Location\":{\"X\":6,\"Y\":6,\"Z\":7},\"HealthNow\":12,\"HealthMax\":20}");
            });
            var rat = Assert.Single(loader.CurrentCreatures);
            Assert.Equal(21, rat.looktype);
            Assert.Equal(12, rat.HealthNow);
            Assert.Equal(new Vector2(6, 6), rat.CurrentPosition);
            // The texture is cached under the looktype.
            Assert.True(loader.CreatureTextures.ContainsKey(21));

            // A message flagged IsDead removes the creature by its id.
            _fixture.Run(() => loader.LoadCreactureFromJson("{\"id\":\"3001\",\"looktype\":21,\"IsDead\":true,\"Location\":{\"X\":6,\"Y\":6,\"Z\":7}}"));
            Assert.Empty(loader.CurrentCreatures);

            // A creature with no Location is still added.
            _fixture.Run(() => loader.LoadCreactureFromJson("{\"id\":\"3002\",\"name\":\"Bat\",\"looktype\":21,\"HealthNow\":9,\"HealthMax\":9}"));
            Assert.Equal("Bat", Assert.Single(loader.CurrentCreatures).name);
        }

        [Fact]
        public void BackpackItemsTakeStackableAndSpriteFromTheirItemType()
        {
            var loader = NewLoader();
            _fixture.Run(() =>
            {
                // The player is loaded before the inventory, and the asserts read the inventory
                // back from that player.
                loader.LoadPlayerFromJson(new PlayerData { PlayerId = 1, Name = "Packer", PosX = 1, PosY = 1, PosZ = 7 });
                loader.LoadInventoryFromJson(new InventoryData
                {
                    Backpack1 = new List<InventoryItem> { new InventoryItem { Sid = 2193, Count = 30 }, new InventoryItem { Sid = 2376, Count = 1, Attack = 14 } }
                });
            });
            // IsStackable and SpriteId are filled from the item type of each Sid. The Attack sent
            // with the inventory item ends up on item type 2376, and Backpack2, which was never
            // sent, ends up as an empty list rather than null.
            var backpack = loader._player.Inventory.Backpack1;
            Assert.True(backpack[0].IsStackable);
            Assert.Equal(2193, backpack[0].SpriteId);
            Assert.False(backpack[1].IsStackable);
            Assert.Equal(2376, backpack[1].Id);
            Assert.Equal(14, loader._gameData.GetItemType(2376).Attack);
            Assert.Empty(loader._player.Inventory.Backpack2);
        }

        [Fact]
        public void DecayingItemTurnsIntoItsNextItemWhenItsTimeIsUp()
        {
            var loader = NewLoader();
            // With DecayDurationMs of 300, the item should become 1424 within WaitUntil's
            // ten-second limit.
            LoadMap(loader, Tile(100, 100, 101, new { Id = 1423, DecayTo = 1424, DecayDurationMs = 300 }));
            Assert.Equal(new[] { 101, 1423 }, IdsAt(loader, 100, 100));

            WaitUntil(loader, () => IdsAt(loader, 100, 100).Contains(1424));
            // The replacement takes the decayed item's place in the stack instead of being added
            // beside it.
            Assert.Equal(new[] { 101, 1424 }, IdsAt(loader, 100, 100));
        }

        [Fact]
        public void MinimapColoursAreSavedForAPlayerAndLoadedBack()
        {
            var loader = NewLoader();
            LoadMap(loader, Tile(300, 300, 101), Tile(301, 300, 101, Wall));
            Assert.True(loader.TryGetMinimapColor(300, 300, 7, out var grass));
            Assert.True(loader.TryGetMinimapColor(301, 300, 7, out var wall));
            Assert.NotEqual(grass, wall);
            // The minimap is saved under a player name, and a new loader starts with no colours
            // until it loads that same name.
            loader.SaveMinimapToDisk("Mapper");

            var next = NewLoader();
            Assert.False(next.TryGetMinimapColor(300, 300, 7, out _));
            next.LoadMinimapFromDisk("Mapper");
            Assert.True(next.TryGetMinimapColor(300, 300, 7, out var loadedGrass));
            Assert.True(next.TryGetMinimapColor(301, 300, 7, out var loadedWall));
            Assert.Equal(grass, loadedGrass);
            Assert.Equal(wall, loadedWall);
        }

        /// <summary>
        /// The grid is 5 × 3, with walls at (2, 0) and (2, 1), so (2, 2) is the only way from
        /// column 0 to column 4.
        /// </summary>
        [Fact]
        public void PathfinderWalksAroundAWallAndGivesUpOnAnEnclosedGoal()
        {
            var loader = NewLoader();
            var tiles = new List<Tile>();
            for (int x = 0; x < 5; x++)
            {
                for (int y = 0; y < 3; y++)
                    tiles.Add(x == 2 && y < 2 ? Tile(x, y, 101, Wall) : Tile(x, y, 101));
            }
            LoadMap(loader, tiles.ToArray());

            var path = _fixture.Run(() => Pathfinder.FindPath(loader, new Point(0, 0), new Point(4, 0), 7));
            var position = new Point(0, 0);
            foreach (var step in path)
            {
                // Replays the returned directions from the start: North is y − 1, South is y + 1,
                // West is x − 1, and any other direction counts as x + 1.
                position += step switch { CTC.Direction.North => new Point(0, -1), CTC.Direction.South => new Point(0, 1), CTC.Direction.West => new Point(-1, 0), _ => new Point(1, 0) };
                Assert.False(position.X == 2 && position.Y < 2, "the path crosses the wall");
            }
            Assert.Equal(new Point(4, 0), position);

            // Walling (2, 2) closes all of column 2, and no tiles exist outside the 5 × 3 grid, so
            // the goal is cut off and FindPath is expected to return no steps.
            LoadMap(loader, Tile(2, 2, 101, Wall));
            Assert.Empty(_fixture.Run(() => Pathfinder.FindPath(loader, new Point(0, 0), new Point(4, 0), 7)));
        }

        [Fact]
        public void HealthTrackerReportsAChangeAndForgetsItAfterItsTime()
        {
            var tracker = new CreatureHealthTracker();
            // The first reading only records a baseline, so no change is reported yet.
            tracker.CheckAndRecordHealthChange("3001", 20);
            Assert.Null(tracker.GetHealthChange("3001"));

            tracker.CheckAndRecordHealthChange("3001", 12);
            // 12 − 20 gives the reported −8.
            Assert.Equal(-8, tracker.GetHealthChange("3001").HealthChange);

            // A GameTime five seconds on is enough for the recorded change to be dropped.
            tracker.UpdateTime(new GameTime(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)));
            Assert.Null(tracker.GetHealthChange("3001"));
        }
    }
}
