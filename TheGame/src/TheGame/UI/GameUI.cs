/*
 * Holds the shared state of the in-game interface and sets it up: the constructor loads textures
 * and fonts, restores action-bar spell assignments from GameSettings and subscribes to network
 * events. Action-bar slots are tracked in two indexings. The UI dictionaries and
 * spellSlotRectangles use 0-based slot indices, while GameSettings.AssignedSpells and the
 * ActionbarKeyN properties are 1-based. Every method that moves data between them shifts by one. A
 * spell packet from the server replaces the known spell list, may flash the spell book button, and
 * clears saved slots whose spell is no longer known. Hotkey assignment runs in two steps:
 * AssignHotkey records the target slot rectangle, and HandleHotkeyAssignment later resolves that
 * rectangle back to a slot index and persists the binding.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TheGame.Client;
using TheGame.Game;
using TheGame.GameFolder;
using TheGame.Protocol;
using TheGame.UI.Framework;
using CTC;
using TheGame.Network;
using Color = Microsoft.Xna.Framework.Color;
using DateTime = System.DateTime;
using Keyboard = Microsoft.Xna.Framework.Input.Keyboard;
using Mouse = Microsoft.Xna.Framework.Input.Mouse;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace TheGame.UI
{
    public partial class GameUI
    {
        /// <summary>
        /// Spell name shown in each action-bar slot, keyed by 0-based slot index; slot 0
        /// corresponds to AssignedSpells[1] and ActionbarKey1 in settings.
        /// </summary>
        internal Dictionary<int, string> assignedSpellNames = new Dictionary<int, string>();

        /// <summary>
        /// Also serves as the previous list when the next packet arrives, so OnPlayerSpellsReceived
        /// can tell which spell names are new.
        /// </summary>
        private List<Spell> _openSpells = new List<Spell>();     // re‑assigned on every spell message
        private List<Rectangle> _openSpellRects = new List<Rectangle>(); // screen‑space hit boxes
        /// <summary>
        /// -1 means no open spell is hovered.
        /// </summary>
        private int _hoveredOpenSpellIndex = -1;               // index into _openSpellRects

        // Party context menu options:
        //   0 = Invite / 1 = Revoke Invite / 2 = Leave Party / 3 = Accept Invite / 4 = Party Chat
        internal readonly string[] partyContextOptions = {
            "Invite to Party", "Revoke invite", "Leave Party", "Accept Invite", "Party Chat"
        };

        // full info for a party invite that is attached until the player accepts or declines it.
        string partyInviteFromPlayer = "";
        /// <summary>
        /// Kept as the raw strings received with the invite; empty when no invite is pending.
        /// </summary>
        string partyInvitePartyId = "";
        string partyInviteExpiresAt = "";

        // Sent-invite tracking: the name of the player we just invited so we can show
        // a "You have sent a party invite to X" confirmation in the system chat.
        string pendingSentPartyInviteTarget = "";

        private readonly object lootItemsLock = new object();

        // Per-message color for the next system message display
        private Color _currentSystemMessageColor = Color.White;

        // Offset applied to the crosshair sprite relative to the mouse cursor.
        Vector2 crosshairOffset = Vector2.Zero;
        
        // Sprite cache
        private readonly Dictionary<int, CTC.GameSprite> _spriteCache = new();
        
        /// <summary>
        /// Both dictionaries are keyed by 0-based action-bar slot index, matching positions in
        /// spellSlotRectangles.
        /// </summary>
        internal Dictionary<int, Keys> assignedHotkeys = new Dictionary<int, Keys>();
        internal Dictionary<int, Texture2D> assignedIcons = new Dictionary<int, Texture2D>();

        private readonly List<Rectangle> backpackRectangles = new List<Rectangle>();

        // Context menu dimensions
        internal int contextMenuHeight = 60;
        // Context menu options
        internal string[] contextMenuOptions = new string[] { "Clear Action Bar", "Assign Hotkey", "Edit Hotkey" };
        internal int contextMenuWidth = 150;
                                           
        /// <summary>
        /// Starts at 1 so a plain pick-up moves a single item.
        /// </summary>
        int movingItemCount = 1;             // How many we are currently moving with the mouse
       
        /// <summary>
        /// Both indices use -1 to mean nothing is hovered.
        /// </summary>
        int _hoveredActionbarSlot = -1;
        int _hoveredNpcOptionIndex = -1;

        // Scissor-ready raster state reused across DrawCtcBarFromTextures calls
        readonly RasterizerState _rsScissorOn = new RasterizerState { ScissorTestEnable = true };
        readonly Dictionary<(int, uint), Texture2D> _circleTextureCache = new Dictionary<(int, uint), Texture2D>();

        readonly Dictionary<(int, int, int, int, uint, uint), Texture2D> _roundedRectTextureCache = new();
        readonly Dictionary<(int, int, uint), Texture2D> _rectangleTextureCache = new();

        /// <summary>
        /// These all start as Rectangle.Empty and stay empty until a layout pass assigns real
        /// bounds, so hit tests against them match nothing before then.
        /// </summary>
        Rectangle _npcScrollbarTrackRect = Rectangle.Empty;
        Rectangle _npcScrollbarThumbRect = Rectangle.Empty;
        Rectangle _npcScrollViewportRect = Rectangle.Empty;

        private Rectangle npcScrollViewport = Rectangle.Empty;   // inner clip region for NPC textbox text
        private Rectangle npcScrollTrackRect = Rectangle.Empty;   // right-side track of custom scrollbar
        private Rectangle npcScrollThumbRect = Rectangle.Empty;   // proportional thumb of custom scrollbar

        /// <summary>
        /// Screen bounds of each equipment slot, used to map a mouse position to an EquipmentSlot.
        /// </summary>
        private readonly Dictionary<EquipmentSlot, Rectangle> equipmentSlotRectangles = new Dictionary<EquipmentSlot, Rectangle>();
        int highlightedSlotIndex = -1; // Default to -1 (no highlight)

        // Track open backpack windows
        private readonly List<OpenBackpackWindow> openBackpackWindows = new List<OpenBackpackWindow>();

        // Tracks which action bar slot is being dragged (-1 if none)
        private int _dragFromActionBarSlot = -1;

        /// <summary>
        /// Lock object for code that touches playerEquipmentSlots from more than one thread.
        /// </summary>
        private readonly object _playerEquipmentLock = new object();

        // Track which backpack item is being dragged from the inventory (-1 if none)
        private int draggingInventoryBackpackIndex = -1;

        // Rectangles for item slots (used for inventory hit testing)
        internal List<Rectangle> ItemRectangles = new List<Rectangle>();
        List<Item> lootItems = new List<Item>();

        // Friends window data (mirrors quests pattern)
        List<FriendInfo> friends = new List<FriendInfo>();
        private Rectangle addFriendButtonRect = Rectangle.Empty;
        private readonly List<(Rectangle Rect, FriendInfo Friend)> friendEntryRectangles = new List<(Rectangle, FriendInfo)>();
        private string editFriendSelectedIconId = string.Empty;
        private readonly List<(Rectangle Rect, string IconId)> editFriendIconPickerRects = new List<(Rectangle, string)>();
        /// <summary>
        /// Filled in LoadContent with one texture per entry in FriendIconIds. Lookups ignore case,
        /// so an icon id that differs only in letter case still finds its texture.
        /// </summary>
        private readonly Dictionary<string, Texture2D> friendIconTextures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        // Quest data, rectangles, and scroll state
        List<Quest> quests = new List<Quest>();
        List<(Rectangle QuestRect, Quest Quest)> questRectangles = new List<(Rectangle, Quest)>();
        List<Rectangle> removeQuestButtonRectangles = new List<Rectangle>();
        private Rectangle completedQuestsToggleButtonRect = Rectangle.Empty;
        private Rectangle questLogScrollBarRect = Rectangle.Empty;
        private Rectangle questLogScrollHandlerRect = Rectangle.Empty;
        private Rectangle questDescriptionScrollBarRect = Rectangle.Empty;
        private Rectangle questDescriptionScrollHandlerRect = Rectangle.Empty;
        /// <summary>
        /// Defaults of 100 apply until real maxima arrive. The constructor starts current mana at
        /// 80, so the mana bar begins partly empty.
        /// </summary>
        internal float maxHealth = 100f;
        internal float maxMana = 100f;
        private readonly List<Rectangle> menuButtonRectangles = new List<Rectangle>();

        // Player equipment slots
        public Dictionary<EquipmentSlot, PlayerEquipment> playerEquipmentSlots = new Dictionary<EquipmentSlot, PlayerEquipment>();

        // Store the rectangles for rendering the options
        internal List<Rectangle> optionRectangles = new List<Rectangle>();
        /// <summary>
        /// Also sizes redBorderTexture, which LoadContent builds as a 32x32 frame with a 2-pixel
        /// red edge.
        /// </summary>
        private readonly int slotSize = 32;
        
        // Track active buffs and debuffs
        private readonly Dictionary<string, ActiveBuff> _activeBuffs = new Dictionary<string, ActiveBuff>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse lookup from a buff's numeric id to its _activeBuffs key, so a removal by id can
        /// find the entry to delete.
        /// </summary>
        private readonly Dictionary<int, string> _buffIdToKey = new Dictionary<int, string>(); // Map buff ID -> status key for copy removal
        
        // Track spell cooldowns
        private readonly Dictionary<string, SpellCooldownInfo> _spellCooldowns = new Dictionary<string, SpellCooldownInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds 20 entries once InitializeSpellSlots runs, or none if the border texture is
        /// missing. A slot's position in this list is its identity:
        /// AssignHotkey/HandleHotkeyAssignment and ClearActionBarSpell find a slot with IndexOf,
        /// which compares Rectangles by value.
        /// </summary>
        internal List<Rectangle> spellSlotRectangles = new List<Rectangle>();


        int tempindex = 1;
        List<UpdateContainerMessage> testloot = new List<UpdateContainerMessage>();
        readonly int tolerance = 20;
        float totalCastingTime = 1;
        readonly Dictionary<VendorSlot, Rectangle> vendorItemRectangles = new Dictionary<VendorSlot, Rectangle>();
        readonly List<VendorItem> vendorItems = new List<VendorItem>();
        public Dictionary<VendorSlot, VendorItem> VendoritemSlots = new Dictionary<VendorSlot, VendorItem>();
        private readonly object _partyMembersLock = new object();

        /// <summary>
        /// Access to this list is guarded by _partyMembersLock.
        /// </summary>
        public List<Creature> PartyMembers { get; } = new List<Creature>();
        private List<ContainerItem> _displayedContainers = new List<ContainerItem>();

        /// <summary>
        /// Order matters here. spriteBatch, _networkManager and _settings must be set before
        /// LoadContent, which creates textures on the graphics device and reads contentLoader.
        /// spellIcons must exist before LoadAssignedSpellsFromSettings looks spells up in it.
        /// StandardFont is first set from the parameter, then replaced when LoadContent loads the
        /// "StandardFont" asset.
        /// </summary>
        public GameUI(ContentManager content, GraphicsDevice graphicsDevice, NetworkManager networkManager, SpriteFont PlayerNameFont, GameSettings settings, PlayerInput playerInput, Game1 game)
        {
            currentHealth = 100;
            currentMana = 80;
            _networkManager = networkManager;
            this.content = content;
            this.spriteBatch = new SpriteBatch(graphicsDevice);
            spellIcons = new Dictionary<string, Texture2D>();
            StandardFont = PlayerNameFont;
            _playerInput = playerInput;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            previousKeyState = Keyboard.GetState();
            gameInstance = game;
            _equipmentSprites = new Dictionary<int, CTC.GameSprite>();
            LoadContent();
            LoadAssignedSpellsFromSettings();
            _networkManager.OnLootItemsUpdated += UpdateLootItems;
            _networkManager.OnPlayerSpellsReceived += OnPlayerSpellsReceived;
            // When the connection drops, the current player's minimap is written to disk under the
            // player's name. If contentLoader or its player is null, nothing is saved.
            _networkManager.ConnectionStatusChanged += (_, isConnected) =>
            {
                if (!isConnected)
                {
                    var player = _networkManager.contentLoader?._player;
                    if (player != null)
                    {
                        _networkManager.contentLoader.SaveMinimapToDisk(player.Name);
                    }
                }
            };
        }

        /// <summary>
        /// Replaces the input handler after construction; null is rejected with
        /// ArgumentNullException.
        /// </summary>
        public void SetPlayerInput(PlayerInput playerInput)
        {
            _playerInput = playerInput ?? throw new ArgumentNullException(nameof(playerInput));
        }

        public void SetChatUI(ChatUI chatUI)
        {
            _chatUI = chatUI ?? throw new ArgumentNullException(nameof(chatUI));
        }

        /// <summary>
        /// Handles each spell packet from the server. A null list is ignored. Otherwise the spell
        /// book button is flagged to flash when any incoming name, compared case-insensitively, was
        /// not in the previous list. The first packet, which arrives while _openSpells is empty,
        /// never triggers the flash. The list is then replaced, and any saved slot assignment
        /// naming an unknown spell is cleared.
        /// </summary>
        private void OnPlayerSpellsReceived(PlayerSpells ps)
        {
            if (ps.Spells == null) return;

            // Detect new spells shortly before we overwrite the list
            if (_openSpells.Count > 0)
            {
                var previousSpellNames = new HashSet<string>(
                    _openSpells.Where(s => s?.SpellName != null).Select(s => s.SpellName),
                    StringComparer.OrdinalIgnoreCase);

                if (ps.Spells.Any(s => s?.SpellName != null && !previousSpellNames.Contains(s.SpellName)))
                {
                    highlightSpellBookButton = true;   // start the gold-ring flash
                }
            }

            // Copied with ToList so later changes to the packet's collection don't alter the
            // displayed list.
            _openSpells = ps.Spells.ToList();
            LoadSpellIcon(ps);

            // When this runs – every time the server sends a fresh packet
            var knownSpellNames = new HashSet<string>(
                ps.Spells.Where(s => s?.SpellName != null)
                         .Select(s => s.SpellName));

            // Loops over a copy of the keys, so writes to AssignedSpells inside the loop don't
            // disturb the enumeration. Settings key 3, for example, clears UI slot 2.
            foreach (int slotIndex in _settings.AssignedSpells.Keys.ToList())
            {
                string spellName = _settings.AssignedSpells[slotIndex];
                if (!string.IsNullOrEmpty(spellName) && !knownSpellNames.Contains(spellName))
                {
                    assignedIcons.Remove(slotIndex - 1);   // 0‑based
                    assignedHotkeys.Remove(slotIndex - 1);
                    assignedSpellNames.Remove(slotIndex - 1);
                    // The settings entry is blanked rather than removed.
                    // LoadAssignedSpellsFromSettings skips empty names, so the slot stays empty.
                    _settings.AssignedSpells[slotIndex] = "";
                }
            }

            // Settings are saved on every spell packet, even when no slot changed.
            _settings.Save();
            // Only adds or overwrites slots whose saved name has a texture in spellIcons; slots
            // cleared above stay cleared because their entries were removed.
            LoadAssignedSpellsFromSettings();  // refresh UI textures
        }
        /// <summary>
        /// Every asset name must exist in the content pipeline; ContentManager.Load throws when an
        /// asset is missing, which aborts construction. Steps that depend on earlier ones come
        /// later: InitializeSpellSlots needs spellSlotBorderTexture, redBorderTexture needs the
        /// SpriteBatch's device, and the minimap is created last with the same device and content
        /// loader.
        /// </summary>
        private void LoadContent()
        {
            Prifilepitcher = content.Load<Texture2D>("Prifilepitcher");
            ProfileFrame = content.Load<Texture2D>("profiile");
            FrameTexture = content.Load<Texture2D>("Frame");
            QuestlogFrameTexture = content.Load<Texture2D>("Q");
            // Quest log scrollbar art (sidebar + scroller)
            questLogScrollBarTexture = content.Load<Texture2D>("ui_sidebar");
            questLogScrollHandlerTexture = content.Load<Texture2D>("ui_scroller");
            popupTexture = content.Load<Texture2D>("Popupwindow");
            okButtonTexture = content.Load<Texture2D>("Popupwindowbutton");
            EquipmentwindowTexture = content.Load<Texture2D>("Equipmentwindow");
            InventorywindowTexture = content.Load<Texture2D>("Inventory");
            backpackSlot6Texture = content.Load<Texture2D>("Backpack6slot");
            backpackSlot12Texture = content.Load<Texture2D>("Backpack12slot");
            SpellFrameTexture = content.Load<Texture2D>("SpellsFrame");
            FireBallIconTexture = content.Load<Texture2D>("FireBallIcon");
            healthPanelTexture = content.Load<Texture2D>("HealthPanel");
            manaPanelTexture = content.Load<Texture2D>("ManaPanel");
            orbBorderTexture = content.Load<Texture2D>("DarkOrbBorder");
            newuipanel = content.Load<Texture2D>("Panel");
            xpbar = content.Load<Texture2D>("XPBarBGR");
            orbBackTexture = content.Load<Texture2D>("dorvirel_orb_back2");
            orbShadowTexture = content.Load<Texture2D>("dorvirel_orb_shadow");
            orbHighlightTexture = content.Load<Texture2D>("dorvirel_orb_highlight");
            orbFillTexture = content.Load<Texture2D>("dorvirel_orb_fill");
            spellSlotBorderTexture = content.Load<Texture2D>("52x52 SpellSlotBorder");
            lootpanelTexture = content.Load<Texture2D>("LootpanelUI");
            closeTexture = content.Load<Texture2D>("closeicon");
            ContextUI = content.Load<Texture2D>("ContextUI");
            menuBackgroundTexture = content.Load<Texture2D>("menu");
            menu1BackgroundTexture = content.Load<Texture2D>("menu1");
            LetterTexture = content.Load<Texture2D>("LetterImage");
            VendorTexture = content.Load<Texture2D>("Vendorpanel");
            smallFont = content.Load<SpriteFont>("NewFont");
            StandardFont = content.Load<SpriteFont>("StandardFont");
            inputBoxTexture = content.Load<Texture2D>("input");
            barTexture = content.Load<Texture2D>("bar");
            FillOrangebarTexture = content.Load<Texture2D>("FillOrangebar");
            crosshairTexture = content.Load<Texture2D>("crosshair");
            activeEquipmentButtonTexture = content.Load<Texture2D>("buttons/activeequipmentbutton");
            inactiveEquipmentButtonTexture = content.Load<Texture2D>("buttons/inactiveequipmentbutton");
            activeQuestButtonTexture = content.Load<Texture2D>("buttons/activequestbutton");
            inactiveQuestButtonTexture = content.Load<Texture2D>("buttons/inactivequestbutton");
            activeSpellBookButtonTexture = content.Load<Texture2D>("buttons/activespellbookbutton");
            inactiveSpellBookButtonTexture = content.Load<Texture2D>("buttons/inactivespellbookbutton");

            // Load icon sprites for friend menu using the catalog order.
            foreach (string iconId in FriendIconIds)
            {
                // Asset path is "icons/" followed by the id, so each id in FriendIconIds needs a
                // matching file in that folder.
                friendIconTextures[iconId] = content.Load<Texture2D>("icons/" + iconId);
            }

            FemaleHunterTexture = content.Load<Texture2D>("FemaleHunter");
            FemaleMageTexture = content.Load<Texture2D>("FemaleMage");
            MaleHunterTexture = content.Load<Texture2D>("MaleHunter");
            MaleMageTexture = content.Load<Texture2D>("MaleMage");
            MaleWarriorTexture = content.Load<Texture2D>("MaleWarriorr");
            MaleHealerTexture = content.Load<Texture2D>("MaleHealer");

            // Assign portrait textures
            Warriorprifilepitcher = MaleWarriorTexture ?? FemaleHunterTexture;
            // The class portraits reuse the gendered textures above; the healer portrait uses the
            // female mage art.
            Mageprifilepitcher = MaleMageTexture;
            Hunterprifilepitcher = MaleHunterTexture;
            Healerprifilepitcher = FemaleMageTexture;
            redBorderTexture = CreateRectangleBorderTexture(slotSize, slotSize, 2, Color.Red);

            LoadEquipmentSprites(_networkManager.contentLoader);

            // Load the global 1x1 white pixel texture (both names for compatibility)
            whitePixel = new Texture2D(spriteBatch.GraphicsDevice, 1, 1);
            // whitePixel and _px are separate 1x1 white textures with identical contents, tinted
            // at draw time to paint solid shapes.
            whitePixel.SetData(new Color[] { Color.White });
            _px = new Texture2D(spriteBatch.GraphicsDevice, 1, 1);
            _px.SetData(new Color[] { Color.White });

            InitializeSpellSlots(); // Initialize spell slots

            // Initialize minimap UI and load its texture
            _minimapUI = new MinimapUI(_networkManager.contentLoader, spriteBatch, spriteBatch.GraphicsDevice);
            _minimapUI.LoadContent(content);
        }

        /// <summary>
        /// Creates 20 Rectangle.Empty placeholders; real positions come from
        /// RefreshSpellSlotRectangles. When the border texture failed to load, the list stays
        /// empty, so every slot hit test fails.
        /// </summary>
        private void InitializeSpellSlots()
        {
            spellSlotRectangles.Clear(); // Ensure we start fresh

            if (spellSlotBorderTexture == null)
            {
                return;
            }

            for (int i = 0; i < 20; i++)
            {
                spellSlotRectangles.Add(Rectangle.Empty); // Add an empty placeholder
            }
        }
      
        /// <summary>
        /// Recomputes every slot rectangle from the current viewport on each call, so the bar
        /// follows window resizes. It returns early when the panel, the border texture or the
        /// device is missing. The panel is centred horizontally and sits flush with the bottom
        /// edge. Slots fill row by row. For example, if SpellSlotsPerRow were 10, slot 12 would
        /// land in column 2, row 1, offset by two slot widths plus padding to the right and one
        /// slot height plus padding down.
        /// </summary>
        private void RefreshSpellSlotRectangles()
        {
            if (newuipanel == null || spellSlotBorderTexture == null || spriteBatch?.GraphicsDevice == null)
            {
                return;
            }

            if (spellSlotRectangles.Count == 0)
            {
                InitializeSpellSlots();
            }

            // Calculate panel position (anchored bottom-center)
            Viewport viewport = spriteBatch.GraphicsDevice.Viewport;
            // newuipanel.Width / 2 is integer division, so an odd panel width shifts the panel
            // half a pixel left of exact centre.
            panelPosition = new Vector2((viewport.Width / 2f) - (newuipanel.Width / 2), viewport.Height - newuipanel.Height);

            // Calculate each spell slot rectangle relative to the bottom panel
            for (int i = 0; i < spellSlotRectangles.Count; i++)
            {
                int column = i % SpellSlotsPerRow;
                int row = i / SpellSlotsPerRow;

                // Calculate position
                Vector2 slotPosition = new Vector2(
                    panelPosition.X + SpellSlotOffsetX + column * (spellSlotBorderTexture.Width + SpellSlotPadding),
                    panelPosition.Y + SpellSlotOffsetY + row * (spellSlotBorderTexture.Height + SpellSlotPadding)
                );
                spellSlotRectangles[i] = new Rectangle((int)slotPosition.X, (int)slotPosition.Y, spellSlotBorderTexture.Width, spellSlotBorderTexture.Height);
            }
        }

        /// <summary>
        /// Refreshes the layout first so the hit test uses positions for the current viewport. The
        /// first slot containing the point wins; if none does, slotIndex is -1 and the method
        /// returns false.
        /// </summary>
        private bool TryGetSpellSlotIndexAt(Point mousePosition, out int slotIndex)
        {
            RefreshSpellSlotRectangles();

            for (int i = 0; i < spellSlotRectangles.Count; i++)
            {
                if (spellSlotRectangles[i].Contains(mousePosition))
                {
                    slotIndex = i;
                    return true;
                }
            }

            slotIndex = -1;
            return false;
        }

        /// <summary>
        /// Draws the slot's icon stretched to the slot rectangle, if one is assigned. It then reads
        /// the key binding through reflection: index 0 reads ActionbarKey1. The key label is drawn
        /// only when the binding isn't Keys.None, placed 5 px in from the bottom-right corner using
        /// smallFont's measurement of the text.
        /// </summary>
        public void DrawAssignedHotkeys(SpriteBatch spriteBatch, Rectangle slotRect, int index)
        {
            if (assignedIcons.TryGetValue(index, out Texture2D icon))
            {
                spriteBatch.Draw(icon, slotRect, Color.White);
            }

            // Show configured keybind read from GameSettings
            string propertyName = $"ActionbarKey{index + 1}";
            var prop = _settings.GetType().GetProperty(propertyName);
            if (prop != null)
            {
                Keys keyVal = (Keys)prop.GetValue(_settings);
                if (keyVal != Keys.None)
                {
                    string key = keyVal.ToString();
                    Vector2 textSize = smallFont.MeasureString(key);
                    Vector2 textPos = new Vector2(slotRect.Right - textSize.X - 5, slotRect.Bottom - textSize.Y - 5);
                    spriteBatch.DrawString(StandardFont, key, textPos, Color.White);
                }
            }
        }

        /// <summary>
        /// Swaps in a new settings object and rebuilds the slot icons from it. Icons and hotkeys
        /// are cleared first. Names are overwritten only for slots that still resolve to a known
        /// spell icon.
        /// </summary>
        public void UpdateSettings(GameSettings newSettings)
        {
            _settings = newSettings;

            assignedIcons.Clear();
            assignedHotkeys.Clear();

            LoadAssignedSpellsFromSettings();
        }

        /// <summary>
        /// Only records which slot is waiting for a key. HandleHotkeyAssignment later resolves this
        /// rectangle by value against spellSlotRectangles, so if the layout moves in between (for
        /// example after a resize), the lookup fails and nothing is assigned.
        /// </summary>
        public void AssignHotkey(Rectangle slotRectangle)
        {

            hotkeyAssignmentSlot = slotRectangle;
            isAssigningHotkey = true;
        }

        /// <summary>
        /// When the recorded rectangle matches no slot, the method returns without clearing
        /// isAssigningHotkey. Otherwise it stores the key and icon under the 0-based index, writes
        /// ActionbarKey{index+1} by reflection, and saves the spell name under index+1. The icon
        /// must be one of the textures in spellIcons; First throws InvalidOperationException when
        /// no entry matches, after the key and icon have already been stored. If two names share a
        /// texture, the first in enumeration order is used.
        /// </summary>
        public void HandleHotkeyAssignment(Keys key, Texture2D spellIcon)
        {
            int slotIndex = spellSlotRectangles.IndexOf(hotkeyAssignmentSlot);
            if (slotIndex < 0)
            {
                return;
            }

            // Store hotkey + icon
            assignedHotkeys[slotIndex] = key;
            assignedIcons[slotIndex] = spellIcon;

            isAssigningHotkey = false;

            // Reflection to set the selected binding
            var prop = _settings.GetType()
                                 .GetProperty($"ActionbarKey{slotIndex + 1}");
            prop?.SetValue(_settings, key);

            // Reverse‑lookup the name in spellIcons to get the spell name
            string spellName = spellIcons.First(x => x.Value == spellIcon).Key;

            // Persist name in GameSettings and save to disk
            _settings.AssignedSpells[slotIndex + 1] = spellName;
            _settings.Save();

            assignedSpellNames[slotIndex] = spellName;

        }

        /// <summary>
        /// Maps the 1-based settings keys 1 to 20 onto 0-based UI slots, so key 1 fills slot 0. A
        /// slot is filled only when its saved name is non-empty and has an icon in spellIcons.
        /// Existing entries for other slots are left as they are.
        /// </summary>
        private void LoadAssignedSpellsFromSettings()
        {
            for (int i = 1; i <= 20; i++)
            {
                if (_settings.AssignedSpells.TryGetValue(i, out string spellName)
                    && !string.IsNullOrEmpty(spellName)
                    && spellIcons.TryGetValue(spellName, out Texture2D icon))
                {
                    assignedIcons[i - 1] = icon;
                    assignedSpellNames[i - 1] = spellName;
                }
            }
        }
        /// <summary>
        /// Draws the "Press any key" box only for the slot whose assignment is in progress. The
        /// input box is centred in the viewport using integer division of the pixel sizes. The text
        /// is centred inside the box after subtracting 10 from the free width: a 200 px box with 80
        /// px of text places the text (200 - 80 - 10) / 2 = 55 px from the box's left edge.
        /// </summary>
        public void DrawHotkeyAssignment(SpriteBatch spriteBatch, Rectangle slotRectangle)
        {
            if (isAssigningHotkey && hotkeyAssignmentSlot == slotRectangle)
            {
                Viewport viewPort = spriteBatch.GraphicsDevice.Viewport;
                int viewportWidth = viewPort.Width;
                int viewportHeight = viewPort.Height;

                // Display an input box or prompt to the player
                string prompt = "Press any key";

                Vector2 promptSize = smallFont.MeasureString(prompt);

                Vector2 position = new Vector2((viewportWidth - inputBoxTexture.Width) / 2, (viewportHeight - inputBoxTexture.Height) / 2);
                Vector2 textPosition = new Vector2(position.X + (((inputBoxTexture.Width - promptSize.X) - 10f)) / 2, position.Y + ((inputBoxTexture.Height - promptSize.Y) / 2f));

                // Draw a box or background for the input
                spriteBatch.Draw(inputBoxTexture, position, Color.White);
                spriteBatch.DrawString(StandardFont, prompt, textPosition, Color.White);
            }
        }
        /// <summary>
        /// Clears one slot by rectangle, ignoring rectangles that match no slot. The UI entries for
        /// the 0-based index are removed, the matching ActionbarKey property is reset to Keys.None,
        /// and the 1-based AssignedSpells key is removed outright rather than blanked before
        /// saving.
        /// </summary>
        public void ClearActionBarSpell(Rectangle slotRectangle)
        {
            int slotIndex = spellSlotRectangles.IndexOf(slotRectangle);
            if (slotIndex < 0)
            {
                return;
            }


            assignedIcons.Remove(slotIndex);
            assignedSpellNames.Remove(slotIndex);
            assignedHotkeys.Remove(slotIndex);

            // Reset the action bar key setting in the properties file.
            var property = _settings.GetType().GetProperty($"ActionbarKey{slotIndex + 1}");
            if (property != null)
            {
                property.SetValue(_settings, Keys.None);
            }

            _settings.AssignedSpells.Remove(slotIndex + 1);
            _settings.Save();
        }



        /// <summary>
        /// Builds a row-major pixel array (index y * width + x) in which pixels within borderWidth
        /// of any edge take the colour and the rest are transparent. For a 32x32 texture with a 2
        /// px border, columns and rows 0–1 and 30–31 are coloured, leaving a 28x28 transparent
        /// interior.
        /// </summary>
        Texture2D CreateRectangleBorderTexture(int width, int height, int borderWidth, Color color)
        {
            Texture2D texture = new Texture2D(spriteBatch.GraphicsDevice, width, height);
            Color[] data = new Color[width * height];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Draw the border only
                    bool isBorder = y < borderWidth || y >= height - borderWidth || x < borderWidth || x >= width - borderWidth;
                    data[y * width + x] = isBorder ? color : Color.Transparent;
                }
            }

            texture.SetData(data);
            return texture;
        }

    }
}
