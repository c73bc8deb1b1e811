/*
 * Handles the client side of a session: ConnectAsync opens the socket and starts a background
 * reader, SendMessageAsync writes, and Cleanup ends the session and resets shared world, target
 * and container state. The reader decodes most payloads itself, then queues a closure.
 * ContentLoader, GameUI, AnimationManager and the public container and party fields are therefore
 * changed only when the game thread drains that queue. Each reader is tied to the TcpClient it
 * started with; once _client is replaced or nulled, that reader stops reading further lines and
 * reports nothing about its end. gameUI and animationManager are dereferenced by their handlers,
 * so they need to be assigned before messages that use them arrive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TheGame.Game;
using TheGame.GameFolder;
using TheGame.Protocol;
using TheGame.UI;

namespace TheGame.Network
{
    /// <summary>
    /// TCP connection to the game server: one line of JSON a message each way.
    /// The README lists every message Type, its payload and the method it reaches; the receive loop
    /// parses each line and queues its handler for the game thread (ProcessPendingActions).
    /// </summary>
    public class NetworkManager
    {
        public static bool characterlist;

        /// <summary>
        /// Written by the receive task and drained by ProcessPendingActions on the game thread;
        /// ConcurrentQueue lets both run at once without a lock.
        /// </summary>
        private readonly ConcurrentQueue<Action> _gameThreadActions = new ConcurrentQueue<Action>();
        /// <summary>
        /// Identifies the live connection: ReceiveLoop keeps reading, and reports a disconnect,
        /// only while its own client is still the one stored here.
        /// </summary>
        private TcpClient _client;
        /// <summary>
        /// Null when there is no connection, in which case SendMessageAsync drops messages.
        /// </summary>
        private StreamWriter _writer;

        public ContentLoader contentLoader;
        /// <summary>
        /// Every use goes through ?., so a null tracker just skips health tracking.
        /// </summary>
        public CreatureHealthTracker healthTracker;
        public GameUI gameUI;
        internal AnimationManager animationManager;
        public bool loginRequestSent;
        public bool SuppressNextContainerOpen;
        /// <summary>
        /// Replaced whole by each Containers message, together with OpenContainer, which holds one
        /// 1x1 rectangle per entry at its X, Y.
        /// </summary>
        public List<UpdateContainerMessage> containers = new List<UpdateContainerMessage>();
        /// <summary>
        /// The UpdateContainer handler removes any entry at the same X, Y, Z before adding, so this
        /// keeps the latest update per location.
        /// </summary>
        public List<UpdateContainerMessage> UpdateContainers = new List<UpdateContainerMessage>();
        public List<Rectangle> OpenContainer = new List<Rectangle>();
        public PartyInfo CurrentParty;

        /// <summary>
        /// Set true once connected; cleared by Cleanup or when the live connection's reader ends.
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Raised with true after connecting, and with false when the live connection's reader
        /// ends; the false case runs on the reader's thread. Cleanup raises nothing.
        /// </summary>
        public event EventHandler<bool> ConnectionStatusChanged;
        public event Action<List<ChatChannel>> OnChatChannelsReceived;
        public event Action<ChatMessage> OnChatMessageReceived;
        public event Action<List<Item>> OnLootItemsUpdated;
        public event Action<PlayerSpells> OnPlayerSpellsReceived;

        public NetworkManager(ContentLoader contentLoader)
        {
            this.contentLoader = contentLoader;
        }

        public async Task ConnectAsync(string host, int port)
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(host, port);
            }
            catch (Exception)
            {
                // A failed connect disposes only the new client and rethrows, leaving any existing
                // connection fields untouched.
                client.Dispose();
                throw;
            }
            _client = client;
            // No byte order mark and a fixed "\n" keep each message exactly one line on any
            // platform; AutoFlush sends each line as soon as it is written.
            _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            IsConnected = true;
            ConnectionStatusChanged?.Invoke(this, true);
            // The loop is given its own client rather than the field, so it can later tell whether
            // it is still the current connection.
            _ = Task.Run(() => ReceiveLoop(client));
        }

        public async Task SendMessageAsync(string message)
        {
            // Copied once, so a Cleanup that nulls the field between the check and the write can't
            // cause a null dereference.
            var writer = _writer;
            if (writer == null)
                return;
            // Write failures are swallowed, and the caller is not told the message was lost.
            try
            {
                await writer.WriteLineAsync(message);
            }
            catch (Exception)
            {
            }
        }

        public Task SendMessageAsync(ChatMessage message)
        {
            // JsonConvert with default settings writes no line breaks, so the serialized object
            // fits the one-line framing.
            return SendMessageAsync(JsonConvert.SerializeObject(message));
        }

        /// <summary>Runs the handlers the receive loop queued for the game thread (called from Game1.Update).</summary>
        public void ProcessPendingActions()
        {
            // Runs actions in arrival order, including any queued while draining. If one throws,
            // the rest stay queued for the next call.
            while (_gameThreadActions.TryDequeue(out var action))
                action();
        }

        public void Cleanup()
        {
            var client = _client;
            // _client is nulled before closing, so the old reader, woken by the close, sees it is
            // no longer current and skips the disconnect event.
            _client = null;
            _writer = null;
            client?.Close();
            // Drops handlers queued from the old session so they can't touch the cleared world.
            _gameThreadActions.Clear();
            IsConnected = false;
            loginRequestSent = false;
            containers.Clear();
            UpdateContainers.Clear();
            OpenContainer.Clear();
            CurrentParty = null;
            // 0 means no target.
            Renderer.targetid = 0;
            contentLoader?.ClearWorldState();
        }

        /// <summary>A creature that died or left: it is no longer the target, and its health is not kept for its return.</summary>
        private void ForgetCreature(string creatureId)
        {
            healthTracker?.PruneCreature(creatureId);
            // targetid is a uint and ids are strings, so the comparison is textual: 42 matches
            // "42" but not "042".
            if (Renderer.targetid.ToString() == creatureId)
                Renderer.targetid = 0;
        }

        /// <summary>
        /// Clears both copies of the party, the one held here and the one on the player; nothing is
        /// sent to the server.
        /// </summary>
        public void ClearPartyLocally()
        {
            CurrentParty = null;
            if (contentLoader?._player != null)
                contentLoader._player.PartyInfo = null;
        }

        public bool IsPlayer(Creature creature)
        {
            return creature != null && creature.IsPlayer;
        }

        private async Task ReceiveLoop(TcpClient client)
        {
            try
            {
                // Disposing the reader at the end also disposes the client's stream.
                using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                // The current-connection check runs before each read, so a replaced or cleaned-up
                // connection stops after the line already in hand.
                while (client == _client && (line = await reader.ReadLineAsync()) != null)
                {
                    try
                    {
                        HandleMessage(line);
                    }
                    catch (Exception)
                    {
                        // A line that fails to parse is skipped.
                    }
                }
            }
            catch (Exception)
            {
            }

            // Read errors, a closed socket and end of stream all reach this point; only the live
            // connection goes on to report them.
            if (client != _client)
                return;
            // Raised before IsConnected drops, so its handlers (the minimap save) run before Game1 clears the session.
            ConnectionStatusChanged?.Invoke(this, false);
            loginRequestSent = false;
            IsConnected = false;
        }

        private void OnGameThread(Action action)
        {
            // The handler runs later, at the next ProcessPendingActions call, not here.
            _gameThreadActions.Enqueue(action);
        }

        private void HandleMessage(string line)
        {
            // Each line must be a JSON object with a string Type. For most types Data is itself a
            // JSON string, so the payload is parsed twice. Types not listed below are ignored.
            var message = JObject.Parse(line);
            string type = (string)message["Type"];
            string data = (string)message["Data"];

            switch (type)
            {
                case "MapDescription":
                    // These pass the raw string on, so it is parsed inside ContentLoader on the
                    // game thread, outside ReceiveLoop's per-line catch.
                    OnGameThread(() => contentLoader.QueueLoadTilesFromJson(data));
                    break;
                case "AddTiles":
                    OnGameThread(() => contentLoader.QueueAddTilesFromJson(data));
                    break;
                case "RemoveTiles":
                    // Most other payloads are deserialized here on the reader thread, where a bad
                    // payload costs only its own line.
                    var removed = JsonConvert.DeserializeObject<MapDescription>(data);
                    OnGameThread(() => contentLoader.RemoveTiles(removed));
                    break;
                case "Creature":
                    // Parsed here for its id, location and health, while the raw string also goes
                    // to ContentLoader for its own load.
                    var creature = JsonConvert.DeserializeObject<Creature>(data);
                    OnGameThread(() =>
                    {
                        contentLoader.LoadCreactureFromJson(data);
                        var player = contentLoader._player;
                        // When this is the local player's creature, both position pairs on the
                        // player follow its location, so the view recentres.
                        if (player != null && creature.Location != null && contentLoader.IsLocalPlayerCreature(creature))
                        {
                            player.PosX = player.X = creature.Location.X;
                            player.PosY = player.Y = creature.Location.Y;
                            player.PosZ = player.Z = creature.Location.Z;
                        }
                        // If ContentLoader holds no creature with this id after the load, its
                        // target and health record are dropped; otherwise any health change is
                        // recorded.
                        if (contentLoader.GetCreature(creature.id) == null)
                            ForgetCreature(creature.id);
                        else
                            healthTracker?.CheckAndRecordHealthChange(creature.id, creature.HealthNow);
                    });
                    break;
                case "RemoveCreature":
                    // Only the id is read from the payload.
                    string creatureId = JsonConvert.DeserializeObject<Creature>(data).id;
                    OnGameThread(() =>
                    {
                        contentLoader.RemoveCreature(creatureId);
                        ForgetCreature(creatureId);
                    });
                    break;
                case "PlayerData":
                    var playerData = JsonConvert.DeserializeObject<PlayerData>(data);
                    OnGameThread(() => contentLoader.LoadPlayerFromJson(playerData));
                    break;
                case "PlayerStatus":
                    var status = JsonConvert.DeserializeObject<PlayerData>(data);
                    OnGameThread(() => contentLoader.UpdatePlayerStatus(status));
                    break;
                case "PlayerHealth":
                    // Only Health is read, so {"Health":80} gives 80, and a payload without it
                    // yields 0.
                    int health = JsonConvert.DeserializeObject<PlayerData>(data).Health;
                    OnGameThread(() => contentLoader.UpdatePlayerHealth(health));
                    break;
                case "Experience":
                    var experience = JsonConvert.DeserializeObject<PlayerData>(data);
                    OnGameThread(() => contentLoader.LoadExperienceFromJson(experience));
                    break;
                case "Inventory":
                    var inventory = JsonConvert.DeserializeObject<InventoryData>(data);
                    OnGameThread(() => contentLoader.LoadInventoryFromJson(inventory));
                    break;
                case "ChatChannels":
                    var channels = JsonConvert.DeserializeObject<List<ChatChannel>>(data);
                    OnGameThread(() => OnChatChannelsReceived?.Invoke(channels));
                    break;
                case "ChatMessage":
                    var chatMessage = JsonConvert.DeserializeObject<ChatMessage>(data);
                    OnGameThread(() => OnChatMessageReceived?.Invoke(chatMessage));
                    break;
                case "LootItems":
                    var lootItems = JsonConvert.DeserializeObject<List<Item>>(data);
                    OnGameThread(() => OnLootItemsUpdated?.Invoke(lootItems));
                    break;
                case "PlayerSpells":
                    var playerSpells = JsonConvert.DeserializeObject<PlayerSpells>(data);
                    OnGameThread(() => OnPlayerSpellsReceived?.Invoke(playerSpells));
                    break;
                case "Containers":
                    var mapContainers = JsonConvert.DeserializeObject<List<UpdateContainerMessage>>(data);
                    OnGameThread(() =>
                    {
                        containers = mapContainers;
                        // Z is left out of the rectangle, so a container at (100, 200, 7) becomes
                        // Rectangle(100, 200, 1, 1).
                        OpenContainer = mapContainers.Select(c => new Rectangle(c.Location.X, c.Location.Y, 1, 1)).ToList();
                    });
                    break;
                case "UpdateContainer":
                    var update = JsonConvert.DeserializeObject<UpdateContainerMessage>(data);
                    OnGameThread(() =>
                    {
                        // Matching on all three coordinates keeps updates for (5, 6, 7) and (5, 6,
                        // 8) apart, while a second (5, 6, 7) replaces the first.
                        UpdateContainers.RemoveAll(c => c.Location.X == update.Location.X && c.Location.Y == update.Location.Y && c.Location.Z == update.Location.Z);
                        UpdateContainers.Add(update);
                    });
                    break;
                case "PartyRoster":
                    var party = JsonConvert.DeserializeObject<PartyInfo>(data);
                    OnGameThread(() =>
                    {
                        // CurrentParty is set before the UI receives the roster.
                        CurrentParty = party;
                        gameUI.SetPartyRoster(party, contentLoader);
                    });
                    break;
                case "Equipment":
                    var equipment = JsonConvert.DeserializeObject<List<PlayerEquipment>>(data);
                    // Entries are applied one by one in list order.
                    OnGameThread(() => equipment.ForEach(gameUI.SetPlayerEquipment));
                    break;
                case "NpcInteraction":
                    var npcInteraction = JsonConvert.DeserializeObject<NpcInteraction>(data);
                    OnGameThread(() => gameUI.LoadNpcInteraction(npcInteraction));
                    break;
                case "NpcClose":
                    // No payload is read.
                    OnGameThread(gameUI.CloseNpcInteraction);
                    break;
                case "QuestLog":
                    var quests = JsonConvert.DeserializeObject<List<Quest>>(data);
                    OnGameThread(() => gameUI.UpdateQuestLog(quests));
                    break;
                case "FriendList":
                    var friends = JsonConvert.DeserializeObject<List<FriendInfo>>(data);
                    OnGameThread(() => gameUI.UpdateFriendList(friends));
                    break;
                case "FriendStatus":
                    var friendStatus = JsonConvert.DeserializeObject<FriendStatusMessage>(data);
                    OnGameThread(() => gameUI.UpdateFriendStatus(friendStatus));
                    break;
                case "PartyInvite":
                    var invite = JObject.Parse(data);
                    // The fields are cast inside the queued action, so a missing or non-numeric
                    // fromPlayerId fails on the game thread rather than in ReceiveLoop. Missing
                    // string fields become null.
                    OnGameThread(() => gameUI.ShowPartyInvite((string)invite["fromPlayer"], (int)invite["fromPlayerId"], (string)invite["partyId"], (string)invite["expiresAt"]));
                    break;
                case "PartyInviteRevoked":
                    var revoked = JObject.Parse(data);
                    OnGameThread(() => gameUI.OnPartyInviteRevoked((string)revoked["fromPlayer"], (string)revoked["toPlayer"]));
                    break;
                case "PartyCreated":
                    string partyId = (string)JObject.Parse(data)["partyId"];
                    OnGameThread(() => gameUI.OnPartyCreated(partyId));
                    break;
                case "PartyChat":
                    var partyChat = JObject.Parse(data);
                    OnGameThread(() => gameUI.OnPartyChat((string)partyChat["from"], (string)partyChat["message"]));
                    break;
                case "SystemMessage":
                    // These types are read from the whole message rather than from Data, so their
                    // fields sit beside Type.
                    var systemMessage = message.ToObject<SystemMessage>();
                    OnGameThread(() => gameUI.ShowSystemMessage(systemMessage.Text, systemMessage.Color));
                    break;
                case "SpellActivation":
                    var activation = message.ToObject<SpellActivationMessage>();
                    OnGameThread(() => gameUI.OnSpellActivated(activation));
                    break;
                case "SpellDeactivation":
                    var deactivation = message.ToObject<SpellDeactivationMessage>();
                    OnGameThread(() => gameUI.OnSpellDeactivated(deactivation));
                    break;
                case "SpellCastResult":
                    var castResult = message.ToObject<SpellCastResult>();
                    OnGameThread(() =>
                    {
                        // The cooldown is set only when the server sends one; both exhaust values
                        // are set every time.
                        if (castResult.SpellCooldownRemaining.HasValue)
                            gameUI.SetSpellCooldown(castResult.SpellName, castResult.SpellCooldownRemaining.Value);
                        gameUI.SetSpellExhaust(castResult.OffensiveExhaustRemaining, castResult.DefensiveExhaustRemaining);
                    });
                    break;
                case "AnimationEffect":
                    var effect = message.ToObject<AnimationEffectMessage>();
                    // When Coordinates is absent, the start position is the only point. The
                    // mapping lambda reads Game1._frameArea and scaleFactor on each call, so later
                    // size changes are picked up.
                    OnGameThread(() => animationManager.HandleAnimationEffect(
                        effect.Effect,
                        (effect.Coordinates ?? new List<EffectPosition> { effect.StartPosition }).Select(p => new Vector2(p.X, p.Y)).ToList(),
                        new Vector2(effect.StartPosition.X, effect.StartPosition.Y),
                        effect.StartPosition.Z,
                        world => contentLoader.Renderer.WorldToScreenPosition(world, Game1._frameArea, Game1.scaleFactor),
                        effect.TrackCreatureId,
                        effect.LoopDurationMs));
                    break;
                case "Projectile":
                    var projectile = message.ToObject<ProjectileMessage>();
                    // Both ends keep their floor as Z in the Vector3s.
                    OnGameThread(() => animationManager.AddProjectileEffect(projectile.ProjectileType,
                        new Vector3(projectile.FromX, projectile.FromY, projectile.FromZ),
                        new Vector3(projectile.ToX, projectile.ToY, projectile.ToZ)));
                    break;
            }
        }
    }
}
