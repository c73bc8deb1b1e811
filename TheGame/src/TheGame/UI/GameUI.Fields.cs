/*
 * Holds the shared state of the partial GameUI class: textures, window positions and drag flags,
 * key-assignment flags, party, friend and quest dialog state, and timers that the class's other
 * parts read and write. Only a few members carry logic. A one-shot flag lets a close-button click
 * block the click-to-move that the same mouse release would otherwise trigger: one method sets it
 * and another reads and clears it. Spell lookup checks the open spells first and then the player's
 * spell list, and the mana check builds on that lookup.
 */
using System.Collections.Generic;
using System.Linq;
using TheGame.Client;
using TheGame.Game;
using TheGame.GameFolder;
using TheGame.Network;
using TheGame.Protocol;
using TheGame.UI.Framework;
using CTC;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GameSprite = CTC.GameSprite;

namespace TheGame.UI
{
    public partial class GameUI
    {
        /// <summary>Map position / mouse targets for context menus on players (and controlled pets).</summary>
        public Creature _contextMenuTargetPlayer;
        internal bool showPartyContextMenu;
        internal Vector2 partyMenuPos;
        internal Rectangle partyMenuRect;

        private Game1 gameInstance;
        private bool showDeathPopup = false;
        private bool showPartyInvite = false;
        private Texture2D popupTexture;
        private Texture2D okButtonTexture;
        private Rectangle okButtonRect; // Rectangle for the OK button
        /// <summary>
        /// These five window flags are static, so every GameUI instance shares one value for each;
        /// closing a window through any instance closes it for all of them.
        /// </summary>
        internal static bool Drawequipment = false;
        internal static bool DrawNpcinteraction;
        internal static bool DrawOpenSpellsbool;
        internal static bool DrawQuestLog = false;
        internal static bool DrawFriendsList = false;
        private bool hasActivePartyInvite = false;
        private int partyInviteFromPlayerId;
		/// <summary>
		/// Starts at 0f and is meant to be measured against PARTY_INVITE_DISPLAY_DURATION just
		/// below.
		/// </summary>
		private float partyInviteDisplayTime = 0f;
		private const float PARTY_INVITE_DISPLAY_DURATION = 10f; // 10 seconds
		private bool hasPendingSentPartyInvite = false;
		private Texture2D crosshairTexture;

        /// <summary>
        /// The field is readonly, so the dictionary object itself is never replaced; code only
        /// adds, removes or changes entries in it.
        /// </summary>
        private readonly Dictionary<int, GameSprite> _equipmentSprites =
            new Dictionary<int, GameSprite>();

        internal NetworkManager _networkManager;
        private ChatUI _chatUI;
        private NpcInteraction _NpcInteraction;
        private MinimapUI _minimapUI;

        /// <summary>
        /// A float accumulator paired with MinimapSaveIntervalSeconds, whose value is 60f; it
        /// starts at zero.
        /// </summary>
        private float _minimapSaveTimer;
        private const float MinimapSaveIntervalSeconds = 60f;

        private string _currentSystemMessage;
        private float _systemMessageDisplayTime;
        private const float SYSTEM_MESSAGE_DURATION = 5f; // Show for 5 seconds
        /// <summary>
        /// Has no initializer, so it is null until some other part of the class assigns a list.
        /// </summary>
        private List<Creature> _npcs;
        public PlayerInput _playerInput;
        private GameSettings _settings;
        internal Keys assignedKey;
        internal Texture2D barTexture;
        private Rectangle chatBackButtonRect;
        internal Rectangle closeIconRectangle;
        private Rectangle closeIconRectangle_Equipment;
        private Rectangle closeIconRectangle_Loot;
        private Rectangle closeIconRectangle_NpcInteraction;
        private Rectangle closeIconRectangle_OpenFrame;
        private Rectangle closeIconRectangle_SpellBook;
        private Rectangle closeIconRectangle_VendorItems;
        private Rectangle closeIconRectangle_QuestLog;
        private Rectangle closeIconRectangle_FriendsList;
        /// <summary>Set when a close <c>[X]</c> handles <see cref="LeftMouseClicked"/> this frame; cleared/consumed in <see cref="Game1"/> before click-to-move (the X lives on the panel, not the window body).</summary>
        private bool suppressClickToMoveOnNextLeftRelease;

        /// <summary>
        /// Reading the flag also clears it, so the call returns true at most once for each time the
        /// flag is set. For example, after one call to SuppressClickToMoveAfterCloseButtonHandled,
        /// the first call here returns true and a second call in the same frame returns false.
        /// </summary>
        internal bool TryConsumeClickToMoveCloseSuppress()
        {
            if (!suppressClickToMoveOnNextLeftRelease) { return false; }
            suppressClickToMoveOnNextLeftRelease = false;
            return true;
        }

        /// <summary>
        /// The flag stays set across frames until TryConsumeClickToMoveCloseSuppress reads it.
        /// Setting it twice before it is consumed still suppresses only one click-to-move.
        /// </summary>
        internal void SuppressClickToMoveAfterCloseButtonHandled()
        {
            suppressClickToMoveOnNextLeftRelease = true;
        }
        internal Texture2D closeTexture;
        internal ContentManager content;
        internal Vector2 contextMenuPosition;
        internal Rectangle contextMenuRectangle;
        internal Texture2D ContextUI;
        private Texture2D menuBackgroundTexture;
        private Texture2D menu1BackgroundTexture;
        public Creature creature;
        private float currentCastingTime;
        internal float currentHealth;
        internal float currentMana;
        private Texture2D draggedIcon;
        private Vector2 draggedIconPosition;
        private Vector2 dragOffset;
        internal bool Drawlootopen;
        internal Texture2D EnergyWaveIconTexture;
        /// <summary>
        /// Has no initializer, so the map is null until something assigns it. Any lookup before
        /// then would throw.
        /// </summary>
        private Dictionary<EquipmentSlot, Vector2> equipmentSlotPositions;
        private bool isUsingWith;
        private InventoryItem selectedUseWithItem;
        /// <summary>
        /// When Use With picks a <see cref="InventoryItem"/> stored on the ground, the serialized
        /// item at (wx,wy,wz) is not <see cref="InventoryItem.ItemId"/> alone — a single <c>0x3c</c> click
        /// can map to a whole stack, and the selected visual is not in <see cref="PlayerInventory"/>.
        /// </summary>
        private (int tileX, int tileY, int tileZ, int itemId)? _useWithFromMap;

        /// <summary>
        /// State for one item move in progress: the source tile as X/Y/Z integers, plus the two
        /// capability flags below. Nothing here ties them together, so whoever sets isMovingItem
        /// must set the rest as well.
        /// </summary>
        private bool isMovingItem;
        private int movingItemId;
        private int movingItemFromX;
        private int movingItemFromY;
        private int movingItemFromZ;
        private bool movingItemCanPickup;
        private bool movingItemCanMove;

        /// <summary>
        /// Throw state: the item being thrown and a string naming the backpack it came from.
        /// isThrowingItem is one of the four flags behind IsHandlingItemOrDrag.
        /// </summary>
        private bool isThrowingItem;
        private InventoryItem throwingItem;
        private string throwingFromBackpack;

        /// wheel-scroll bookkeeping for NPC / purchase dialogs.

        /// tall lists: e.g. buy vendors with many item types.
        private int _npcScroll;
        private int     _prevWheel;
        private Texture2D _px;                            // 1x1 white pixel

        /// NPC / purchase dialog scrollbar drag state.
        /// the user grabs the thumb and drags it to scroll the dialog 1:1.
        private bool _npcScrollbarDragging;
        private int  _npcScrollbarDragStartY;
        private int  _npcScrollbarDragStartScroll;

        private int npcScrollOffset;
        private int npcTotalContentHeight;
        private bool npcScrollbarDragging;
        private int npcScrollbarDragOffsetY;
        private int _prevScrollValue;
        private const int NPC_SCROLLBAR_WIDTH = 8;
        internal Texture2D EquipmentwindowTexture;
        internal Texture2D FillOrangebarTexture;
        internal Texture2D FireBallIconTexture;
        internal Texture2D FrameTexture;
        internal Texture2D QuestlogFrameTexture;
        private Texture2D questLogScrollBarTexture;
        private Texture2D questLogScrollHandlerTexture;
        private Texture2D Popupwindow;
        private Rectangle graphicsBackButtonRect;
        internal Texture2D healthPanelTexture;
        internal Rectangle hotkeyAssignmentSlot;
        private Rectangle hotkeysBackButtonRect;
        private PlayerEquipment hoveredEquipmentItem;
        private VendorItem hoveredVendorItem;
        internal Texture2D inputBoxTexture;

        public Point intWorldPosition;
        internal Texture2D InventorywindowTexture;
        internal Texture2D backpackSlot6Texture;
        internal Texture2D backpackSlot12Texture;
        internal bool isAssigningHotkey;
        private bool isCastingSpell;
        private bool isChangingOpenEquipmentHotkey;
        private bool isChangingOpenInventoryHotkey;
        private bool isChangingOpenSpellsHotkey;
        private bool isChangingOpenQuestLogHotkey;
        private bool isChangingOpenFriendsListHotkey;
        
        // Keyboard key assignment tracking
        private bool isChangingMoveUpKey;
        private bool isChangingMoveUpKeySecondary;
        private bool isChangingMoveDownKey;
        private bool isChangingMoveDownKeySecondary;
        private bool isChangingMoveLeftKey;
        private bool isChangingMoveLeftKeySecondary;
        private bool isChangingMoveRightKey;
        private bool isChangingMoveRightKeySecondary;
        
        private bool isChatOptionsOpen;
        private bool isDragging;
        private bool isGraphicsOptionsOpen;
        private bool isHotkeysSettingsOpen;
        private bool isKeyboardSettingsOpen;
        private bool isDraggingEquipment;
        private bool isDraggingSpellBook;
        private bool isDraggingLoot;
        private bool isDraggingInventory;
        private bool isDraggingNpcDialog;
        private bool isDraggingQuestLog;
        private bool isDraggingFriendsList;
        private bool isDraggingChat;
        /// <summary>
        /// Stored as an integer Point, unlike the Vector2 window positions below, so it matches
        /// mouse coordinates directly.
        /// </summary>
        private Point _chatTitleBarDragStartPos;
        private Vector2 equipmentWindowPosition;
        private Vector2 spellBookWindowPosition;
        private Vector2 lootWindowPosition;
        private Vector2 npcDialogWindowPosition;
        private Vector2 questLogWindowPosition;
        private Vector2 friendsListWindowPosition;
        /// <summary>
        /// One offset is shared by every draggable window. Only one window's drag can keep a
        /// correct grab offset at a time, and each new drag must overwrite it.
        /// </summary>
        private Vector2 windowDragOffset;
        /// <summary>
        /// Each flag starts false. This separates "no position chosen yet" from a real position of
        /// (0,0), which is also the default value of the matching Vector2.
        /// </summary>
        private bool equipmentWindowPositionSet;
        private bool spellBookWindowPositionSet;
        private bool lootWindowPositionSet;
        private bool npcDialogWindowPositionSet;
        private bool questLogWindowPositionSet;
        private bool friendsListWindowPositionSet;

        private bool isHoveringOverEquipmentSlot;

        private bool isHoveringOverVendorItem;
        public bool IsMenuOpen;

        /// <summary>
        /// True if any of the four item-handling flags is set. For example, isThrowingItem alone
        /// makes it true. It does not look at the window-drag flags such as isDraggingEquipment or
        /// isDraggingChat.
        /// </summary>
        public bool IsHandlingItemOrDrag =>
            isDragging || isMovingItem || isThrowingItem || isUsingWith;
        internal bool isMouseSettingsOpen;
        internal Texture2D LetterTexture;
        private Point lootContainerPosition;
        private float friendsListScrollOffset = 0f;
        private bool showAddFriendDialog;
        private tibiamonoopengl.UI.Framework.TextInputField addFriendNameField;
        private Rectangle addFriendDialogConfirmRect;
        private Rectangle addFriendDialogCancelRect;
        /// <summary>
        /// The click name and click time are kept together. FriendDoubleClickWindowMs, whose value
        /// is 400, is expressed in the same unit as lastFriendClickTimeMs.
        /// </summary>
        private string lastFriendClickName;
        private double lastFriendClickTimeMs;
        private const double FriendDoubleClickWindowMs = 400;

        // Friend removal confirmation (SRO-style) for badge avatar clicks.
        private bool showFriendRemoveConfirmation;
        private string friendToRemove;
        private Rectangle friendRemoveConfirmButtonRect;
        private Rectangle friendRemoveCancelButtonRect;

        // Edit Friend dialog: lets the user change a friend's display nickname and
        // pick a custom icon.
        private bool showEditFriendDialog;
        private string editFriendTargetName;
        private tibiamonoopengl.UI.Framework.TextInputField editFriendDescriptionField;
        private Rectangle editFriendDialogConfirmRect;
        private Rectangle editFriendDialogCancelRect;
        private const int FriendListIconSize = 16;       // small avatar in friends-list rows
        private const int EditFriendIconPickerSize = 28; // larger preview/picker in Edit dialog

        // Right-click context menu on a friend row.
        private bool showFriendContextMenu;
        private Vector2 friendContextMenuPos;
        private Rectangle friendContextMenuRect;
        private string friendContextTargetName;
        private const int FriendContextLineHeight = 30;
        private const int FriendContextMenuWidth = 120;
        private bool showCompletedQuests = false;
        private Quest selectedQuest;
          private bool showQuestRemoveConfirmation; // Track if confirmation is showing
        private string questToRemove; // Store quest name to remove
        private Rectangle removeButtonRect; // Rectangle for Remove button
        private Rectangle cancelButtonRect; // Rectangle for Cancel button
        private float questLogScrollOffset = 0f;
        private bool isDraggingQuestLogScroll = false;
        private float questLogScrollDragStartY;
        private float questLogScrollDragStartOffset;
         
        private float questDescriptionScrollOffset = 0f;
        private bool isDraggingQuestDescriptionScroll = false;
        /// <summary>
        /// Until it is first assigned, this holds the default MonoGame MouseState: every button
        /// reads Released and the scroll wheel value is 0. A comparison on the first frame
        /// therefore treats any button that is already held as newly pressed.
        /// </summary>
        private MouseState previousMouseState;
        private float questDescriptionScrollDragStartY;
        private float questDescriptionScrollDragStartOffset;
        private int questDescriptionScrollHandlerStartY;
        internal Texture2D lootpanelTexture;
        private Vector2 manaOrbPosition;
        internal Texture2D manaPanelTexture;
        private Rectangle mouseBackButtonRect;
        private Rectangle mapClickRect;
        private Rectangle keyboardBackButtonRect;
        
        // Keyboard key assignment click areas
        private Rectangle moveUpKeyRect;
        private Rectangle moveUpKeySecondaryRect;
        private Rectangle moveDownKeyRect;
        private Rectangle moveDownKeySecondaryRect;
        private Rectangle moveLeftKeyRect;
        private Rectangle moveLeftKeySecondaryRect;
        private Rectangle moveRightKeyRect;
        private Rectangle moveRightKeySecondaryRect;
        
        internal Rectangle lootButtonRect;
        internal Texture2D newuipanel;

        // Taskbar window buttons (quest log, equipment, spells).
        private Texture2D activeEquipmentButtonTexture;
        private Texture2D inactiveEquipmentButtonTexture;
        private Texture2D activeQuestButtonTexture;
        private Texture2D inactiveQuestButtonTexture;
        private Texture2D activeSpellBookButtonTexture;
        private Texture2D inactiveSpellBookButtonTexture;
        private Rectangle equipmentWindowButtonRect;
        private Rectangle questLogWindowButtonRect;
        private Rectangle spellBookWindowButtonRect;

        // Highlight flags for the spell book and quest log taskbar buttons.
        private bool highlightSpellBookButton;
        private bool highlightQuestLogButton;
        /// <summary>
        /// Layout constants for the taskbar buttons: 1 between buttons and at least 2 above the
        /// backpacks, in whatever units the layout code uses.
        /// </summary>
        private const int WindowButtonSpacing = 1;
        private const int WindowButtonMinGapAboveBackpacks = 2;
        private const float WindowButtonExtraLiftRatio = 0.25f; // 25% of strip height

        private Rectangle openEquipmentHotkeyRect;
        private Rectangle openInventoryHotkeyRect;
        private Rectangle openQuestLogHotkeyRect;
        private Rectangle openFriendsListHotkeyRect;
        private Rectangle openSpellsHotkeyRect;
        internal Texture2D orbBackTexture;
        internal Texture2D orbBorderTexture;
        internal Texture2D orbFillTexture;
        internal Texture2D orbHighlightTexture;
        internal Texture2D orbShadowTexture;
        private Vector2 panelPosition;
        private Texture2D whitePixel;
        internal PlayerData player;
        /// <summary>
        /// Like previousMouseState, this starts as the default KeyboardState, which has no keys
        /// down. Keys held on the first frame therefore look newly pressed.
        /// </summary>
        private KeyboardState previousKeyState;
        internal Texture2D redBorderTexture;
        private bool showVendorWindow;
        internal bool showContextMenu;
        internal bool showFireBallIcon;

        // Player profile pictures.
        public Texture2D Prifilepitcher { get; private set; } // Prifile Picture
        public Texture2D Warriorprifilepitcher { get; private set; } // Male Warrior Pritcher
        public Texture2D Mageprifilepitcher { get; private set; } // Male Mage Pritcher
        public Texture2D Hunterprifilepitcher { get; private set; } // Male Hunter Pritcher
        public Texture2D Healerprifilepitcher { get; private set; } // Male Healer Pritcher

        public Texture2D FemaleHunterTexture { get; private set; }
        public Texture2D FemaleMageTexture { get; private set; }
        public Texture2D MaleHunterTexture { get; private set; }
        public Texture2D MaleMageTexture { get; private set; }
        public Texture2D MaleWarriorTexture { get; private set; }
		public Texture2D MaleHealerTexture { get; private set; }

		/// <summary>
		/// Exposes the party members lock so the network handler thread can
		/// safely synchronize (e.g. in OnPartyJoined) with draw-thread access.
		/// </summary>
		internal object PartyMembersLock => _partyMembersLock;

		/// <summary>
		/// Opaque party identifier of the current party.
		/// </summary>
		public string CurrentPartyId { get; private set; }

		/// <summary>
		/// Identity (creature id) of the current party's leader, or null when
		/// not in a party.
		/// </summary>
		public int? CurrentPartyLeaderId { get; private set; }

        internal SpriteFont smallFont;
        internal Texture2D SpellFrameTexture;
        /// <summary>
        /// A public field with a mutable dictionary, keyed by string. Any holder of a GameUI can
        /// add or replace icons.
        /// </summary>
        public Dictionary<string, Texture2D> spellIcons = new();
        private ActiveBuff        _hoveredActiveBuff;
        private Vector2           _buffTooltipPosition;
        // Remaining offensive/defensive exhaust time in milliseconds for the split spell-bar slots.
        private float _offensiveExhaustRemainingMs;
        private float _defensiveExhaustRemainingMs;

        internal Texture2D spellSlotBorderTexture;

        /// <summary>
        /// The base offset of the spell bar is 240 by 110. Each row holds 10 slots with 5 of
        /// padding between them.
        /// </summary>
        private const float SpellSlotOffsetX = 240f;
        private const float SpellSlotOffsetY = 110f;
        private const int SpellSlotsPerRow = 10;      // Number of spells per row
        private const int SpellSlotPadding = 5;       // Padding between spell slots
        internal SpriteBatch spriteBatch;
        internal SpriteFont StandardFont;
        // Mirrors the player's current NPC-talk target name.
        private string _activeNpcName;
        internal Texture2D texture;
        public Tile tile;
        private Vector2 tooltipPosition;
        /// <summary>
        /// Like equipmentSlotPositions, this has no initializer and is null until assigned.
        /// </summary>
        private Dictionary<VendorSlot, Vector2> VendorSlotPositions;
        internal Texture2D VendorTexture;
        private Vector2 vendorTooltipPosition;
        internal Texture2D xpbar;
		
		// Player profile
        internal Texture2D ProfileFrame;
        internal Creature SelectedCreatureForProfile = null; // Track the creature whose profile is open

        private const int InteractionClickAreaSize = 50;
        private const int InteractionClickOffsetX = -32;
        private const int InteractionClickOffsetY = -15;
        private const int InteractionMouseYAdjust = 15;
        private string _lastOptionSent;

        /// <summary>True while any backpack window is open.</summary>
        internal bool DrawInventory => openBackpackWindows.Count > 0;

        /// <summary>
        /// Uses ordinal, case-sensitive string equality, so "Fireball" does not match "fireball".
        /// The ?. skips null entries unless name is itself null. In that case a null entry matches,
        /// FirstOrDefault returns null, and the result looks the same as "not found".
        /// </summary>
        private Spell FindSpellByName(string name) =>
            _openSpells.FirstOrDefault(s => s?.SpellName == name);

        /// <summary>
        /// Looks the spell up among the open spells first, then among the player's spells.
        /// </summary>
        private Spell ResolveSpellDefinition(string spellName)
        {
            Spell hit = FindSpellByName(spellName);
            if (hit != null)
            {
                return hit;
            }

            // Every link in the chain is null-conditional. A missing network manager, content
            // loader, player or spell list therefore gives null here instead of throwing.
            List<Spell> pool = _networkManager?.contentLoader?._player?.Spells;
            if (pool == null)
            {
                return null;
            }

            // Uses the same ordinal name comparison as FindSpellByName. Null entries in the
            // player's list are skipped the same way.
            return pool.FirstOrDefault(s => s?.SpellName == spellName);
        }

        /// <summary>
        /// Compares the caster's mana with the cost of the resolved spell. The comparison is
        /// inclusive: with 30 mana, a spell costing 30 passes and one costing 31 fails.
        /// </summary>
        private bool HasEnoughManaForSpell(string spellName)
        {
            Spell spell = ResolveSpellDefinition(spellName);
            if (spell == null)
            {
                // A spell that cannot be resolved counts as affordable. This check never blocks a
                // cast for an unknown name; it leaves that to other code.
                return true;
            }

            // Prefers the networked player's Mana. It falls back to the locally tracked
            // currentMana only when any link in that chain is null, not when the value is zero.
            float mana = _networkManager?.contentLoader?._player?.Mana ?? currentMana;
            return mana >= spell.Mana;
        }

        /// <summary>
        /// A getter only, so callers cannot replace _settings, though they can still use the object
        /// it returns.
        /// </summary>
        public GameSettings Settings => _settings;

    }
}
