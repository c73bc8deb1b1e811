/*
 * Keeps the client's view of the world: map tiles with their lights, automap colors and decay
 * timers, the creatures in sight, the local player's data, and textures built from sprite data.
 * Map descriptions arrive as JSON and are parsed into TileData, either on a chained background
 * task or on the caller's thread. Each result is turned into a closure on a concurrent queue.
 * ApplyPendingTileUpdates later runs those closures in order under TilesLock, so the tile list,
 * the per-position index, lights, ground sprites and minimap colors change together. Decay entries
 * live in a separate locked list that is resynced per touched position and advanced by
 * ProcessTileDecays. Interaction queries sort the non-ground stack at one position to find its top
 * item, and creature updates merge into a shared list under CreaturesLock.
 */
using CTC;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using TheGame.Game;
using TheGame.GameFolder;
using TheGame.Network;
using static System.Net.Mime.MediaTypeNames;


namespace TheGame.Protocol
{
    /// <summary>
    /// Two sides touch most of this state. Builders and network handlers add queued operations or
    /// creature updates from any thread. ApplyPendingTileUpdates, the bounds queries and the
    /// interaction queries expect the game thread.
    /// </summary>
    public class ContentLoader
    {
        private readonly ContentManager _contentManager;
        private readonly GraphicsDevice _graphicsDevice;


        public readonly object CreaturesLock = new object();
        /// <summary>
        /// Item types and sprites read from the data and sprite files given to the constructor;
        /// every tile, minimap color and texture lookup goes through it.
        /// </summary>
        public TibiaGameData _gameData;
        /// <summary>
        /// Null until LoadPlayerFromJson runs, and null again after ClearWorldState. Most player
        /// methods return early while it is null, and PruneTilesFarFromPlayer and
        /// HasPlayerFloorTiles read its position.
        /// </summary>
        public PlayerData _player;
        /// <summary>
        /// Working list of every tile. The queued operations edit it in place inside
        /// ApplyPendingTileUpdates, and TryApplyDecay removes from it directly. It must stay in
        /// step with _tilesByPosition, which holds the same objects grouped by position.
        /// </summary>
        public List<TileData> _tiles = new List<TileData>();
        /// <summary>
        /// Closures that edit the tile list and its side tables. Any thread can add them, but they
        /// only run, first in first out, inside ApplyPendingTileUpdates under TilesLock. That is
        /// why they can touch _tilesByPosition and the light map without locking on their own.
        /// </summary>
        private readonly ConcurrentQueue<Action<List<TileData>>> _pendingTileOps = new ConcurrentQueue<Action<List<TileData>>>();
        private List<TileData> _tilesBack = new List<TileData>(); // Swapped after each main-thread op batch to avoid full-list clones.
        /// <summary>
        /// Index from position to the tiles there, in the order they were added. The bounds
        /// queries, decay processing and HasPlayerFloorTiles read only this, so a tile missing from
        /// the index is invisible to them even if it is in _tiles.
        /// </summary>
        private readonly Dictionary<(int X, int Y, int Z), List<TileData>> _tilesByPosition = new Dictionary<(int X, int Y, int Z), List<TileData>>();
        private readonly List<TileData> _queryScratch = new List<TileData>(); // Reused to avoid allocation in GetTilesInBoundsSnapshot.
        /// <summary>
        /// Guards both _tileDecays and _tileDecaysByKey. The list is scanned for due entries, the
        /// dictionary finds one entry by position and source item ID, and every add or remove
        /// touches both.
        /// </summary>
        private readonly object _tileDecayLock = new object();
        private readonly List<TileDecayEntry> _tileDecays = new List<TileDecayEntry>();
        private readonly Dictionary<(int X, int Y, int Z, int SourceId), TileDecayEntry> _tileDecaysByKey = new Dictionary<(int X, int Y, int Z, int SourceId), TileDecayEntry>();

        public List<Creature> CurrentCreatures = new List<Creature>(); // Adicionando a lista de criaturas
        /// <summary>
        /// Remembers the last positive looktype per creature id, so updates that arrive with
        /// looktype 0 keep the old outfit; ClearWorldState empties it.
        /// </summary>
        private readonly Dictionary<string, int> _lastKnownLooktype = new Dictionary<string, int>();
        /// <summary>
        /// Sprites of tiles that arrived in map batches. Entries are appended per tile, so the same
        /// sprite repeats until the trim in ApplyPendingTileUpdates removes duplicates.
        /// </summary>
        public List<GameSprite> groundSprites = new List<GameSprite>();
        private int _groundSpritesTrimCounter = 0; // Trim rarely to avoid double array allocation every 200 additions.
        /// <summary>
        /// One light per position; when several items on a tile give light, the batch builders keep
        /// the brightest. _lightTilesCache is a flattened copy that LightTiles rebuilds only while
        /// _lightTilesCacheDirty is set, and every writer sets that flag.
        /// </summary>
        private Dictionary<(int X, int Y, int Z), LightEntry> _lightByPos = new Dictionary<(int X, int Y, int Z), LightEntry>();
        private List<LightEntry> _lightTilesCache = new List<LightEntry>();
        private bool _lightTilesCacheDirty = true;
        /// <summary>
        /// Automap color per position, filled by map batches and by the saved automap file. Entries
        /// are not removed when tiles are removed or pruned, so the minimap keeps places the player
        /// has left.
        /// </summary>
        private Dictionary<(int X, int Y, int Z), Color> _minimapColors = new Dictionary<(int, int, int), Color>();
        /// <summary>
        /// Per item type ID, the resolved minimap color, or null when none could be resolved. Null
        /// is cached too, so a type without a color is not examined again.
        /// </summary>
        private readonly Dictionary<ushort, Color?> _itemMinimapColorCache = new Dictionary<ushort, Color?>();
        private Task _mapBuildTask = Task.CompletedTask; // Map texts are built one at a time, in the order they came.
        private readonly object _minimapLoadLock = new object();
        /// <summary>
        /// Animation frames keyed by sprite ID and requested size; the same list instance is handed
        /// to every caller asking for that key.
        /// </summary>
        private readonly Dictionary<(int X, int Y, int Z), List<Texture2D>> _effectTextureCache = new Dictionary<(int, int, int), List<Texture2D>>();
        /// <summary>
        /// Set under _minimapLoadLock once the saved automap has been read for the current player.
        /// ClearWorldState resets it so the next player's file is read.
        /// </summary>
        private bool _minimapLoadedFromDisk = false;
        private static int _minimapColorLogCount = 0;
        private static int _minimapPersistSkipLogCount = 0;
        private static int _minimapIndexProbeLogCount = 0;
        private static int _minimapBatchStatsLogCount = 0;
        private static int _minimapFallbackLogCount = 0;
        /// <summary>
        /// Root for per-player automap files, a fixed folder under the roaming application data
        /// directory; the save and load methods add the player name and the file name.
        /// </summary>
        private static readonly string MinimapBaseFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Obligatio");

        public Renderer Renderer { get; set; }
        /// <summary>
        /// Creature textures keyed by looktype, built from the first image of the creature sprite;
        /// Textures holds corpse textures keyed by corpse sprite ID.
        /// </summary>
        public Dictionary<int, Texture2D> CreatureTextures { get; } = new Dictionary<int, Texture2D>();
        public Dictionary<int, Texture2D> Textures { get; private set; }
        public Texture2D PlayerTexture { get; private set; }

        /// <summary>
        /// Guards the tile list, the index, ground sprites, lights and minimap colors.
        /// ApplyPendingTileUpdates holds it while running queued operations, and the nested locks
        /// inside those operations re-enter it on the same thread.
        /// </summary>
        public object TilesLock { get; } = new object();

        public ContentLoader(GraphicsDevice graphicsDevice, string dataPath, string spritePath)
        {

            // Both files are opened as streams and handed to the game data reader. An invalid path
            // throws here, before any other state is set up.
            _graphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
            _gameData = new TibiaGameData(File.OpenRead(dataPath), File.OpenRead(spritePath));
            Textures = new Dictionary<int, Texture2D>();


            _player = null;
        }


        /// <summary>
        /// The byte array is read as RGBA, four bytes per pixel, for a texture of exactly width by
        /// height.
        /// </summary>
        private Texture2D CreateTextureFromSprite(GraphicsDevice graphicsDevice, byte[] spriteData, int width, int height)
        {
            // Cria uma nova textura com o tamanho especificado
            var texture = new Texture2D(graphicsDevice, width, height);
            texture.SetData(spriteData);
            return texture;
        }

        /// <summary>
        /// Builds a fresh texture for every frame of an effect sprite on each call, with nothing
        /// cached, so the caller owns the returned textures. A missing sprite or a null frame
        /// throws instead of returning a partial list.
        /// </summary>
        public List<Texture2D> GetTexture2D(int spriteId, int width, int height)
        {
            var spriteInfo = _gameData.GetEffectSprite(spriteId);
            if (spriteInfo == null)

                spriteInfo = _gameData.GetEffectSprite(spriteId);
            if (spriteInfo == null)
                throw new Exception($"Failed to load sprite for spriteId {spriteId}.");

            var textures = new List<Texture2D>();

            for (int i = 0; i < spriteInfo.Images.Count; i++)
            {
                var gameImage = spriteInfo.Images[i];

                if (gameImage == null)
                    throw new Exception($"Failed to load image for spriteId {spriteId}, frame {i}.");



                var spriteData = gameImage.LoadRGBA();
                textures.Add(CreateTextureFromSprite(_graphicsDevice, spriteData, width, height));
            }

            return textures;
        }

        public List<Texture2D> GetTexturesForAnimation(int spriteId, int width, int height)
        {
            // Frames are cached per sprite ID and size, so asking for the same sprite at 32 by 32
            // and at 64 by 64 creates two lists. A failed load throws before the cache is written,
            // so the next call tries again.
            var cacheKey = (spriteId, width, height);
            if (_effectTextureCache.TryGetValue(cacheKey, out var cached))
                return cached;

            var textures = new List<Texture2D>();

            // Effect sprites are tried first; the creature sprite with the same ID is used only
            // when no effect sprite has this ID.
            var spriteInfo = _gameData.GetEffectSprite(spriteId)
                ?? _gameData.GetCreatureSprite(spriteId);

            if (spriteInfo == null)
                throw new Exception($"Failed to load sprite for spriteId {spriteId}.");


            for (int i = 0; i < spriteInfo.Images.Count; i++)
            {
                var gameImage = spriteInfo.Images[i];
                if (gameImage == null)
                    throw new Exception($"Failed to load image for spriteId {spriteId}, frame {i}.");

                var spriteData = gameImage.LoadRGBA();
                textures.Add(CreateTextureFromSprite(_graphicsDevice, spriteData, width, height));
            }

            // The cached textures are shared with every later caller, so no caller may dispose
            // them.
            _effectTextureCache[cacheKey] = textures;
            return textures;
        }


        /// <summary>
        /// Returns at once. Parsing happens in a continuation chained onto _mapBuildTask, so each
        /// description is built only after the previous one finished, and batches reach the queue
        /// in the order this method was called.
        /// </summary>
        public void QueueLoadTilesFromJson(string jsonContent)
        {
            if (string.IsNullOrWhiteSpace(jsonContent))
                return;

            // The player name is read now, not inside the continuation, so a later ClearWorldState
            // that nulls _player does not change which automap file this build loads.
            var playerName = _player?.Name;

            // Deserialize JSON and resolve colors on the calling thread (socket receive thread) to avoid
            // blocking the game update thread. Only GPU texture creation must stay on the main thread.
            _mapBuildTask = _mapBuildTask.ContinueWith(_ =>
            {
                // Any exception is caught and logged, so a bad description is dropped without
                // faulting the chain. ContinueWith runs the next step whatever the previous task's
                // outcome.
                try
                {
                    // The saved automap goes straight into _minimapColors before the first batch
                    // is built. Colors from this batch are written later, when the batch is
                    // applied, so they overwrite stored colors at the same positions.
                    EnsureMinimapLoadedFromDisk(playerName);
                    var batch = BuildMapDescriptionBatch(jsonContent);
                    if (batch != null)
                        EnqueueMapDescriptionBatch(batch);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Map description dropped: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Same as QueueLoadTilesFromJson; the tiles are not loaded yet when this returns.
        /// </summary>
        public void LoadTilesFromJson(string jsonContent)
        {
            QueueLoadTilesFromJson(jsonContent);
        }

        /// <summary>
        /// Does nothing without a player name. Otherwise it reads the file at most once until
        /// ClearWorldState resets the flag, even when several builds reach this point together.
        /// </summary>
        private void EnsureMinimapLoadedFromDisk(string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName))
                return;

            lock (_minimapLoadLock)
            {
                if (_minimapLoadedFromDisk)
                    return;
                LoadMinimapFromDisk(playerName);
                _minimapLoadedFromDisk = true;
            }
        }

        /// <summary>
        /// Parse JSON and resolve colors off the main thread. Uses a local work list to avoid locks.
        /// All positions in this batch are replaced; positions not in batch keep existing tiles.
        /// </summary>
        private MapDescriptionBatch BuildMapDescriptionBatch(string jsonContent)
        {
            // Returns null when the JSON holds no tile array; invalid JSON throws and is caught by
            // the calling continuation.
            var mapDescription = JsonConvert.DeserializeObject<MapDescription>(jsonContent);
            if (mapDescription?.Tiles == null)
                return null;

            // Every position in the description is replaced when the batch is applied, even one
            // whose tile now has no items, so an empty tile entry clears what was there. A tile
            // without a Location counts as position (0, 0, 0).
            var batch = new MapDescriptionBatch
            {
                Positions = mapDescription.Tiles
                    .Select(t => (t.Location?.X ?? 0, t.Location?.Y ?? 0, t.Location?.Z ?? 0))
                    .ToHashSet()
            };

            foreach (var tile in mapDescription.Tiles)
            {
                var x = tile.Location?.X ?? 0;
                var y = tile.Location?.Y ?? 0;
                var z = tile.Location?.Z ?? 0;

                Color? terrainMinimapColor = null;
                // Items that another item on the same tile will decay into are dropped first, so
                // only the current decay stage is built.
                var sourceItems = FilterRenderableItems(tile.Items).ToList();
                int? groundItemId = tile.Ground?.Id;
                bool isFallbackGround = false;
                Item fallbackGroundItem = null;
                // Without an explicit ground, the first remaining item is used as the ground. It
                // becomes the first TileData at this position and is skipped in the item loop
                // below.
                if (!groundItemId.HasValue && sourceItems.Count > 0)
                {
                    // Literal decode path can omit explicit Ground for first item.
                    fallbackGroundItem = sourceItems[0];
                    groundItemId = fallbackGroundItem.Id;
                    isFallbackGround = true;
                }

                if (groundItemId.HasValue)
                {
                    var itemType = _gameData.GetItemType(groundItemId.Value);
                    if (itemType?.Sprite != null)
                        batch.TempGroundSprites.Add(itemType.Sprite);

                    if (itemType != null)
                    {
                        // The ground color is the starting automap color. Each later item with a
                        // sprite that resolves a color replaces it, so the last such item in the
                        // stack wins.
                        terrainMinimapColor = ResolveMinimapColor(itemType, x, y, z, "ground");
                    }

                    // A fallback ground that passes IsWallItem is typed as a wall, which makes it
                    // block pathfinding and floor visibility. An explicit ground carries no source
                    // item, so it gets count 0 and its pickup and move flags come from the item
                    // type.
                    var tileType = "Ground";
                    if (isFallbackGround && fallbackGroundItem != null && IsWallItem(fallbackGroundItem))
                        tileType = "IsWall";

                    var tileData = CreateTileDataForItem(
                        x, y, z, groundItemId.Value,
                        tileType,
                        isFallbackGround && fallbackGroundItem != null ? fallbackGroundItem.Count : 0,
                        itemType,
                        isFallbackGround ? fallbackGroundItem : null);
                    if (tileData != null)
                        batch.TempTiles.Add(tileData);

                    // A lit ground stores its light first, and the item loop replaces it only with
                    // a strictly brighter one. The color comes from the single LightColor value:
                    // 215 gives red 215, green 195, blue 50 and alpha 30, and a value below 20
                    // gives green 0.
                    if (itemType != null && itemType.LightLevel > 0)
                    {
                        int lightColor = itemType.LightColor;
                        batch.NewLightByPos[(x, y, z)] = new LightEntry
                        {
                            X = x, Y = y, Z = z,
                            LightLevel = itemType.LightLevel,
                            Color = new Color(lightColor, Math.Max(0, lightColor - 20), 50, 30)
                        };
                    }
                }

                if (sourceItems.Count > 0)
                {
                    foreach (var currentItem in sourceItems)
                    {
                        // The fallback ground is matched by reference, not by ID, so a second item
                        // with the same ID is still added.
                        if (isFallbackGround && ReferenceEquals(currentItem, fallbackGroundItem))
                            continue;

                        var itemType = _gameData.GetItemType(currentItem.Id);
                        if (itemType?.Sprite != null)
                            batch.TempGroundSprites.Add(itemType.Sprite);
                        // Only items with a sprite can change the automap color. Their sprite is
                        // also queued into ground sprites, for items as well as for the ground.
                        if (itemType?.Sprite != null)
                        {
                            var itemMinimapColor = ResolveMinimapColor(itemType, x, y, z, "item");
                            if (itemMinimapColor.HasValue)
                                terrainMinimapColor = itemMinimapColor;
                        }

                        // Wall typing needs both a known item type and the network flags checked
                        // by IsWallItem.
                        var isWall = itemType != null && IsWallItem(currentItem);
                        var tileData = CreateTileDataForItem(x, y, z, currentItem.Id, isWall ? "IsWall" : "Item", currentItem.Count, itemType, currentItem);
                        if (tileData != null)
                            batch.TempTiles.Add(tileData);

                        if (itemType != null && itemType.LightLevel > 0)
                        {
                            int lightColor = itemType.LightColor;
                            var lightEntry = new LightEntry
                            {
                                X = x, Y = y, Z = z,
                                LightLevel = itemType.LightLevel,
                                Color = new Color(lightColor, Math.Max(0, lightColor - 20), 50, 30)
                            };
                            // Keeps the brighter light at this position; with equal levels the
                            // earlier entry, such as the ground's, stays.
                            if (!batch.NewLightByPos.TryGetValue((x, y, z), out var existing) || lightEntry.LightLevel > existing.LightLevel)
                                batch.NewLightByPos[(x, y, z)] = lightEntry;
                        }
                    }
                }

                // A position whose items resolve no color keeps the color it had before, because
                // the apply step only writes minimap colors and never removes them.
                if (terrainMinimapColor.HasValue)
                    batch.NewMinimapColors[(x, y, z)] = terrainMinimapColor.Value;
            }

            return batch;
        }

        /// <summary>
        /// Enqueue a prebuilt batch to be applied on the main thread. Replaces existing tiles at these positions.
        /// </summary>
        private void EnqueueMapDescriptionBatch(MapDescriptionBatch batch)
        {
            // Fields are copied to locals so the closure holds only these collections; nothing
            // writes to the batch after this.
            var positions = batch.Positions;
            var tempTiles = batch.TempTiles;
            var tempGroundSprites = batch.TempGroundSprites;
            var newLightByPos = batch.NewLightByPos;
            var newMinimapColors = batch.NewMinimapColors;

            // Runs later inside ApplyPendingTileUpdates with the working tile list. Old tiles at
            // these positions leave the list and the index before the new ones go in, so a
            // position never holds both.
            _pendingTileOps.Enqueue(list =>
            {
                list.RemoveAll(t => positions.Contains((t.X, t.Y, t.Z)));
                list.AddRange(tempTiles);
                lock (TilesLock)
                {
                    foreach (var key in positions)
                        _tilesByPosition.Remove(key);
                    for (int i = 0; i < tempTiles.Count; i++)
                        AddTileToIndex(_tilesByPosition, tempTiles[i]);
                    // _tilesBack is set to the working list as well; after the apply loop both
                    // fields refer to the same list.
                    _tilesBack = list;
                    groundSprites.AddRange(tempGroundSprites);
                    _groundSpritesTrimCounter += tempGroundSprites.Count;
                    // Lights at every batch position are dropped first, so a tile that lost its
                    // light source goes dark. Then the batch's lights are written and the flat
                    // cache is marked stale.
                    foreach (var key in positions)
                        _lightByPos.Remove(key);
                    foreach (var kv in newLightByPos)
                        _lightByPos[kv.Key] = kv.Value;
                    _lightTilesCacheDirty = true;
                    foreach (var kv in newMinimapColors)
                        _minimapColors[kv.Key] = kv.Value;
                }
                // Runs after the index update, because the decay sync reads the new tiles from
                // _tilesByPosition.
                SyncTileDecayEntriesForPositions(positions);
            });
        }

        /// <summary>
        /// Partial map refresh: merge MapDescription.Tiles into the working list
        /// without removing other tiles. Uses the same main-thread pending op path as initial load.
        /// </summary>
        public void QueueAddTilesFromJson(string jsonContent)
        {
            if (string.IsNullOrWhiteSpace(jsonContent))
                return;

            _mapBuildTask = _mapBuildTask.ContinueWith(_ =>
            {
                try
                {
                    var mapDescription = JsonConvert.DeserializeObject<MapDescription>(jsonContent);
                    if (mapDescription != null)
                        AddTiles(mapDescription);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Map refresh dropped: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Builds the tiles on the calling thread and queues them as separate operations in this
        /// order: tiles and index, ground sprites, lights, minimap colors. They stay in that order
        /// in the queue, and only the positions named in the description are replaced. Every tile
        /// must carry a Location; a null one throws, and on the queued path that drops the whole
        /// refresh with a console message.
        /// </summary>
        public void AddTiles(MapDescription mapDescription)
        {
            if (mapDescription == null || mapDescription.Tiles == null)
                return;

            var tempTiles = new List<TileData>();
            var tempGroundSprites = new List<GameSprite>();
            var batchMinimapColors = new Dictionary<(int X, int Y, int Z), Color>();

            foreach (var tile in mapDescription.Tiles)
            {
                int x = tile.Location.X;
                int y = tile.Location.Y;
                int z = tile.Location.Z;

                Color? terrainMinimapColor = null;
                var sourceItems = FilterRenderableItems(tile.Items).ToList();
                int? groundItemId = tile.Ground?.Id;
                bool isFallbackGround = false;
                Item fallbackGroundItem = null;
                if (!groundItemId.HasValue && sourceItems.Count > 0)
                {
                    fallbackGroundItem = sourceItems[0];
                    groundItemId = fallbackGroundItem.Id;
                    isFallbackGround = true;
                }

                if (groundItemId.HasValue)
                {
                    var itemType = _gameData.GetItemType(groundItemId.Value);
                    if (itemType?.Sprite != null)
                        tempGroundSprites.Add(itemType.Sprite);

                    if (itemType != null)
                    {
                        var minimapColor = ResolveMinimapColor(itemType, x, y, z, "ground-add");
                        if (minimapColor.HasValue)
                            terrainMinimapColor = minimapColor;
                    }

                    var tileType = "Ground";
                    if (isFallbackGround && fallbackGroundItem != null && IsWallItem(fallbackGroundItem))
                        tileType = "IsWall";

                    var tileData = CreateTileDataForItem(
                        x,
                        y,
                        z,
                        groundItemId.Value,
                        tileType,
                        isFallbackGround && fallbackGroundItem != null ? fallbackGroundItem.Count : 0,
                        itemType,
                        isFallbackGround ? fallbackGroundItem : null);
                    if (tileData != null)
                        tempTiles.Add(tileData);
                }

                if (sourceItems.Count > 0)
                {
                    foreach (var currentItem in sourceItems)
                    {
                        if (isFallbackGround && ReferenceEquals(currentItem, fallbackGroundItem))
                            continue;

                        var itemType = _gameData.GetItemType(currentItem.Id);
                        if (itemType?.Sprite != null)
                            tempGroundSprites.Add(itemType.Sprite);
                        if (itemType?.Sprite != null)
                        {
                            var minimapColor = ResolveMinimapColor(itemType, x, y, z, "item-add");
                            if (minimapColor.HasValue)
                                terrainMinimapColor = minimapColor;
                        }

                        var isWall = itemType != null && IsWallItem(currentItem);
                        var tileData = CreateTileDataForItem(x, y, z, currentItem.Id, isWall ? "IsWall" : "Item", currentItem.Count, itemType, currentItem);
                        if (tileData != null)
                            tempTiles.Add(tileData);
                    }
                }

                if (terrainMinimapColor.HasValue)
                    batchMinimapColors[(x, y, z)] = terrainMinimapColor.Value;
            }

            // Positions are taken from every tile in the description, including tiles that
            // produced no TileData, so those positions end up empty.
            var positions = new HashSet<(int X, int Y, int Z)>(mapDescription.Tiles.Select(t => (t.Location.X, t.Location.Y, t.Location.Z)));

            // Floor ground is checked first, then the item stack; the brightest light wins.
            var batchLights = new Dictionary<(int X, int Y, int Z), LightEntry>();
            foreach (var tile in mapDescription.Tiles)
            {
                int x = tile.Location.X, y = tile.Location.Y, z = tile.Location.Z;
                int maxLight = 0;
                Color bestColor = default;
                // Only an explicit Ground is checked here; a fallback ground is still found later
                // because it is part of the item stack. An item must have a strictly greater level
                // to replace the color, so with equal levels the earlier source keeps it.
                if (tile.Ground != null)
                {
                    var itemType = _gameData.GetItemType(tile.Ground.Id);
                    if (itemType != null && itemType.LightLevel > 0)
                    {
                        maxLight = itemType.LightLevel;
                        int tibiaColor = itemType.LightColor;
                        bestColor = new Color(tibiaColor, Math.Max(0, tibiaColor - 20), 50, 30);
                    }
                }
                foreach (var item in FilterRenderableItems(tile.Items))
                {
                    var itemType = _gameData.GetItemType(item.Id);
                    if (itemType != null && itemType.LightLevel > maxLight)
                    {
                        maxLight = itemType.LightLevel;
                        int tibiaColor = itemType.LightColor;
                        bestColor = new Color(tibiaColor, Math.Max(0, tibiaColor - 20), 50, 30);
                    }
                }
                if (maxLight > 0)
                {
                    batchLights[(x, y, z)] = new LightEntry { X = x, Y = y, Z = z, LightLevel = maxLight, Color = bestColor };
                }
            }

            // This operation edits _tilesByPosition without taking TilesLock itself; it runs only
            // inside ApplyPendingTileUpdates, which already holds that lock.
            _pendingTileOps.Enqueue(list =>
            {
                list.RemoveAll(t => positions.Contains((t.X, t.Y, t.Z)));
                list.AddRange(tempTiles);
                foreach (var key in positions)
                    _tilesByPosition.Remove(key);
                for (int i = 0; i < tempTiles.Count; i++)
                    AddTileToIndex(_tilesByPosition, tempTiles[i]);
                SyncTileDecayEntriesForPositions(positions);
            });

            if (tempGroundSprites.Count > 0)
            {
                _pendingTileOps.Enqueue(_ =>
                {
                    lock (TilesLock)
                    {
                        groundSprites.AddRange(tempGroundSprites);
                        _groundSpritesTrimCounter += tempGroundSprites.Count;
                    }
                });
            }

            // Queued even when batchLights is empty, so lights at refreshed positions that no
            // longer have a source are removed.
            _pendingTileOps.Enqueue(_ =>
            {
                lock (TilesLock)
                {
                    foreach (var key in positions)
                        _lightByPos.Remove(key);

                    foreach (var kvp in batchLights)
                        _lightByPos[kvp.Key] = kvp.Value;

                    _lightTilesCacheDirty = true;
                }
            });

            if (batchMinimapColors.Count > 0)
            {
                _pendingTileOps.Enqueue(_ =>
                {
                    lock (TilesLock)
                    {
                        foreach (var kv in batchMinimapColors)
                            _minimapColors[kv.Key] = kv.Value;
                    }
                });
            }
        }

        /// <summary>
        /// Enqueue pre-computed tile data and ground sprites from a background thread.
        /// The tile list and sprite list will be merged into the game's collections
        /// on the main thread during ApplyPendingTileUpdates.
        /// </summary>
        public void EnqueueAddTiles(IReadOnlyList<TileData> tiles, IReadOnlyList<GameSprite> groundSpritesToAdd)
        {
            if (tiles == null || tiles.Count == 0)
                return;

            var tilesCopy = tiles.ToList();

            _pendingTileOps.Enqueue(list =>
            {
                list.AddRange(tilesCopy);

                // Only the positions of the added tiles have their decay entries resynced.
                var touchedPositions = new HashSet<(int X, int Y, int Z)>();
                for (int i = 0; i < tilesCopy.Count; i++)
                {
                    var tile = tilesCopy[i];
                    AddTileToIndex(_tilesByPosition, tile);
                    touchedPositions.Add((tile.X, tile.Y, tile.Z));
                }

                SyncTileDecayEntriesForPositions(touchedPositions);
            });

            if (groundSpritesToAdd != null && groundSpritesToAdd.Count > 0)
            {
                var spritesCopy = groundSpritesToAdd.ToList();
                _pendingTileOps.Enqueue(_ =>
                {
                    lock (TilesLock)
                    {
                        groundSprites.AddRange(spritesCopy);
                        _groundSpritesTrimCounter += spritesCopy.Count;
                    }
                });
            }
        }

        /// <summary>
        /// Removes whole positions, not single items. Every tile, index entry and light at each
        /// listed position goes, in queue order after any earlier additions.
        /// </summary>
        public void RemoveTiles(MapDescription mapDescription)
        {
            if (mapDescription == null || mapDescription.Tiles == null)
                return;

            var positions = new HashSet<(int X, int Y, int Z)>(mapDescription.Tiles.Select(t => (t.Location.X, t.Location.Y, t.Location.Z)));
            // Ground sprites are removed by item ID. Every entry in groundSprites that is the same
            // object as that ground type's sprite is dropped, including entries added for tiles at
            // other positions.
            var groundToRemove = mapDescription.Tiles.Where(t => t.Ground != null).Select(t => t.Ground.Id).ToList();

            _pendingTileOps.Enqueue(list =>
            {
                list.RemoveAll(t => positions.Contains((t.X, t.Y, t.Z)));
                foreach (var key in positions)
                    _tilesByPosition.Remove(key);
                SyncTileDecayEntriesForPositions(positions);
            });

            // Light removal for the same positions (same main-thread batch as tiles)
            _pendingTileOps.Enqueue(_ =>
            {
                lock (TilesLock)
                {
                    foreach (var key in positions)
                        _lightByPos.Remove(key);
                    _lightTilesCacheDirty = true;
                }
            });

            if (groundToRemove.Count > 0)
            {
                _pendingTileOps.Enqueue(_ =>
                {
                    lock (TilesLock)
                    {
                        foreach (var groundId in groundToRemove)
                        {
                            var itemType = _gameData.GetItemType(groundId);
                            if (itemType?.Sprite != null)
                                groundSprites.RemoveAll(s => ReferenceEquals(s, itemType.Sprite));
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Remove tiles that are more than radiusTiles (Euclidean distance) from the player
        /// to keep memory bounded when the map is large. Posts a pending op; safe from any thread.
        /// </summary>
        public void PruneTilesFarFromPlayer(int radiusTiles)
        {
            if (_player == null)
                return;
            int px = _player.PosX, py = _player.PosY;
            long radiusSq = (long)radiusTiles * radiusTiles;
            _pendingTileOps.Enqueue(list =>
            {
                var toRemove = list.Where(t =>
                {
                    long dx = t.X - px, dy = t.Y - py;
                    return dx * dx + dy * dy > radiusSq;
                }).Select(t => (t.X, t.Y, t.Z)).ToHashSet();
                list.RemoveAll(t => toRemove.Contains((t.X, t.Y, t.Z)));
                foreach (var key in toRemove)
                {
                    _tilesByPosition.Remove(key);
                    _lightByPos.Remove(key);
                }
                _lightTilesCacheDirty = true;
                SyncTileDecayEntriesForPositions(toRemove);
            });
        }

        /// <summary>
        /// Save automap colors to disk (JSON array of {X,Y,Z,MapColor}) for persistence across sessions.
        /// Path: %APPDATA%/Obligatio/{playerName}/automap.json.
        /// </summary>
        public void SaveMinimapToDisk(string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName))
                return;

            Dictionary<(int X, int Y, int Z), Color> snapshot;
            lock (TilesLock)
            {
                snapshot = new Dictionary<(int X, int Y, int Z), Color>(_minimapColors);
            }

            if (snapshot.Count == 0)
                return;

            try
            {
                var folder = Path.Combine(MinimapBaseFolder, playerName);
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, "automap.json");

                // Each entry stores the position and the color packed into one int by
                // PackColorToArgb; LoadMinimapFromDisk reads the same property names back through
                // MinimapEntry.
                var list = snapshot.Select(kv => new
                {
                    X = kv.Key.X,
                    Y = kv.Key.Y,
                    Z = kv.Key.Z,
                    MapColor = PackColorToArgb(kv.Value)
                }).ToList();

                var json = JsonConvert.SerializeObject(list);
                File.WriteAllText(path, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Load automap colors from disk (same JSON format as SaveMinimapToDisk).
        /// Merges into _minimapColors for observed tiles; other tiles are resolved on demand when not in this dictionary.
        /// </summary>
        public void LoadMinimapFromDisk(string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName))
                return;

            try
            {
                var path = Path.Combine(MinimapBaseFolder, playerName, "automap.json");
                if (!File.Exists(path))
                    return;

                var json = File.ReadAllText(path);
                var list = JsonConvert.DeserializeObject<List<MinimapEntry>>(json);
                if (list == null)
                    return;

                lock (TilesLock)
                {
                    foreach (var e in list)
                    {
                        var key = (e.X, e.Y, e.Z);
                        var color = ColorFromArgb(e.MapColor);
                        // Entries that decode to opaque white are skipped, so a stored white never
                        // enters the automap.
                        if (color == Color.White)
                            continue;
                        _minimapColors[key] = color;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Alpha goes in the top byte, then red, green and blue. Opaque green (0, 102, 0) packs to
        /// 0xFF006600, which is negative as an int. ColorFromArgb still recovers each channel,
        /// because every shifted value is cast to a byte, which keeps only the low eight bits.
        /// </summary>
        private static int PackColorToArgb(Color c) => (c.A << 24) | (c.R << 16) | (c.G << 8) | c.B;
        private static Color ColorFromArgb(int argb) => new Color((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));

        /// <summary>
        /// Automap palette: minimap color index → client RGB.
        /// </summary>
        private static Color GetAutomapColorClient(int minimapColorIndex)
        {
            return minimapColorIndex switch
            {
                0 => Color.Black,           // floor-change holes
                12 => new Color(0, 102, 0),
                24 => new Color(0, 204, 0),
                30 => new Color(0, 255, 0),
                40 => new Color(51, 0, 204),
                86 => new Color(102, 102, 102),
                114 => new Color(153, 51, 0),
                121 => new Color(153, 102, 51),
                129 => new Color(153, 153, 153),
                179 => new Color(204, 255, 255),
                186 => new Color(255, 51, 0),
                192 => new Color(255, 102, 0),
                207 => new Color(255, 204, 153),
                210 => new Color(255, 255, 0),
                _ => Color.White
            };
        }

        /// <summary>
        /// Resolves a color once per item type ID and caches the result, null included. A nonzero
        /// index maps through the palette when it names a listed color: 86 gives gray (102, 102,
        /// 102). An unlisted index such as 5 maps to white and falls back to the average color of
        /// the first sprite image, as index 0 does.
        /// </summary>
        private Color? ResolveMinimapColor(ItemType itemType, int x, int y, int z, string source)
        {
            if (itemType == null)
                return null;

            if (_itemMinimapColorCache.TryGetValue(itemType.ID, out var cached))
                return cached;

            Color? resolved = null;

            var explicitIndex = itemType.MinimapColor;

            if (explicitIndex != 0)
            {
                var indexedColor = GetAutomapColorClient(explicitIndex);
                if (indexedColor != Color.Black && indexedColor != Color.White)
                {
                    resolved = indexedColor;
                }
                else
                {
                    resolved = TryGetAverageSpriteColor(itemType.Sprite);
                }
            }
            // Fallback only when no minimapColor is defined by dat.
            else
            {
                resolved = TryGetAverageSpriteColor(itemType.Sprite);
            }

            _itemMinimapColorCache[itemType.ID] = resolved;
            return resolved;
        }

        /// <summary>
        /// Averages red, green and blue over the pixels of the first image whose alpha is not zero,
        /// reading four bytes per pixel. Two opaque pixels (200, 100, 0) and (100, 50, 0) give
        /// (150, 75, 0), returned fully opaque. Partly transparent pixels count with full weight,
        /// and a fully transparent image gives null.
        /// </summary>
        private static Color? TryGetAverageSpriteColor(GameSprite sprite)
        {
            if (sprite == null || sprite.Images == null || sprite.Images.Count == 0)
                return null;

            var rgba = sprite.Images[0].LoadRGBA();
            long r = 0, g = 0, b = 0;
            int count = 0;
            for (int i = 0; i + 3 < rgba.Length; i += 4)
            {
                var a = rgba[i + 3];
                if (a == 0)
                    continue;
                r += rgba[i];
                g += rgba[i + 1];
                b += rgba[i + 2];
                count++;
            }
            if (count == 0) return null;
            return new Color((byte)(r / count), (byte)(g / count), (byte)(b / count), (byte)255);
        }

        /// <summary>
        /// Reads only stored automap colors; it does not resolve a color for a position that was
        /// never seen.
        /// </summary>
        public bool TryGetMinimapColor(int x, int y, int z, out Color color)
        {
            lock (TilesLock)
            {
                return _minimapColors.TryGetValue((x, y, z), out color);
            }
        }

        /// <summary>
        /// Returns the shared cache list, rebuilt from _lightByPos only after a writer marked it
        /// stale. The same instance is cleared and refilled on the next rebuild, so callers should
        /// finish reading it before the next tile update is applied.
        /// </summary>
        public IReadOnlyCollection<LightEntry> LightTiles
        {
            get
            {
                lock (TilesLock)
                {
                    if (_lightTilesCacheDirty)
                    {
                        _lightTilesCache.Clear();
                        _lightTilesCache.AddRange(_lightByPos.Values);
                        _lightTilesCacheDirty = false;
                    }
                    return _lightTilesCache;
                }
            }
        }

        /// <summary>
        /// Process pending add/remove tile operations. Must be called on the game/main thread (e.g. in Update).
        /// </summary>
        public void ApplyPendingTileUpdates()
        {
            if (_pendingTileOps.IsEmpty)
            {
                LastAppliedTileOpCount = 0;
                LastApplyWorkingTileCount = 0;
                LastApplyPendingTileUpdatesMs = 0;
                LastApplyTouchedPositionsCount = 0;
                return;
            }

            var swTotal = Stopwatch.StartNew();
            int appliedOps = 0;
            // The touched count is approximate: it is the change in the number of indexed
            // positions. Replacing 50 positions with 50 positions reports 0, and adding 3 new
            // positions reports 3.
            int countBeforeTouchedApprox = _tilesByPosition.Count;

            lock (TilesLock)
            {
                while (_pendingTileOps.TryDequeue(out var op))
                {
                    op(_tiles);
                    appliedOps++;
                }

                _tilesBack = _tiles;

                // Trim ground sprites rarely: Distinct+AddRange every update was too heavy for large maps.
                if (_groundSpritesTrimCounter > 500)
                {
                    var unique = new HashSet<GameSprite>(groundSprites);
                    groundSprites.Clear();
                    groundSprites.AddRange(unique);
                    _groundSpritesTrimCounter = 0;
                }
            }

            swTotal.Stop();
            LastAppliedTileOpCount = appliedOps;
            LastApplyWorkingTileCount = _tiles.Count;
            LastApplyPendingTileUpdatesMs = swTotal.Elapsed.TotalMilliseconds;
            LastApplyTouchedPositionsCount = Math.Abs(_tilesByPosition.Count - countBeforeTouchedApprox);
        }

        public int GetTileCount()
        {
            lock (TilesLock)
                return _tiles?.Count ?? 0;
        }

        /// <summary>
        /// Scans the whole index for any nonempty position on the player's floor; returns false
        /// when no player is loaded.
        /// </summary>
        public bool HasPlayerFloorTiles()
        {
            if (_player == null)
                return false;

            var playerZ = _player.PosZ;
            lock (TilesLock)
            {
                foreach (var kvp in _tilesByPosition)
                {
                    if (kvp.Key.Z == playerZ && kvp.Value != null && kvp.Value.Count > 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copy all tiles that might be visible in the given view bounds into the provided list.
        /// Must be called on the game/main thread. Caller must only use the result before the next frame
        /// (e.g. pass same list to UpdateData and Draw and clear once per frame — do not Clear in the method).
        /// </summary>
        public void CopyTilesInBounds(int minX, int maxX, int minY, int maxY, int minZ, int maxZ, List<TileData> destination)
        {
            if (destination == null)
                return;
            destination.Clear();

            if (minX > maxX || minY > maxY || minZ > maxZ)
                return;

            lock (TilesLock)
            {
                var index = _tilesByPosition;
                for (int z = minZ; z <= maxZ; z++)
                for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    if (index.TryGetValue((x, y, z), out var tilesAtPos) && tilesAtPos != null && tilesAtPos.Count > 0)
                        destination.AddRange(tilesAtPos);
                }
            }
        }

        /// <summary>
        /// Returns a snapshot copy of tiles within viewport bounds (and optional Z range, inclusive).
        /// NOT thread-safe on the returned list — use only on the main thread (e.g. Renderer.UpdateData / Draw).
        /// </summary>
        public List<TileData> GetTilesInBoundsSnapshot(int minX, int maxX, int minY, int maxY, int minZ = 0, int maxZ = 15)
        {
            lock (TilesLock)
            {
                _queryScratch.Clear();
                var index = _tilesByPosition;
                for (int z = minZ; z <= maxZ; z++)
                for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    if (index.TryGetValue((x, y, z), out var tilesAtPos) && tilesAtPos != null && tilesAtPos.Count > 0)
                        _queryScratch.AddRange(tilesAtPos);
                }
                return _queryScratch.ToList(); // Copy so caller never shares scratch; scratch reused next call.
            }
        }

        /// <summary>
        /// Builds a single TileData for an item received outside a map description; it is typed as
        /// a wall or an item, never as ground.
        /// </summary>
        internal TileData CreateTileDataForNetworkItem(int x, int y, int z, Item item)
        {
            if (item == null)
                return null;

            var itemType = _gameData.GetItemType(item.Id);
            var tileType = itemType != null && IsWallItem(item)
                ? "IsWall"
                : "Item";

            return CreateTileDataForItem(x, y, z, item.Id, tileType, item.Count, itemType, item);
        }

        private TileData CreateTileDataForItem(int x, int y, int z, int itemId, string tileType, int count, ItemType itemType, Item sourceItem)
        {
            // A tile blocks pathfinding when it is typed as a wall, when its item type has any of
            // the four blocking flags, or when the network item says so. Because && binds tighter
            // than ||, the item type flags are read only when the type is known.
            var blocksPathFind =
                string.Equals(tileType, "IsWall", StringComparison.OrdinalIgnoreCase)
                || itemType != null && (itemType.NotPathable || itemType.BlockPathfinding || itemType.IsSolid || itemType.IsWall)
                || sourceItem?.BlockPathFind == true;

            // With a network item, its own pickup and move flags are used. A ground tile has no
            // source item, so it is never pickupable and is moveable only when its type is not
            // marked immoveable.
            var tileData = new TileData
            {
                Id = itemId,
                Type = tileType,
                X = x,
                Y = y,
                Z = z,
                Count = count,
                StackOrder = itemType != null ? ResolveStackOrder(itemType, tileType) : TileStackOrder.Common,
                StackIndex = sourceItem?.StackIndex ?? 0,
                IsPickupable = sourceItem?.IsPickupable ?? false,
                IsMoveable = sourceItem?.IsMoveable ?? (itemType != null && !itemType.Immoveable),
                IsFullGround = itemType?.FullGround ?? false,
                BlocksFloorVisibility = ShouldBlockFloorVisibility(itemType, tileType, itemType?.FullGround ?? false),
                DontHide = itemType?.DontHide ?? false,
                BlockPathFind = blocksPathFind,
            };
            ApplyDecayMetadata(tileData, itemType, sourceItem);
            return tileData;
        }
        /// <summary>
        /// Decay data from the network item wins over the item type. A positive DecayTo with
        /// DecayDurationMs 5000 sets the trigger five seconds from now, and a negative duration is
        /// clamped to 0, so the tile is due at once. When the network item names a target without a
        /// duration, the trigger stays null and the type's duration is not used, because the
        /// fallback runs only when no target was set.
        /// </summary>
        private void ApplyDecayMetadata(TileData tileData, ItemType itemType, Item sourceItem)
        {
            tileData.DecayToId = null;
            tileData.DecayTriggerTime = null;
            if (sourceItem?.DecayTo is int decayToId && decayToId > 0)
            {
                tileData.DecayToId = decayToId;
                if (sourceItem.DecayDurationMs is int durationMs)
                {
                    var clamped = Math.Max(0, durationMs);
                    tileData.DecayTriggerTime = DateTime.UtcNow + TimeSpan.FromMilliseconds(clamped);
                }
            }
            if (tileData.DecayToId == null && itemType != null && itemType.DecayToId > 0)
            {
                tileData.DecayToId = itemType.DecayToId;
                if (itemType.DecayDuration > TimeSpan.Zero && tileData.DecayTriggerTime == null)
                    tileData.DecayTriggerTime = DateTime.UtcNow + itemType.DecayDuration;
            }
        }
        /// <summary>
        /// Lazy filter that hides items another item on the same tile will decay into. It is
        /// evaluated again on each enumeration, so callers that walk it twice should materialize
        /// it.
        /// </summary>
        private static IEnumerable<Item> FilterRenderableItems(IList<Item> items)
        {
            if (items == null)
                return Enumerable.Empty<Item>();
            return items.Where(item => !ShouldSkipFutureDecayStage(item, items));
        }
        /// <summary>
        /// Rebuilds every decay entry from a copy of the tile list, so each timer restarts from
        /// now. Tiles with their own trigger time keep their remaining time; others start the full
        /// duration of their item type. The copy is taken under TilesLock, which is released before
        /// _tileDecayLock is taken.
        /// </summary>
        public void SyncTileDecayEntriesWithCurrentTiles()
        {
            List<TileData> currentTiles;
            lock (TilesLock)
            {
                currentTiles = _tiles != null ? new List<TileData>(_tiles) : new List<TileData>();
            }
            var now = DateTime.UtcNow;
            lock (_tileDecayLock)
            {
                _tileDecays.Clear();
                _tileDecaysByKey.Clear();
                foreach (var tile in currentTiles)
                {
                    if (TryGetDecayMetadata(tile, now, out var decayToId, out var duration))
                    {
                        var entry = new TileDecayEntry
                        {
                            X = tile.X,
                            Y = tile.Y,
                            Z = tile.Z,
                            SourceId = tile.Id,
                            DecayToId = decayToId,
                            Duration = duration,
                            TriggerTime = now + duration
                        };
                        _tileDecays.Add(entry);
                        _tileDecaysByKey[entry.Key] = entry;
                    }
                }
            }
        }
        /// <summary>
        /// A tile decays when it has both a target and a duration. The target is the tile's own
        /// DecayToId or else the item type's; 0 is allowed, and TryApplyDecay treats it as removing
        /// the tile, while negative targets are refused. The duration is the time left until the
        /// tile's trigger, never below zero, or else the type's positive duration. A type with
        /// target 0 and a 10 second duration therefore yields target 0 and 10 seconds, and the tile
        /// disappears when that runs out.
        /// </summary>
        private bool TryGetDecayMetadata(TileData tile, DateTime now, out int decayToId, out TimeSpan duration)
        {
            decayToId = 0;
            duration = TimeSpan.Zero;
            if (tile == null)
                return false;

            var itemType = _gameData?.GetItemType((ushort)tile.Id);
            var resolvedDecayTo = tile.DecayToId ?? itemType?.DecayToId;
            TimeSpan? resolvedDuration = null;
            if (tile.DecayTriggerTime.HasValue)
            {
                var remaining = tile.DecayTriggerTime.Value - now;
                if (remaining < TimeSpan.Zero)
                    remaining = TimeSpan.Zero;
                resolvedDuration = remaining;
            }
            else if (itemType != null && itemType.DecayDuration > TimeSpan.Zero)
            {
                resolvedDuration = itemType.DecayDuration;
            }

            if (!resolvedDuration.HasValue)
                return false;

            if (!resolvedDecayTo.HasValue)
                return false;

            if (resolvedDecayTo.Value < 0)
                return false;

            decayToId = resolvedDecayTo.Value;
            duration = resolvedDuration.Value;
            return true;
        }
        /// <summary>
        /// Brings the decay entries at each given position in line with the tiles the index now
        /// holds there. For an occupied position it first drops entries whose source ID no longer
        /// appears, then adds, refreshes or removes one entry per tile. For an empty or unknown
        /// position it drops all entries there. A refreshed entry restarts at now plus the computed
        /// duration, so tiles without their own trigger time start over each time their position is
        /// synced.
        /// </summary>
        private void SyncTileDecayEntriesForPositions(IEnumerable<(int X, int Y, int Z)> positions)
        {
            if (positions == null)
                return;
            // A HashSet or any other collection is used without copying; other sequences are
            // materialized once so they can be counted and walked.
            var posList = positions as ICollection<(int X, int Y, int Z)> ?? positions.ToList();
            if (posList.Count == 0)
                return;
            var now = DateTime.UtcNow;
            lock (_tileDecayLock)
            {
                foreach (var pos in posList)
                {
                    if (_tilesByPosition.TryGetValue(pos, out var tilesAtPos) && tilesAtPos != null && tilesAtPos.Count > 0)
                    {
                        for (var i = _tileDecays.Count - 1; i >= 0; i--)
                        {
                            var entry = _tileDecays[i];
                            if (entry.X != pos.X || entry.Y != pos.Y || entry.Z != pos.Z)
                                continue;
                            var stillPresent = false;
                            for (var j = 0; j < tilesAtPos.Count; j++)
                            {
                                if (tilesAtPos[j].Id == entry.SourceId)
                                {
                                    stillPresent = true;
                                    break;
                                }
                            }
                            if (!stillPresent)
                            {
                                _tileDecaysByKey.Remove(entry.Key);
                                _tileDecays.RemoveAt(i);
                            }
                        }

                        for (var i = 0; i < tilesAtPos.Count; i++)
                        {
                            var tile = tilesAtPos[i];
                            var key = (tile.X, tile.Y, tile.Z, tile.Id);
                            if (!TryGetDecayMetadata(tile, now, out var decayToId, out var duration))
                            {
                                if (_tileDecaysByKey.TryGetValue(key, out var removedEntry))
                                {
                                    _tileDecaysByKey.Remove(key);
                                    _tileDecays.Remove(removedEntry);
                                }
                                continue;
                            }

                            if (_tileDecaysByKey.TryGetValue(key, out var existing))
                            {
                                existing.DecayToId = decayToId;
                                existing.Duration = duration;
                                existing.TriggerTime = now + duration;
                                continue;
                            }

                            var entry = new TileDecayEntry
                            {
                                X = tile.X,
                                Y = tile.Y,
                                Z = tile.Z,
                                SourceId = tile.Id,
                                DecayToId = decayToId,
                                Duration = duration,
                                TriggerTime = now + duration
                            };
                            _tileDecays.Add(entry);
                            _tileDecaysByKey[entry.Key] = entry;
                        }
                        continue;
                    }

                    for (var i = _tileDecays.Count - 1; i >= 0; i--)
                    {
                        var entry = _tileDecays[i];
                        if (entry.X != pos.X || entry.Y != pos.Y || entry.Z != pos.Z)
                            continue;
                        _tileDecaysByKey.Remove(entry.Key);
                        _tileDecays.RemoveAt(i);
                    }
                }
            }
        }
        /// <summary>
        /// Due entries are taken out under _tileDecayLock and then applied under TilesLock, so the
        /// two locks are never held together here. An entry whose tile is gone or whose target type
        /// is unknown is simply dropped. Positions that changed are resynced afterwards, which
        /// schedules the next stage from the new item type's decay data.
        /// </summary>
        public void ProcessTileDecays()
        {
            var now = DateTime.UtcNow;
            List<TileDecayEntry> due;
            lock (_tileDecayLock)
            {
                if (_tileDecays.Count == 0)
                    return;
                due = _tileDecays.Where(entry => entry.TriggerTime <= now).ToList();
                if (due.Count == 0)
                    return;

                foreach (var entry in due)
                {
                    _tileDecays.Remove(entry);
                    _tileDecaysByKey.Remove(entry.Key);
                }
            }
            var appliedAny = false;
            var touchedPositions = new HashSet<(int X, int Y, int Z)>();
            lock (TilesLock)
            {
                foreach (var entry in due)
                {
                    if (TryApplyDecay(entry))
                    {
                        appliedAny = true;
                        touchedPositions.Add((entry.X, entry.Y, entry.Z));
                    }
                }
            }
            if (appliedAny && touchedPositions.Count > 0)
                SyncTileDecayEntriesForPositions(touchedPositions);
        }
        /// <summary>
        /// Acts on the first tile at the position with the source ID. Target 0 removes that tile
        /// from the index list and from the working list, and drops the position key once it is
        /// empty. Any other target rewrites the tile in place to the new type. It edits _tiles
        /// directly rather than through the queue, so it relies on the caller holding TilesLock.
        /// </summary>
        private bool TryApplyDecay(TileDecayEntry entry)
        {
            if (!_tilesByPosition.TryGetValue((entry.X, entry.Y, entry.Z), out var tilesAtPos) || tilesAtPos == null || tilesAtPos.Count == 0)
                return false;

            TileData matchingTile = null;
            for (var i = 0; i < tilesAtPos.Count; i++)
            {
                var tile = tilesAtPos[i];
                if (tile.Id != entry.SourceId)
                    continue;
                matchingTile = tile;
                break;
            }
            if (matchingTile == null)
                return false;

            if (entry.DecayToId == 0)
            {
                tilesAtPos.Remove(matchingTile);
                _tiles.Remove(matchingTile);
                if (tilesAtPos.Count == 0)
                    _tilesByPosition.Remove((entry.X, entry.Y, entry.Z));
                return true;
            }

            var newItemType = _gameData?.GetItemType((ushort)entry.DecayToId);
            if (newItemType == null)
                return false;

            UpdateTileDataForItemType(matchingTile, newItemType);
            return true;
        }
        /// <summary>
        /// Only the fields derived from the item type change. Position, count, stack index, the
        /// pickup and move flags and the pathfinding flag keep their earlier values. No source item
        /// is passed, so the new decay data comes from the type alone.
        /// </summary>
        private void UpdateTileDataForItemType(TileData tile, ItemType itemType)
        {
            if (tile == null || itemType == null)
                return;

            var tileType = ResolveTileType(itemType);
            tile.Id = itemType.ID;
            tile.Type = tileType;
            tile.StackOrder = ResolveStackOrder(itemType, tileType);
            tile.IsFullGround = itemType.FullGround;
            tile.BlocksFloorVisibility = ShouldBlockFloorVisibility(itemType, tileType, itemType.FullGround);
            tile.DontHide = itemType.DontHide;
            ApplyDecayMetadata(tile, itemType, null);
        }

        /// <summary>
        /// Ground or full ground wins over wall, so a type that is both ground and wall becomes
        /// Ground. An item with AlwaysOnTop from 1 to 3 counts as a wall even without the wall
        /// flag.
        /// </summary>
        private static string ResolveTileType(ItemType itemType)
        {
            if (itemType == null)
                return "Item";
            if (itemType.IsGround || itemType.FullGround)
                return "Ground";
            if (itemType.IsWall || (itemType.AlwaysOnTop > 0 && itemType.AlwaysOnTop <= 3))
                return "IsWall";
            return "Item";
        }
        /// <summary>
        /// True when some other item on the tile names this item's ID as its decay target, so the
        /// later stage is hidden while the earlier one is present. Matching is by ID: two items
        /// whose targets point at each other are both hidden, and every copy of a target ID is
        /// hidden.
        /// </summary>
        private static bool ShouldSkipFutureDecayStage(Item candidate, IList<Item> siblings)
        {
            if (candidate == null || siblings == null)
                return false;
            for (var i = 0; i < siblings.Count; i++)
            {
                var other = siblings[i];
                if (ReferenceEquals(other, candidate))
                    continue;
                if (!other.DecayTo.HasValue)
                    continue;
                var decayTarget = other.DecayTo.Value;
                if (decayTarget <= 0)
                    continue;
                if (decayTarget == candidate.Id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checked in a fixed order, so a type with a ground border and AlwaysOnTop 2 is Border,
        /// not Top. The wall string matters only when the type sets none of these.
        /// </summary>
        private static TileStackOrder ResolveStackOrder(ItemType itemType, string tileType)
        {
            if (itemType != null)
            {
                if (itemType.GroundBorder > 0)
                    return TileStackOrder.Border;
                if (itemType.AlwaysOnBottom > 0)
                    return TileStackOrder.Bottom;
                if (itemType.AlwaysOnTop > 0 && itemType.AlwaysOnTop <= 3)
                    return TileStackOrder.Top;
            }

            if (string.Equals(tileType, "IsWall", StringComparison.OrdinalIgnoreCase))
                return TileStackOrder.Top;

            return TileStackOrder.Common;
        }

        /// <summary>
        /// Full ground or wall typing always blocks the floor view; otherwise any blocking, solid,
        /// height or elevation flag of the type does. An unknown type blocks only in those first
        /// two cases.
        /// </summary>
        private static bool ShouldBlockFloorVisibility(ItemType itemType, string tileType, bool isFullGround)
        {
            if (isFullGround)
                return true;
            if (string.Equals(tileType, "IsWall", StringComparison.OrdinalIgnoreCase))
                return true;
            if (itemType == null)
                return false;

            return itemType.FullGround
                || itemType.IsWall
                || itemType.BlockProjectiles
                || itemType.BlockPathfinding
                || itemType.NotPathable
                || itemType.IsSolid
                || itemType.HasHeight
                || itemType.HasElevation;
        }

        /// <summary>
        /// Reads the network item's flags, not the item type. All seven conditions must hold, with
        /// AlwaysOnTopOrder exactly 2, and the item must not be null.
        /// </summary>
        private bool IsWallItem(Item item)
        {

            return item.AlwaysOnTop
                        && item.AlwaysOnTopOrder == 2
                        && !item.LookThrough
                        && !item.IsMoveable
                        && !item.IsPickupable
                        && item.BlockObject
                        && item.BlockProjectile;
        }

        /// <summary>
        /// Alias of GetTopMoveableItemInLocation. It returns 0 when the top item is not moveable;
        /// it does not return the ID of a lower moveable item.
        /// </summary>
        public int Getiteminlocation(int x, int y, int z)
        {
            return GetTopMoveableItemInLocation(x, y, z);
        }

        

        /// <summary>
        /// ID of the top tile at the position in interaction order, excluding ground and underlay
        /// tiles, or 0 when there is none.
        /// </summary>
        public int GetTopInteractionItemInLocation(int x, int y, int z)
        {
            return GetTopInteractionStackTile(x, y, z)?.Id ?? 0;
        }

        public int GetTopMoveableItemInLocation(int x, int y, int z)
        {
            var topTile = GetTopInteractionStackTile(x, y, z);
            if (topTile == null || !IsTileMoveable(topTile))
                return 0;

            return topTile.Id;
        }

        /// <summary>
        /// Also an alias of GetTopMoveableItemInLocation.
        /// </summary>
        public int GetTopItemIdForMoveCommand(int x, int y, int z)
        {
            return GetTopMoveableItemInLocation(x, y, z);
        }

        /// <summary>
        /// Lists the stack in the same order the top-item queries use, so the last entry is the
        /// tile they pick.
        /// </summary>
        public void LogInteractionStack(int x, int y, int z, string context)
        {
            var tiles = GetInteractionStackTilesAt(x, y, z);
            var top = tiles.Count == 0 ? null : tiles[tiles.Count - 1];
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[ClientInteractionStack] {context} ({x},{y},{z}) count={tiles.Count} topId={top?.Id} topMoveable={(top != null && IsTileMoveable(top))}");
            for (var i = 0; i < tiles.Count; i++)
            {
                var t = tiles[i];
                sb.AppendLine($"  [{i}] id={t.Id} stackIdx={t.StackIndex} block={GetInteractionBlockingRank(t)} prio={GetInteractionStackDrawPriority(t)} move={t.IsMoveable} pick={t.IsPickupable} count={t.Count}");
            }
        }

        /// <summary>
        /// Returns 0 when the top item is not pickupable, even if a pickupable item lies below it.
        /// </summary>
        public int GetTopPickupableItemInLocation(int x, int y, int z)
        {
            var topTile = GetTopInteractionStackTile(x, y, z);
            if (topTile == null || !IsTilePickupable(topTile))
                return 0;

            return topTile.Id;
        }
        /// <summary>
        /// Returns 1 rather than 0 whenever no count applies: for item 0, for a missing or
        /// different top item, or for a count of 0 or less. A top item with the requested ID and
        /// count 25 gives 25.
        /// </summary>
        public int GetTopStackCountAt(int x, int y, int z, int itemId)
        {
            if (itemId == 0)
                return 1;

            var topTile = GetTopInteractionStackTile(x, y, z);
            if (topTile == null || topTile.Id != itemId)
                return 1;

            return topTile.Count > 0 ? topTile.Count : 1;
        }

        /// <summary>
        /// Applies queued tile updates first, so it must run on the game thread. It then scans the
        /// whole tile list, not the index, and keeps the tiles at the position that are neither
        /// typed Ground nor underlay. They are sorted so the top of the stack is last, and OrderBy
        /// keeps list order for tiles that compare equal.
        /// </summary>
        private List<TileData> GetInteractionStackTilesAt(int x, int y, int z)
        {
            ApplyPendingTileUpdates();
            List<TileData> snapshot;
            lock (TilesLock)
            {
                snapshot = _tiles;
            }

            return snapshot
                .Where(t => t.X == x && t.Y == y && t.Z == z)
                .Where(t => !string.Equals(t.Type, "Ground", StringComparison.OrdinalIgnoreCase))
                .Where(t => !IsUnderlayStackTile(t))
                .OrderBy(t => t, Comparer<TileData>.Create((a, b) => CompareInteractionStackOrder(a, b)))
                .ToList();
        }

        /// <summary>
        /// Last element of the sorted stack, or null when nothing interactive lies there.
        /// </summary>
        private TileData GetTopInteractionStackTile(int x, int y, int z)
        {
            var tiles = GetInteractionStackTilesAt(x, y, z);
            return tiles.Count == 0 ? null : tiles[tiles.Count - 1];
        }

        /// <summary>
        /// Sorts by blocking rank, then draw priority, then StackIndex. Fixed tiles always sort
        /// after loose ones, so a fixed item with StackIndex 1 lies above a moveable one with
        /// StackIndex 3, and GetTopMoveableItemInLocation returns 0 there. Among loose tiles,
        /// AlwaysOnTop types 1 to 3 get priority 6 and sort after ordinary items, which get 5.
        /// </summary>
        private int CompareInteractionStackOrder(TileData a, TileData b)
        {
            var blockCmp = GetInteractionBlockingRank(a).CompareTo(GetInteractionBlockingRank(b));
            if (blockCmp != 0)
                return blockCmp;

            var prioCmp = GetInteractionStackDrawPriority(a).CompareTo(GetInteractionStackDrawPriority(b));
            if (prioCmp != 0)
                return prioCmp;

            return a.StackIndex.CompareTo(b.StackIndex);
        }

        /// <summary>
        /// Fixed tiles (neither pickupable nor moveable) sort after loose items and stack toward the end.
        /// </summary>
        private static int GetInteractionBlockingRank(TileData tile)
        {
            var fixedTile = !tile.IsPickupable && !tile.IsMoveable;
            return fixedTile ? 1 : 0;
        }

        /// <summary>
        /// Fixed tiles always get 6, so between two fixed tiles only StackIndex decides. An unknown
        /// item type counts as ordinary.
        /// </summary>
        private int GetInteractionStackDrawPriority(TileData tile)
        {
            var fixedTile = !tile.IsPickupable && !tile.IsMoveable;
            if (fixedTile)
                return 6;

            var itemType = _gameData.GetItemType((ushort)tile.Id);
            if (itemType == null)
                return 5;

            if (itemType.AlwaysOnTop > 0 && itemType.AlwaysOnTop <= 3)
                return 6;

            return 5;
        }

        /// <summary>
        /// Splashes, fluid containers, borders, see-through top items, top items of order 1 and
        /// tiles stacked as Border or Bottom sit under the stack and are never returned as the top
        /// item.
        /// </summary>
        private bool IsUnderlayStackTile(TileData tile)
        {
            var itemType = _gameData.GetItemType((ushort)tile.Id);
            if (itemType != null)
            {
                if (itemType.IsSplash || itemType.IsFluidContainer)
                    return true;
                if (itemType.GroundBorder > 0)
                    return true;
                if (itemType.AlwaysOnTop > 0 && itemType.CanSeeThrough)
                    return true;
                if (itemType.AlwaysOnTop > 0 && itemType.AlwaysOnTopOrder == 1)
                    return true;
            }

            if (tile.StackOrder == TileStackOrder.Border || tile.StackOrder == TileStackOrder.Bottom)
                return true;

            return false;
        }

        private bool IsTilePickupable(TileData tile)
        {
            return tile.IsPickupable;
        }

        private bool IsTileMoveable(TileData tile)
        {
            return tile.IsMoveable;
        }



        public void PrintTileInfo(int x, int y, int z)
        {
            var tiles = _tiles.Where(t => t.X == x && t.Y == y && t.Z == z).ToList();
            if (tiles.Count > 0)
            {
                foreach (var tile in tiles)
                {
                    var itemType = _gameData.GetItemType(tile.Id);
                    var itemName = itemType?.Sprite != null ? "Item Available" : "Unknown";
                }
            }
        }

        /// <summary>
        /// Only positive health and mana values overwrite, so an update reporting 0 leaves the old
        /// value; UpdatePlayerHealth sets health directly, zero included. The local creature's mana
        /// is then copied from the player.
        /// </summary>
        public void UpdatePlayerStatus(PlayerData updatedPlayerData)
        {
            if (_player == null || updatedPlayerData == null)
                return;

            if (updatedPlayerData.Health > 0) _player.Health = updatedPlayerData.Health;
            if (updatedPlayerData.HealthMax > 0) _player.HealthMax = updatedPlayerData.HealthMax;
            if (updatedPlayerData.Mana > 0) _player.Mana = updatedPlayerData.Mana;
            if (updatedPlayerData.ManaMax > 0) _player.ManaMax = updatedPlayerData.ManaMax;

            var localCreature = GetPlayerCreature();
            if (localCreature != null)
            {
                localCreature.ManaNow = _player.Mana;
                localCreature.ManaMax = _player.ManaMax;
            }
        }

        public void UpdatePlayerHealth(int updatedHealth)
        {
            if (_player != null)
            {
                _player.Health = updatedHealth;
            }
        }

        /// <summary>
        /// Drops creatures, the outfit memory, decay entries, queued tile operations and all tile,
        /// light, sprite and minimap state, then forgets the player. Queued operations are
        /// discarded before the lists are cleared, so none of them runs against the cleared state.
        /// Loaded textures and the per-type minimap color cache stay. Resetting the load flag lets
        /// the next map load read the next player's automap file.
        /// </summary>
        public void ClearWorldState()
        {
            lock (CreaturesLock)
            {
                CurrentCreatures.Clear();
            }
            _lastKnownLooktype.Clear();
            lock (_tileDecayLock)
            {
                _tileDecays.Clear();
                _tileDecaysByKey.Clear();
            }
            while (_pendingTileOps.TryDequeue(out _)) { }
            _tiles.Clear();
            _tilesBack.Clear();
            _tilesByPosition.Clear();
            _queryScratch.Clear();
            groundSprites.Clear();
            _lightByPos.Clear();
            _lightTilesCache.Clear();
            _lightTilesCacheDirty = true;
            _minimapColors.Clear();
            _minimapLoadedFromDisk = false;
            _player = null;
        }

        /// <summary>
        /// Clear inventory only (used on logout to reset equipment/backpacks visuals).
        /// </summary>
        public void ClearPlayerInventory()
        {
            // Replaces the inventory with an empty one; has no effect without a player.
            if (_player == null)
                return;
            _player.Inventory = new InventoryData();
        }


        /// <summary>
        /// _player becomes the same object that was passed in, so later changes the caller makes to
        /// it show here. The position is copied from PosX, PosY and PosZ into X, Y and Z before the
        /// player texture is loaded from its looktype.
        /// </summary>
        public void LoadPlayerFromJson(PlayerData playerData)
        {
            if (playerData != null)
            {
                // Crie uma lista para armazenar as players
                List<PlayerData> playerList = new List<PlayerData>();

                playerList.Add(playerData);
                var gameData = new GameData { Player = playerList };

                if (playerData != null)
                {

                    playerData.X = playerData.PosX;
                    playerData.Y = playerData.PosY;
                    playerData.Z = playerData.PosZ;
                    playerData.Speed = playerData.Speed;
                    playerData.Level = playerData.Level;
                    playerData.Name = playerData.Name;

                    if (playerData.Level != null)
                        playerData.Level.Percent = playerData.Level.Percent;
                    // Inicializar a variável _player
                    _player = gameData.Player.FirstOrDefault();

                    // Se a variável `_player` existir, converter os dados
                    if (_player != null)
                    {

                      
                        _player.PartyInfo = playerData.PartyInfo;
                        if (_player.Level != null && playerData.Level != null)
                        {
                            _player.Level.Percent = playerData.Level.Percent;
                            _player.Level.Value = playerData.Level.Value;
                            _player.Level.LongName = playerData.Level.LongName;
                        }


                    }
                     

                    LoadPlayer(playerData);
           
                }
            }
        }

        /// <summary>
        /// Experience is always copied. A missing level on the player is created empty, and its
        /// fields are filled only when the update carries a level.
        /// </summary>
        public void LoadExperienceFromJson(PlayerData playerData)
        {
            if (_player == null || playerData == null)
                return;

            _player.Experience = playerData.Experience;
            if (_player.Level == null)
                _player.Level = new Level();

            if (playerData.Level == null)
                return;

            _player.Level.LongName = playerData.Level.LongName;
            _player.Level.Value = playerData.Level.Value;
            _player.Level.Percent = playerData.Level.Percent;
        }

        /// <summary>
        /// Deserializes one creature and passes it to LoadCreature; JSON that yields null is
        /// ignored.
        /// </summary>
        public void LoadCreactureFromJson(string jsonString)
        {
            var creature = JsonConvert.DeserializeObject<Creature>(jsonString);

            if (creature == null)
            {
                return;
            }

            var creatureList = new List<Creature> { creature };
            var creatureDescription = new CreatureDescription { Creatures = creatureList };

            var posX = creature.Location?.X;
            var posY = creature.Location?.Y;
            var posZ = creature.Location?.Z;
            var healthNow = creature.HealthNow;
            var healthMax = creature.HealthMax;
            var playerName = creature.name;

            // Load the creature into the game
            LoadCreature(creature);
        }


        /// <summary>
        /// Steps run in order. A dead non-player is removed by id. A non-player with no health is
        /// ignored unless already listed, in which case its update still goes through. A looktype
        /// of 0 takes the last known outfit. Textures are ensured for this creature and for a copy
        /// of the current list, made so texture creation runs outside CreaturesLock. Finally the
        /// creature is merged into the list.
        /// </summary>
        public void LoadCreature(Creature creature)
        {
            if (creature == null)
                return;

            // Dead body for monsters/NPCs (spectate / death reset); never remove player self id.
            if (creature.IsDead && !creature.IsPlayer)
            {
                if (!string.IsNullOrWhiteSpace(creature.id))
                    RemoveCreature(creature.id);
                return;
            }

            // Ignora criaturas mortas (exceto player)
            if (!creature.IsPlayer && creature.HealthNow <= 0)
            {
                bool existsAlive;
                lock (CreaturesLock)
                {
                    existsAlive = CurrentCreatures.Any(c => c.id == creature.id);
                }
                if (!existsAlive)
                    return; // skip dead creature (don't add to list), but keep alive ones
            }

            // DataCreature may omit outfit; server then leaves looktype 0. Preserve last known outfit for re-seen ids.
            if (creature.looktype <= 0 && !string.IsNullOrWhiteSpace(creature.id) &&
                _lastKnownLooktype.TryGetValue(creature.id, out var cachedLook) && cachedLook > 0)
            {
                creature.looktype = cachedLook;
            }

            // Only positive looktypes are remembered, so the cache never stores 0.
            if (!string.IsNullOrWhiteSpace(creature.id) && creature.looktype > 0)
                _lastKnownLooktype[creature.id] = creature.looktype;

            // Carrega a textura da própria criatura
            EnsureCreatureTextureLoaded(creature);

            // Carrega texturas das outras criaturas na lista
            List<Creature> creaturesSnapshot;
            lock (CreaturesLock)
            {
                creaturesSnapshot = CurrentCreatures.ToList();
            }

            foreach (var currentCreature in creaturesSnapshot)
            {
                EnsureCreatureTextureLoaded(currentCreature);
            }

            // Atualiza ou adiciona a criatura na lista
            UpdateOrCreateCreatureInList(creature);
        }


        /// <summary>
        /// Maps vocation IDs to names; IDs 0 and 4 both give Warrior, and any unlisted ID gives
        /// null.
        /// </summary>
        private static string ConvertVocationIdToString(int vocationId)
        {
            return vocationId switch
            {
                0 => "Warrior",
                1 => "Mage",
                2 => "Healer",
                3 => "Hunter",
                4 => "Warrior",
                _ => null
            };
        }

        /// <summary>
        /// Matches by id. A match is updated field by field and keeps its own object; otherwise the
        /// incoming object itself is added. Location, health, level and most other fields always
        /// overwrite, while looktype changes only when positive.
        /// </summary>
        private void UpdateOrCreateCreatureInList(Creature creature)
        {
            if (creature == null)
                return;

            lock (CreaturesLock)
            {
                var existingCreature = CurrentCreatures.FirstOrDefault(c => c.id == creature.id);

                if (existingCreature != null)
                {
                    // Atualiza os dados da criatura existente
                    existingCreature.Location = creature.Location;
                    existingCreature.IsDead = creature.IsDead;
                    if (creature.looktype > 0)
                    {
                        existingCreature.looktype = creature.looktype;
                        if (!string.IsNullOrWhiteSpace(existingCreature.id))
                            _lastKnownLooktype[existingCreature.id] = existingCreature.looktype;
                    }
                    existingCreature.CorpseSpriteId = creature.CorpseSpriteId;
                    existingCreature.Speed = creature.Speed;
                    existingCreature.HealthNow = creature.HealthNow;
                    existingCreature.HealthMax = creature.HealthMax;
                    ApplyCreatureMana(existingCreature, creature);
                    existingCreature.Level = creature.Level;
                    existingCreature.name = creature.name;
                    existingCreature.Target = creature.Target;
                    existingCreature.huntersMark = creature.huntersMark;
                    existingCreature.IsPet = creature.IsPet;
                    existingCreature.Experience = creature.Experience;
                    existingCreature.ExperiencePercent = creature.ExperiencePercent;

                    // VocationId / Vocation: DataCreature may omit them on periodic refreshes.
                    if (creature.VocationId.HasValue)
                    {
                        existingCreature.VocationId = creature.VocationId;
                        if (string.IsNullOrWhiteSpace(creature.Vocation))
                            existingCreature.Vocation = ConvertVocationIdToString(creature.VocationId.Value);
                        else
                            existingCreature.Vocation = creature.Vocation;
                    }
                    else if (!string.IsNullOrWhiteSpace(creature.Vocation))
                    {
                        existingCreature.Vocation = creature.Vocation;
                    }

                    // Atualiza posição APENAS SE NÃO ESTIVER NO MEIO DE UM MOVIMENTO
                    if (!existingCreature.IsMoving && creature.Location != null)
                    {
                        // All three positions are set to the same point and HasReachedTarget is
                        // set, so no movement toward an old position continues.
                        var pos = new Vector2(creature.Location.X, creature.Location.Y);
                        existingCreature.CurrentPosition = pos;
                        existingCreature.TargetPosition = pos;
                        existingCreature.StartPosition = pos;
                        existingCreature.HasReachedTarget = true;
                    }
                }
                else
                {
                    // Se não existir, inicializa a posição e adiciona nova criatura
                    if (creature.Location != null)
                    {
                        var pos = new Vector2(creature.Location.X, creature.Location.Y);
                        creature.CurrentPosition = pos;
                        creature.TargetPosition = pos;
                        creature.StartPosition = pos;
                        creature.HasReachedTarget = true;
                    }

                    // Passing the creature as its own update keeps its mana, except for the local
                    // player, whose mana comes from _player, or when its ManaMax is 0, which
                    // zeroes both values.
                    ApplyCreatureMana(creature, creature);
                    CurrentCreatures.Add(creature);
                }
            }
        }

        /// <summary>
        /// Carrega texturas de uma criatura específica baseada no looktype
        /// </summary>
        private void EnsureCreatureTextureLoaded(Creature creature)
        {
            // Builds at most one texture per looktype and per corpse sprite ID, from the first
            // image only. When the sprite is missing nothing is stored, so the next call tries
            // again.
            if (creature == null)
                return;

            // Carrega textura da criatura se ainda não existe
            if (creature.looktype > 0 && !CreatureTextures.ContainsKey(creature.looktype))
            {
                var spriteInfo = _gameData.GetCreatureSprite(creature.looktype);
                if (spriteInfo != null && spriteInfo.Images != null && spriteInfo.Images.Any())
                {
                    var image = spriteInfo.Images.First();
                    var texture = CreateTextureFromGameImage(_graphicsDevice, image);
                    CreatureTextures[creature.looktype] = texture;
                }
            }

            // Carrega textura do corpo da criatura se ainda não existe
            if (creature.CorpseSpriteId > 0 && !Textures.ContainsKey(creature.CorpseSpriteId))
            {
                var spriteInfo = _gameData.GetItemSprite(creature.CorpseSpriteId);
                if (spriteInfo != null && spriteInfo.Images != null && spriteInfo.Images.Any())
                {
                    var image = spriteInfo.Images.First();
                    var texture = CreateTextureFromGameImage(_graphicsDevice, image);
                    Textures[creature.CorpseSpriteId] = texture;
                }
            }
        }

        /// <summary>
        /// Obtém uma criatura pelo ID
        /// </summary>
        public Creature GetCreature(string creatureId)
        {
            if (string.IsNullOrWhiteSpace(creatureId))
                return null;

            lock (CreaturesLock)
            {
                return CurrentCreatures.FirstOrDefault(c => c.id == creatureId);
            }
        }

        /// <summary>
        /// The local creature's id is "p" followed by the player ID, for example p17 for player ID
        /// 17.
        /// </summary>
        public Creature GetPlayerCreature()
        {
            if (_player == null)
                return null;

            return GetCreature($"p{_player.PlayerId}");
        }

        public bool IsLocalPlayerCreature(Creature creature)
        {
            if (creature == null)
                return false;

            // Some creature payloads do not include protocol `name`, but still mark IsSelf.
            // Treat that as authoritative for minimap/HUDs to keep stats visible on level-up/group refresh.
            if (creature.IsSelf)
                return true;

            if (_player == null || _player.PlayerId <= 0)
                return false;

            // Compared ignoring case, so P17 also matches.
            return string.Equals(
                creature.id,
                $"p{_player.PlayerId}",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The local player's mana always comes from _player, whichever of the two creatures is the
        /// local one. Other creatures take mana from the update only when its ManaMax is positive;
        /// otherwise both values become 0, so a monster update with ManaMax 0 shows 0 of 0.
        /// </summary>
        public void ApplyCreatureMana(Creature creature, Creature update)
        {
            if (creature == null || update == null)
                return;

            if (IsLocalPlayerCreature(creature) || IsLocalPlayerCreature(update))
            {
                if (_player != null)
                {
                    creature.ManaNow = _player.Mana;
                    creature.ManaMax = _player.ManaMax;
                }
                return;
            }

            if (update.ManaMax > 0)
            {
                creature.ManaNow = update.ManaNow;
                creature.ManaMax = update.ManaMax;
                return;
            }

            creature.ManaNow = 0;
            creature.ManaMax = 0;
        }

        /// <summary>
        /// Remove uma criatura da lista pelo ID
        /// </summary>
        public bool RemoveCreature(string creatureId)
        {
            if (string.IsNullOrWhiteSpace(creatureId))
                return false;

            bool removed = false;

            lock (CreaturesLock)
            {
                var creature = CurrentCreatures.FirstOrDefault(c => c.id == creatureId);
                if (creature != null)
                {
                    CurrentCreatures.Remove(creature);
                    removed = true;
                }
            }

            return removed;
        }

        /// <summary>
        /// Counts the ids that removed a creature; null or blank ids count as not removed.
        /// </summary>
        public int RemoveCreatures(IEnumerable<string> creatureIds)
        {
            if (creatureIds == null)
                return 0;

            int removedCount = 0;
            foreach (var creatureId in creatureIds)
            {
                if (RemoveCreature(creatureId))
                    removedCount++;
            }

            return removedCount;
        }


        /// <summary>
        /// PlayerTexture changes only when a sprite with images exists for the looktype; otherwise
        /// the old texture stays.
        /// </summary>
        public void LoadPlayer(PlayerData playerData)
        {
            if (playerData == null)
                return;

            var spriteInfo = _gameData.GetCreatureSprite(playerData.LookType);
            if (spriteInfo != null && spriteInfo.Images.Any())
            {
                var image = spriteInfo.Images.First();
                PlayerTexture = CreateTextureFromGameImage(_graphicsDevice, image);
            }
        }


        /// <summary>
        /// Always creates a 32 by 32 texture from the image's RGBA data. It also sets the network
        /// manager's static characterlist flag to true each time a texture is made.
        /// </summary>
        public Texture2D CreateTextureFromGameImage(GraphicsDevice graphicsDevice, GameImage gameImage)
        {
            var spriteData = gameImage.LoadRGBA();
            var texture = new Texture2D(graphicsDevice, 32, 32);
            texture.SetData(spriteData);
            NetworkManager.characterlist = true;
            return texture;
        }

        /// <summary>
        /// Copies the four backpack lists, treating a missing one as empty, so the player's
        /// inventory does not share lists with the update. Each item whose Sid resolves to an item
        /// type gets that type's ID as both Id and SpriteId, plus its stackable flag. The item type
        /// object is shared, so the last item of a type processed sets the attack, defense and
        /// weapon type seen for every item of that type.
        /// </summary>
        public void LoadInventoryFromJson(InventoryData inventoryData)
        {
            if (_player == null)
                return;

            if (inventoryData != null)
            {
                _player.Inventory = new InventoryData
                {
                    Backpack1 = new List<InventoryItem>(inventoryData.Backpack1 ?? new List<InventoryItem>()),
                    Backpack2 = new List<InventoryItem>(inventoryData.Backpack2 ?? new List<InventoryItem>()),
                    Backpack3 = new List<InventoryItem>(inventoryData.Backpack3 ?? new List<InventoryItem>()),
                    Backpack4 = new List<InventoryItem>(inventoryData.Backpack4 ?? new List<InventoryItem>())
                };
                var backpacks = new List<List<InventoryItem>>
                {
                    _player.Inventory.Backpack1,
                    _player.Inventory.Backpack2,
                    _player.Inventory.Backpack3,
                    _player.Inventory.Backpack4
                };

                foreach (var backpack in backpacks)
                {
                    foreach (var item in backpack)
                    {
                        var itemData = _gameData.GetItemType(item.Sid);
                        if (itemData != null)
                        {
                            item.IsStackable = itemData.IsStackable;
                            item.SpriteId = itemData.ID;
                            item.Id = itemData.ID;
                            // Align live ItemType with protocol stats so client prompts use the wire Attack/Defense values.
                            itemData.Attack = item.Attack;
                            itemData.Defense = item.Defense;
                            itemData.WeaponType = string.IsNullOrEmpty(item.WeaponType) ? null : item.WeaponType;
                        }
                    }
                }
            }
        }








        /// <summary>
        /// One pending decay for one item ID at one position. Key is its lookup in
        /// _tileDecaysByKey, and ProcessTileDecays compares TriggerTime with UTC now.
        /// </summary>
        private sealed class TileDecayEntry
        {
            public int X;
            public int Y;
            public int Z;
            public int SourceId;
            public int DecayToId;
            public DateTime TriggerTime;
            public TimeSpan Duration;
            public (int X, int Y, int Z, int SourceId) Key => (X, Y, Z, SourceId);
        }

        /// <summary>
        /// Prebuilt data for a MapDescription batch, from parsing and color resolution off the main thread.
        /// Used to replace tiles at the given positions on the main thread without blocking.
        /// </summary>
        private sealed class MapDescriptionBatch
        {
            /// <summary>
            /// Init-only properties: the collections are set at creation, filled by
            /// BuildMapDescriptionBatch, then read by the queued apply closure.
            /// </summary>
            public HashSet<(int X, int Y, int Z)> Positions { get; init; } = new HashSet<(int, int, int)>();
            public List<TileData> TempTiles { get; init; } = new List<TileData>();
            public List<GameSprite> TempGroundSprites { get; init; } = new List<GameSprite>();
            public Dictionary<(int X, int Y, int Z), LightEntry> NewLightByPos { get; init; } = new Dictionary<(int, int, int), LightEntry>();
            public Dictionary<(int X, int Y, int Z), Color> NewMinimapColors { get; init; } = new Dictionary<(int, int, int), Color>();
        }

        /// <summary>
        /// Shape of one automap file entry, matching the anonymous objects SaveMinimapToDisk
        /// writes; MapColor holds the packed ARGB int.
        /// </summary>
        private sealed class MinimapEntry
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int Z { get; set; }
            public int MapColor { get; set; }
        }

        /// <summary>
        /// Groups tiles by position in list order, skipping null tiles; a null sequence gives an
        /// empty index.
        /// </summary>
        private static Dictionary<(int X, int Y, int Z), List<TileData>> BuildTileIndex(IEnumerable<TileData> tiles)
        {
            var index = new Dictionary<(int X, int Y, int Z), List<TileData>>();
            if (tiles == null)
                return index;
            foreach (var tile in tiles)
            {
                if (tile == null)
                    continue;
                var key = (tile.X, tile.Y, tile.Z);
                if (!index.TryGetValue(key, out var list))
                {
                    list = new List<TileData>();
                    index[key] = list;
                }
                list.Add(tile);
            }
            return index;
        }

        /// <summary>
        /// Appends to the list at the tile's position, creating it on first use, so tiles of one
        /// position stay in the order they were added.
        /// </summary>
        private static void AddTileToIndex(Dictionary<(int X, int Y, int Z), List<TileData>> index, TileData tile)
        {
            var key = (tile.X, tile.Y, tile.Z);
            if (!index.TryGetValue(key, out var list))
            {
                list = new List<TileData>();
                index[key] = list;
            }
            list.Add(tile);
        }

        /// <summary>
        /// Removes the given keys and refills them from a full scan of the tile list, so positions
        /// with no tiles stay absent and other keys are untouched. Membership checks use the given
        /// collection, which is a linear search when a list was passed.
        /// </summary>
        private static void RebuildIndexForPositions(
            Dictionary<(int X, int Y, int Z), List<TileData>> index,
            List<TileData> tiles,
            IEnumerable<(int X, int Y, int Z)> positions)
        {
            if (index == null || tiles == null || positions == null)
                return;

            var posSet = positions as ICollection<(int X, int Y, int Z)> ?? positions.ToList();
            if (posSet.Count == 0)
                return;

            foreach (var key in posSet)
                index.Remove(key);

            for (int i = 0; i < tiles.Count; i++)
            {
                var tile = tiles[i];
                var key = (tile.X, tile.Y, tile.Z);
                if (posSet.Contains(key))
                {
                    if (!index.TryGetValue(key, out var list))
                    {
                        list = new List<TileData>();
                        index[key] = list;
                    }
                    list.Add(tile);
                }
            }
        }

        /// <summary>
        /// Exposes the live index, not a copy. It changes whenever queued operations or decays are
        /// applied, so readers should hold TilesLock.
        /// </summary>
        public Dictionary<(int X, int Y, int Z), List<TileData>> TilesByPosition => _tilesByPosition;

        /// <summary>
        /// Statistics of the last ApplyPendingTileUpdates call, all zero when that call found an
        /// empty queue.
        /// </summary>
        public int LastAppliedTileOpCount { get; private set; }
        public int LastApplyWorkingTileCount { get; private set; }
        public double LastApplyPendingTileUpdatesMs { get; private set; }
        public int LastApplyTouchedPositionsCount { get; private set; }

        /// <summary>
        /// A value type, so entries read from LightTiles are copies, and editing them does not
        /// change the stored lights.
        /// </summary>
        public struct LightEntry
        {
            public int X, Y, Z;
            public int LightLevel;
            public Color Color;
        }


    }
}
