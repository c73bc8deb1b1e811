/*
 * Draws and runs a movable MonoGame chat window. Server channels and locally created
 * private-message channels appear as tabs, and each tab has its own message history. The network
 * manager's channel-list and chat-message events feed InitializeChannels and
 * HandleServerChatMessage, and the game window's TextInput event edits the draft line, which
 * SubmitMessage sends back through the network manager. The caller drives HandleInput each frame
 * for cursor blink, scrollbar dragging and submit clicks, and Draw to paint the window. Layout
 * rectangles, scroll position and the active channel/tab pair are shared state kept in step by
 * UpdateLayout and the scroll helpers. Text is drawn at 0.75 scale, so every width and line-height
 * measurement is multiplied by 0.75.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TheGame.Protocol;
using TheGame.Client;
using TheGame.Network;

namespace TheGame.UI.Framework
{
    public class ChatUI
    {
        /// <summary>
        /// Pixel spacing for the layout. ChatHorizontalPadding also sets the default window X and
        /// the inset of tab labels. ChatVerticalPadding is subtracted twice from the message area
        /// height to get the scrollable viewport height.
        /// </summary>
        private const int ChatHorizontalPadding = 10;
        private const int ChatVerticalPadding = 8;
        private const int ChatMessageTopOffset = 45; // explicit, leaves breathing room below tab strip
        private const int ChatMessageBottomPadding = 18; // explicit, leaves breathing room above input field
        private const int ScrollBarOffsetX = 30;
        private const int ScrollBarOffsetY = 20;
        private const int ScrollBarBottomPadding = 20;
        private const int ScrollBarWidth = 20;
        /// <summary>
        /// Keeps the scroll handler at least this tall, so it stays grabbable when the content is
        /// much taller than the viewport.
        /// </summary>
        private const int ScrollHandlerMinHeight = 20;

        /// <summary>
        /// Pixel offset into the active channel's wrapped lines. Draw, HandleInput and HandleScroll
        /// clamp it into 0..(content height − viewport height).
        /// </summary>
        private int scrollPosition = 0;
        /// <summary>
        /// Set once a printable character is typed. While it is false and the draft is empty, Draw
        /// shows the placeholder hint instead of the draft.
        /// </summary>
        private bool hasStartedTyping = false;

        private SpriteFont font;
        private Texture2D chatBoxTexture;
        private Texture2D chatTabActiveTexture;
        private Texture2D chatTabNormalTexture;
        private Texture2D scrollBarTexture;
        private Texture2D submitButtonTexture;

        /// <summary>
        /// Screen-space rectangles, all derived from chatWindowX/chatWindowY in UpdateLayout.
        /// scrollHandlerRect is also moved and resized by the scroll code between layouts.
        /// </summary>
        private Rectangle textBoxRect;
        private Rectangle chatBoxRect;
        private Rectangle scrollBarRect;
        private Rectangle chatBoxTextureRect;
        private Rectangle submitButtonRect;
        private Rectangle scrollHandlerRect;
        private Texture2D chatTabHoverTexture;
        private Texture2D chatTabPressTexture;
        private Texture2D submitButtonHoverTexture;
        private Texture2D submitButtonPressTexture;
        private Texture2D scrollHandlerTexture;
        private Texture2D scrollHandlerHoverTexture;
        private Texture2D scrollHandlerPressTexture;
        private Texture2D _whitePixel;
        /// <summary>
        /// Draft text of the input row. Every SubmitMessage path and OpenPrivateChatWith reset it
        /// to empty.
        /// </summary>
        private string? currentMessage = "";
        /// <summary>
        /// One rectangle per entry of GetAllChannels, in the same order, so tab index i always
        /// refers to the channel at index i of that combined list.
        /// </summary>
        private List<Rectangle> tabs;
        private int chatWindowX = 10;
        /// <summary>
        /// Remembers whether the left button was down over the submit button in the previous
        /// HandleInput call, so a click is recognised as press followed by release.
        /// </summary>
        private bool submitButtonPressedLastFrame = false;
        private bool isDraggingScroll = false;
        /// <summary>
        /// Vertical distance from the handler's top to the mouse at the moment dragging began, so
        /// the handler doesn't jump to the cursor while dragged.
        /// </summary>
        private int scrollDragOffsetY = 0;
        private NetworkManager _networkManager;
        private GraphicsDevice graphicsDevice;
        /// <summary>
        /// Each sender name gets a random color the first time it posts and keeps it afterwards.
        /// Keys use the default case-sensitive comparer.
        /// </summary>
        private Dictionary<string, Color> playerColors = new Dictionary<string, Color>();
        private Random random = new Random();
        /// <summary>
        /// Milliseconds since the cursor last toggled. HandleInput flips showCursor every 500 ms.
        /// </summary>
        private double blinkTimer = 0;
        private bool showCursor = false;
        /// <summary>
        /// Makes UpdateLayout compute the default window position only on its first run.
        /// </summary>
        private bool chatWindowPositionSet = false;
        private int chatWindowY;
        /// <summary>
        /// Server channels only. PM channels live in pmChannels, while channelMessages holds
        /// histories for both, keyed by channel id.
        /// </summary>
        private List<ChatChannel> channels;
        private Dictionary<int, List<ColoredMessage>> channelMessages;
        /// <summary>
        /// activeChannelId and activeTab are meant to agree: activeTab is the index of
        /// activeChannelId inside GetAllChannels.
        /// </summary>
        private int activeChannelId;
        private int activeTab = 0;
        /// <summary>
        /// When true, the next accepted TextInput character is swallowed. Submitting sets it so the
        /// key event that closed chat doesn't land in the next draft.
        /// </summary>
        public bool ignoreNextTextInput = false;
        /// <summary>
        /// Keyed by the other player's name as first seen. Lookups compare keys case-insensitively
        /// by scanning.
        /// </summary>
        private Dictionary<string, ChatChannel> pmChannels;
        /// <summary>
        /// Incremented for every new PM channel. InitializeChannels raises it above the largest PM
        /// id still in use.
        /// </summary>
        private int nextPmChannelId = 10000; // Synthetic IDs for PM channels
        /// <summary>
        /// Maps "myName:text" of PMs this client sent to the recipient name. When the server echoes
        /// such a message without a recipient, HandleServerChatMessage uses it to route the echo
        /// into the PM tab, then removes the entry.
        /// </summary>
        private Dictionary<string, string> recentPmMessages;

        /// <summary>
        /// Validates dependencies, hooks network and window events, and loads textures. Rectangles
        /// start empty and there are no tabs, so nothing is positioned until InitializeChannels,
        /// UpdateLayout or SetChatPosition runs.
        /// </summary>
        public ChatUI(GraphicsDevice graphicsDevice, SpriteFont font, ContentManager content, NetworkManager networkManager, GameWindow window)
        {
            this.graphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
            this.font = font ?? throw new ArgumentNullException(nameof(font));
            _networkManager = networkManager ?? throw new ArgumentNullException(nameof(networkManager));
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (window == null) throw new ArgumentNullException(nameof(window));

            // Subscribe to channel loading
            _networkManager.OnChatChannelsReceived += InitializeChannels;

            // Subscribe to incoming chat messages
            _networkManager.OnChatMessageReceived += HandleServerChatMessage;

            channels = new List<ChatChannel>();
            channelMessages = new Dictionary<int, List<ColoredMessage>>();
            pmChannels = new Dictionary<string, ChatChannel>();
            recentPmMessages = new Dictionary<string, string>();
            // Typed characters arrive through this event rather than from KeyboardState, so key
            // repeat and keyboard layout come from the OS.
            window.TextInput += OnTextInput;
            // Load textures
            chatBoxTexture = content.Load<Texture2D>("Chat/chat_c");
            chatTabActiveTexture = content.Load<Texture2D>("Chat/chat_tab_active");
            chatTabNormalTexture = content.Load<Texture2D>("Chat/chat_tab_normal");
            scrollBarTexture = content.Load<Texture2D>("Chat/scroll_empty");
            submitButtonTexture = content.Load<Texture2D>("Chat/msg_submit_btn");
            chatTabHoverTexture = content.Load<Texture2D>("Chat/chat_tab_hover");
            chatTabPressTexture = content.Load<Texture2D>("Chat/chat_tab_press");
            submitButtonHoverTexture = content.Load<Texture2D>("Chat/msg_submit_btn_hover");
            submitButtonPressTexture = content.Load<Texture2D>("Chat/msg_submit_btn_press");
            scrollHandlerTexture = content.Load<Texture2D>("Chat/scroll_handler");
            scrollHandlerHoverTexture = content.Load<Texture2D>("Chat/scroll_handler_hover");
            scrollHandlerPressTexture = content.Load<Texture2D>("Chat/scroll_handler_press");
            // Built at runtime as a 1x1 white texture instead of being loaded from content.
            _whitePixel = new Texture2D(graphicsDevice, 1, 1);
            _whitePixel.SetData(new[] { Color.White });
            // Initialize rectangles
            chatBoxTextureRect = new Rectangle(0, 0, 0, 0);
            textBoxRect = new Rectangle(0, 0, 0, 0);
            chatBoxRect = new Rectangle(0, 0, 0, 0);
            scrollBarRect = new Rectangle(0, 0, 0, 0);
            scrollHandlerRect = new Rectangle(0, 0, 0, 0);
            submitButtonRect = new Rectangle(0, 0, 0, 0);
            tabs = new List<Rectangle>();
        }

        /// <summary>
        /// Tests against the handler rectangle as last set by layout or scroll code, not a freshly
        /// computed one.
        /// </summary>
        public bool IsMouseOverScrollHandler(MouseState mouseState)
        {
            return scrollHandlerRect.Contains(mouseState.Position);
        }

        public bool IsMouseOverSubmitButton(MouseState mouseState)
        {
            return submitButtonRect.Contains(mouseState.Position);
        }

        /// <summary>
        /// Setting this replaces the draft without touching hasStartedTyping. An empty value
        /// therefore shows the placeholder again only if typing had not started.
        /// </summary>
        public string? CurrentMessage
        {
            get => currentMessage;
            set => currentMessage = value;
        }

        /// <summary>
        /// Raised at the end of every SubmitMessage path, including the ones that send nothing.
        /// </summary>
        public event Action ChatClosed;

        /// <summary>
        /// Setting this changes only the id. activeTab and the scroll position stay as they were
        /// until a tab switch or layout rebuild.
        /// </summary>
        public int ActiveChannelId
        {
            get { return activeChannelId; }
            set { activeChannelId = value; }
        }

        /// <summary>
        /// Replaces the server channel list while keeping PM channels and their histories. Server
        /// channel histories restart empty. The method then picks the active channel, rebuilds one
        /// tab per channel, lays them out and resets scrolling to the top.
        /// </summary>
        private void InitializeChannels(List<ChatChannel> channels)
        {
            if (channels == null) throw new ArgumentNullException(nameof(channels));

            // Preserve existing PM channels before replacing the channel list
            var realChannels = new List<ChatChannel>();
            // A server channel is dropped when its name matches an existing PM partner name
            // ignoring case, so a name never appears as two tabs.
            foreach (var channel in channels)
            {
                // Skip server channels whose name matches any existing PM channel
                if (!pmChannels.Keys.Any(pmName =>
                    string.Equals(pmName, channel.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    realChannels.Add(channel);
                }
            }

            // PM histories are copied out before channelMessages is replaced below.
            var preservedPmMessages = new Dictionary<int, List<ColoredMessage>>();
            foreach (var kvp in pmChannels)
            {
                var pmChannel = kvp.Value;
                if (channelMessages.TryGetValue(pmChannel.Id, out var msgs))
                {
                    preservedPmMessages[pmChannel.Id] = new List<ColoredMessage>(msgs);
                }
            }

            // Replace the real channel list
            this.channels = realChannels;

            // Rebuild channel messages dictionary
            var newChannelMessages = new Dictionary<int, List<ColoredMessage>>();
            foreach (var channel in realChannels)
            {
                newChannelMessages[channel.Id] = new List<ColoredMessage>();
            }

            // Restore PM channel messages
            int maxPmChannelId = 9999;
            foreach (var pmChannel in pmChannels.Values)
            {
                if (pmChannel.Id > maxPmChannelId) maxPmChannelId = pmChannel.Id;

                if (preservedPmMessages.TryGetValue(pmChannel.Id, out var msgs))
                {
                    newChannelMessages[pmChannel.Id] = msgs;
                }
                else
                {
                    newChannelMessages[pmChannel.Id] = new List<ColoredMessage>();
                }
            }

            channelMessages = newChannelMessages;

            if (maxPmChannelId >= nextPmChannelId)
                nextPmChannelId = maxPmChannelId + 1;

            // Re-activate first real channel (or PM if server has no channels)
            int previousActiveChannelId = activeChannelId;

            if (pmChannels.Values.Any(c => c.Id == previousActiveChannelId))
            {
                activeChannelId = previousActiveChannelId;

                var allChannels = GetAllChannels();
                for (int i = 0; i < allChannels.Count; i++)
                {
                    if (allChannels[i].Id == previousActiveChannelId)
                    {
                        activeTab = i;
                        break;
                    }
                }
            }
            else if (realChannels.Count > 0)
            {
                activeChannelId = realChannels[0].Id;
                activeTab = 0;
            }
            else if (pmChannels.Count > 0)
            {
                var firstPm = pmChannels.Values.First();
                activeChannelId = firstPm.Id;
                activeTab = realChannels.Count;
            }
            else
            {
                activeChannelId = 0;
                activeTab = 0;
            }
            // Placeholder rectangles only; UpdateLayout assigns their real positions.
            tabs.Clear();
            int totalChannels = realChannels.Count + pmChannels.Count;
            for (int i = 0; i < totalChannels; i++)
            {
                tabs.Add(new Rectangle(0, 0, 110, 30));
            }
            UpdateLayout();
            scrollPosition = 0;
            isDraggingScroll = false;
            // Content height 0 is never taller than the viewport, so this shows a full-height
            // handler and zero scroll until the next scroll update.
            UpdateScrollHandlerGeometry(0, Math.Max(0, chatBoxRect.Height - 2 * ChatVerticalPadding));
        }

        /// <summary>
        /// Returns the PM channel for a name, matched case-insensitively, or creates one with the
        /// next synthetic id, an empty history and rebuilt tabs. It returns null only for null or
        /// empty names and never changes the active channel.
        /// </summary>
        private ChatChannel? GetOrCreatePMChannel(string playerName)
        {
            if (string.IsNullOrEmpty(playerName)) return null;

            // Always check by recipient name (TargetName for recipients, Name for senders)
            var existingKey = pmChannels.Keys.FirstOrDefault(k =>
                string.Equals(k, playerName, StringComparison.OrdinalIgnoreCase));

            if (existingKey != null && pmChannels.TryGetValue(existingKey, out var existing))
            {
                return existing;
            }

            // Create new PM channel with recipient name as dictionary key (not sender name)
            int newChannelId = nextPmChannelId++;
            var pmChannel = new ChatChannel
            {
                Id = newChannelId,
                Name = playerName,
                Logged = false,
                Level = 0,
                Muted = 0,
                ConditionId = 0,
                ConditionMessage = null
            };

            // Key by recipient name, not sender name
            pmChannels[playerName] = pmChannel;
            channelMessages[pmChannel.Id] = new List<ColoredMessage>();

            // Rebuild tabs to accommodate new channel
            var allChannels = GetAllChannels();
            tabs.Clear();
            for (int i = 0; i < allChannels.Count; i++)
            {
                tabs.Add(new Rectangle(0, 0, 110, 30));
            }
            UpdateLayout();

            return pmChannel;
        }

        // Draw order: PM channels appended after server channels
        // Tab hit test: use GetAllChannels() for index
        private List<ChatChannel> GetAllChannels()
        {
            var allChannels = new List<ChatChannel>(channels);
            allChannels.AddRange(pmChannels.Values);
            return allChannels;
        }

        /// <summary>
        /// Lays out the fixed 440x230 window. On the first call it is placed at x=10 and y =
        /// viewport height / 3 + 230; a 720-pixel viewport gives y = 240 + 230 = 470. The other
        /// rects follow from boxX/boxY: the input row is 200 below the top and 300 wide, and the
        /// message area runs from top+45 to top+182 (137 high, 300 wide, a 121-pixel scroll
        /// viewport). The scrollbar sits at right−30 and is 190 high, and tabs are 111 pixels apart
        /// starting 20 above the top.
        /// </summary>
        public void UpdateLayout()
        {
            int screenHeight = graphicsDevice.Viewport.Height;
            const int windowWidth = 440;
            const int windowHeight = 230;

            if (!chatWindowPositionSet)
            {
                chatWindowX = ChatHorizontalPadding;
                chatWindowY = (screenHeight / 3) + windowHeight;
                chatWindowPositionSet = true;
            }

            int boxX = chatWindowX;
            int boxY = chatWindowY;

            // Base texture uses the full transparent window bounds.
            chatBoxTextureRect = new Rectangle(boxX, boxY, windowWidth, windowHeight);

            // Input row sits at the bottom of the chat frame.
            textBoxRect = new Rectangle(
                boxX + ChatHorizontalPadding,
                boxY + windowHeight - 30,
                300,
                30);

            // Message area sits below tabs and above the input row using explicit spacing.
            int chatAreaTop = boxY + ChatMessageTopOffset;
            // Subtracting the bottom padding from the input row's Y keeps a gap between the last
            // message line and the input row. Math.Max stops a negative height.
            int chatAreaBottom = textBoxRect.Y - ChatMessageBottomPadding;
            int chatAreaHeight = Math.Max(0, chatAreaBottom - chatAreaTop);
            chatBoxRect = new Rectangle(
                boxX + ChatHorizontalPadding,
                chatAreaTop,
                textBoxRect.Width,
                chatAreaHeight);

            // Scrollbar lives in the right gutter.
            scrollBarRect = new Rectangle(
                boxX + windowWidth - ScrollBarOffsetX,
                boxY + ScrollBarOffsetY,
                ScrollBarWidth,
                Math.Max(0, windowHeight - 2 * ScrollBarOffsetY));
            // The handler is reset to the whole track. The scroll helpers shrink it to the content
            // ratio on the next update.
            scrollHandlerRect = new Rectangle(
                scrollBarRect.X,
                scrollBarRect.Y,
                ScrollBarWidth,
                scrollBarRect.Height);

            // Submit button sits at the right of the input row.
            submitButtonRect = new Rectangle(
                boxX + 320,
                boxY + windowHeight - 35,
                100,
                30);

            // Tabs: Dynamically generate based on channels
            var allChannels = GetAllChannels();
            // Grows or trims the tab list to match the channel count without discarding the
            // existing entries.
            while (tabs.Count < allChannels.Count)
            {
                tabs.Add(new Rectangle(0, 0, 110, 30)); // Default tab width
            }
            while (tabs.Count > allChannels.Count)
            {
                tabs.RemoveAt(tabs.Count - 1);
            }

            // Update tab positions
            int tabX = boxX + 5;
            // Tabs overhang the window's top edge by 20 pixels, the same strip GetTitleBarRect
            // starts at. Tab i's left edge is boxX + 5 + 111·i, so tab 2 starts at boxX + 227.
            int tabY = boxY - 20;
            int tabWidth = 110;
            int tabHeight = 30;
            int tabMargin = 1;
            for (int i = 0; i < tabs.Count; i++)
            {
                tabs[i] = new Rectangle(tabX + i * (tabWidth + tabMargin), tabY, tabWidth, tabHeight);
            }
        }

        /// <summary>
        /// Returns the live list of the active channel, or an empty array when that id has no
        /// history, for example id 0 before channels are received.
        /// </summary>
        private IReadOnlyList<ColoredMessage> GetActiveMessages()
        {
            return channelMessages.TryGetValue(activeChannelId, out var messages)
                ? messages
                : Array.Empty<ColoredMessage>();
        }

        /// <summary>
        /// Wraps by characters, not words. '\r' is dropped and '\n' forces a break. A character
        /// joins the current line if the scaled width still fits, or if the line is empty, so a
        /// single over-wide character still gets its own line. The result always has at least one
        /// line: "" gives [""] and "ab\n" gives ["ab", ""]. A non-positive width returns the text
        /// unwrapped.
        /// </summary>
        private List<string> WrapText(string text, float maxLineWidth)
        {
            if (maxLineWidth <= 0)
            {
                return new List<string> { text ?? string.Empty };
            }

            var wrappedLines = new List<string>();
            var currentLine = string.Empty;
            var source = text ?? string.Empty;

            foreach (char currentChar in source)
            {
                if (currentChar == '\r')
                {
                    continue;
                }

                if (currentChar == '\n')
                {
                    wrappedLines.Add(currentLine);
                    currentLine = string.Empty;
                    continue;
                }

                var candidateLine = currentLine + currentChar;
                // The 0.75 factor matches the scale used by DrawString, so measurements agree with
                // what is drawn.
                if (font.MeasureString(candidateLine).X * 0.75f <= maxLineWidth || currentLine.Length == 0)
                {
                    currentLine = candidateLine;
                    continue;
                }

                wrappedLines.Add(currentLine);
                currentLine = currentChar.ToString();
            }

            wrappedLines.Add(currentLine);
            return wrappedLines;
        }

        /// <summary>
        /// Counts display lines with the same width rule as GetWrappedActiveMessageLines (box width
        /// − 20, so 280 for the usual 300), so scroll maths match what Draw renders. An unknown
        /// channel id counts as 0 lines.
        /// </summary>
        private int GetWrappedLineCount(int channelId)
        {
            if (!channelMessages.TryGetValue(channelId, out var messages))
            {
                return 0;
            }

            float maxLineWidth = Math.Max(0, chatBoxRect.Width - 20);
            int totalLines = 0;
            foreach (var message in messages)
            {
                totalLines += WrapText(message.Text, maxLineWidth).Count;
            }

            return totalLines;
        }

        /// <summary>
        /// Flattens the active channel into display lines that carry their message's color. It
        /// rewraps everything on each call.
        /// </summary>
        private List<(string Text, Color Color)> GetWrappedActiveMessageLines()
        {
            var wrappedLines = new List<(string Text, Color Color)>();
            float maxLineWidth = Math.Max(0, chatBoxRect.Width - 20);

            foreach (var message in GetActiveMessages())
            {
                foreach (var wrappedLine in WrapText(message.Text, maxLineWidth))
                {
                    wrappedLines.Add((wrappedLine, message.Color));
                }
            }

            return wrappedLines;
        }

        /// <summary>
        /// Keeps the end of the draft visible by dropping leading characters until the scaled width
        /// fits the box width − 10 (290 for a 300-wide box). When the cursor is included it is the
        /// appended "|", so it always stays at the right edge. If not even the last character fits,
        /// an empty string results.
        /// </summary>
        private string GetClampedInputText(string? text, bool includeCursor)
        {
            string baseText = text ?? string.Empty;
            string displayText = includeCursor ? baseText + "|" : baseText;
            float maxWidth = Math.Max(0, textBoxRect.Width - 10);

            if (maxWidth <= 0)
            {
                return displayText;
            }

            if (font.MeasureString(displayText).X * 0.75f <= maxWidth)
            {
                return displayText;
            }

            int startIndex = 0;
            while (startIndex < displayText.Length &&
                   font.MeasureString(displayText.Substring(startIndex)).X * 0.75f > maxWidth)
            {
                startIndex++;
            }

            return displayText.Substring(startIndex);
        }

        /// <summary>
        /// Sizes and places the handler from the content/viewport ratio and the current
        /// scrollPosition. Example: viewport 121, content 242, bar 190 gives handler
        /// round(0.5·190)=95, scroll range 121, track 95. Scroll 60 then puts the handler 47 pixels
        /// down. If the content fits, scrollPosition is forced to 0 and the handler fills the bar.
        /// A zero-height bar (before layout) leaves everything untouched.
        /// </summary>
        private void UpdateScrollHandlerGeometry(int contentHeight, int viewportHeight)
        {
            int barHeight = scrollBarRect.Height;
            if (barHeight <= 0)
            {
                return;
            }

            scrollHandlerRect.Width = scrollBarRect.Width;
            scrollHandlerRect.X = scrollBarRect.X;

            if (viewportHeight <= 0 || contentHeight <= viewportHeight)
            {
                scrollPosition = 0;
                scrollHandlerRect.Height = barHeight;
                scrollHandlerRect.Y = scrollBarRect.Y;
                return;
            }

            int handlerHeight = Math.Max(ScrollHandlerMinHeight, (int)Math.Round((viewportHeight / (float)contentHeight) * barHeight));
            handlerHeight = Math.Min(handlerHeight, barHeight);
            scrollHandlerRect.Height = handlerHeight;

            int scrollRange = contentHeight - viewportHeight;
            int trackRange = barHeight - handlerHeight;
            int handlerOffset = trackRange <= 0 ? 0 : (int)Math.Round((scrollPosition / (float)scrollRange) * trackRange);
            scrollHandlerRect.Y = scrollBarRect.Y + handlerOffset;
        }

        /// <summary>
        /// Inverse of UpdateScrollHandlerGeometry: maps the handler's offset on the track back to a
        /// pixel scroll. With track 95 and range 121, an offset of 47 gives round(47/95·121)=60.
        /// The result is clamped to 0..range.
        /// </summary>
        private void UpdateScrollPositionFromHandler(int contentHeight, int viewportHeight)
        {
            int barHeight = scrollBarRect.Height;
            int handlerHeight = scrollHandlerRect.Height;
            int trackRange = barHeight - handlerHeight;
            if (trackRange <= 0 || viewportHeight <= 0 || contentHeight <= viewportHeight)
            {
                scrollPosition = 0;
                return;
            }

            int handlerOffset = Math.Clamp(scrollHandlerRect.Y - scrollBarRect.Y, 0, trackRange);
            int scrollRange = contentHeight - viewportHeight;
            scrollPosition = Math.Clamp((int)Math.Round((handlerOffset / (float)trackRange) * scrollRange), 0, scrollRange);
        }

        /// <summary>
        /// Jumps to the newest line. lineHeight is truncated, so a LineSpacing of 20 gives 15
        /// pixels per line, and 20 lines in a 121-pixel viewport give scroll 300 − 121 = 179.
        /// </summary>
        private void AutoScrollToBottomForActiveChannel()
        {
            int lineHeight = (int)(font.LineSpacing * 0.75f);
            int viewportHeight = Math.Max(0, chatBoxRect.Height - 2 * ChatVerticalPadding);
            int wrappedLineCount = Math.Max(0, GetWrappedActiveMessageLines().Count);
            int totalContentHeight = Math.Max(0, wrappedLineCount * lineHeight);
            int maxScrollPosition = Math.Max(0, totalContentHeight - viewportHeight);
            scrollPosition = maxScrollPosition;
            UpdateScrollHandlerGeometry(totalContentHeight, viewportHeight);
        }

        /// <summary>
        /// Stores "sender: message" in the channel, creating a history for an unseen id even if it
        /// has no tab. The line is colored by sender, or white when the sender is empty. Only the
        /// active channel's scroll state is touched.
        /// </summary>
        private void AppendMessageToChannel(int channelId, string sender, string message)
        {
            if (!channelMessages.TryGetValue(channelId, out var channelMessageList))
            {
                channelMessageList = new List<ColoredMessage>();
                channelMessages[channelId] = channelMessageList;
            }

            Color messageColor;
            if (!string.IsNullOrEmpty(sender))
            {
                if (!playerColors.TryGetValue(sender, out messageColor))
                {
                    messageColor = GetRandomColor();
                    playerColors[sender] = messageColor;
                }
            }
            else
            {
                messageColor = Color.White;
            }

            // The "follow new messages" test is done before adding. Being within one line of the
            // bottom counts: with max 200 and lineHeight 15, any position ≥ 185 keeps following.
            bool isVisibleChannel = channelId == activeChannelId;
            bool wasAtBottom = false;
            int lineHeight = 0;
            int viewportHeight = 0;

            if (isVisibleChannel)
            {
                lineHeight = (int)(font.LineSpacing * 0.75f);
                viewportHeight = Math.Max(0, chatBoxRect.Height - 2 * ChatVerticalPadding);
                int totalHeight = Math.Max(0, GetWrappedLineCount(channelId) * lineHeight);
                int maxScrollPosition = Math.Max(0, totalHeight - viewportHeight);
                int bottomThreshold = Math.Max(0, maxScrollPosition - lineHeight);
                wasAtBottom = scrollPosition >= bottomThreshold;
            }

            string fullMessage = $"{sender}: {message}";
            channelMessageList.Add(new ColoredMessage(fullMessage, messageColor));
            

            if (isVisibleChannel)
            {
                if (wasAtBottom)
                {
                    AutoScrollToBottomForActiveChannel();
                }
                else
                {
                    // Not at the bottom: the position is kept, clamped to the new maximum, and
                    // only the handler is resized.
                    int newTotalHeight = Math.Max(0, GetWrappedLineCount(channelId) * lineHeight);
                    int newMaxScroll = Math.Max(0, newTotalHeight - viewportHeight);
                    scrollPosition = Math.Clamp(scrollPosition, 0, newMaxScroll);
                    UpdateScrollHandlerGeometry(newTotalHeight, viewportHeight);
                }
            }
        }

        /// <summary>
        /// Edits the draft from window text events, and only while PlayerInput.chatActive is set.
        /// Backspace and Enter always pass the filter. Other control characters and characters
        /// absent from the font are dropped before the ignore flag is checked, so they don't use up
        /// the flag, and the draft only holds characters the font can measure and draw.
        /// </summary>
        private void OnTextInput(object sender, TextInputEventArgs e)
        {
            if (!PlayerInput.chatActive) return;
            if (e.Character != '\b' && e.Character != '\r')
            {
                if (char.IsControl(e.Character) || !font.Characters.Contains(e.Character))
                {
                    return;
                }
            }
            if (ignoreNextTextInput)
            {
                ignoreNextTextInput = false;
                return;
            }
            // Backspace removes the last character. Enter submits, and anything else is appended
            // and marks typing as started.
            if (e.Character == '\b')
            {
                if (currentMessage.Length > 0)
                {
                    currentMessage = currentMessage.Substring(0, currentMessage.Length - 1);
                }
            }
            else if (e.Character == '\r')
            {
                SubmitMessage();
            }
            else
            {
                currentMessage += e.Character;
                hasStartedTyping = true;
            }
        }

        public void SubmitMessage()
        {
            string trimmedMessage = currentMessage?.Trim();
            if (string.IsNullOrEmpty(trimmedMessage) || _networkManager?.contentLoader?._player == null)
            {
                currentMessage = string.Empty;
                hasStartedTyping = false;
                showCursor = false;
                blinkTimer = 0;
                PlayerInput.chatActive = false;
                ignoreNextTextInput = true;
                ChatClosed?.Invoke();
                return;
            }

            string pmTargetName = null;
            // Non-@ paths send the untrimmed draft. Only the trimmed copy is used for the
            // emptiness test and the @ parsing.
            string messageText = currentMessage;

            // Explicit @name message support
            if (trimmedMessage.StartsWith("@"))
            {
                int firstSpace = trimmedMessage.IndexOf(' ');
                // Requires at least one character between '@' and the first space. "@Bob hi there"
                // gives name "Bob" and text "hi there". Forms like "@Bob" or "@ hi" skip the PM
                // handling and are sent as ordinary text on the active channel, even when that
                // channel is a PM tab.
                if (firstSpace > 1)
                {
                    pmTargetName = trimmedMessage.Substring(1, firstSpace - 1).Trim();
                    messageText = trimmedMessage.Substring(firstSpace + 1).Trim();

                    if (!string.IsNullOrEmpty(pmTargetName) && !string.IsNullOrEmpty(messageText))
                    {
                        var pmChannel = GetOrCreatePMChannel(pmTargetName);
                        // Non-null here because pmTargetName was checked non-empty just above.
                        int pmChannelId = pmChannel!.Id;

                        // Show locally
                        AppendMessageToChannel(pmChannelId,
                            _networkManager.contentLoader._player.Name,
                            messageText);
                        SwitchToChannel(pmChannelId);
                    }
                    else
                    {
                        currentMessage = string.Empty;
                        hasStartedTyping = false;
                        showCursor = false;
                        blinkTimer = 0;
                        PlayerInput.chatActive = false;
                        ignoreNextTextInput = true;
                        ChatClosed?.Invoke();
                        return;
                    }
                }
            }
            // Implicit send while on PM channel
            else
            {
                // Find PM entry stored by recipient name
                var pmEntry = pmChannels.FirstOrDefault(kvp => kvp.Value.Id == activeChannelId);
                if (pmEntry.Value != null)
                {
                    pmTargetName = pmEntry.Value.Name;
                    var pmChannel = pmEntry.Value;
                    int pmChannelId = pmChannel.Id;

                    // Show locally
                    AppendMessageToChannel(pmChannelId,
                        _networkManager.contentLoader._player.Name,
                        currentMessage);
                }
            }

            // Queue PM tracking without requiring a response
            if (!string.IsNullOrEmpty(pmTargetName))
            {
                // The key mirrors the one HandleServerChatMessage builds from an echoed Sender and
                // Message. Sending the same text to a different player overwrites the earlier
                // target.
                string recipientKey = _networkManager.contentLoader._player.Name + ":" + messageText;
                recentPmMessages[recipientKey] = pmTargetName; // queue only
            }

            // Send to server with PM recipient
            _networkManager.SendMessageAsync(new ChatMessage
            {
                action = "chat",
                ChannelId = pmTargetName == null ? activeChannelId : 1,
                Sender = _networkManager.contentLoader._player.Name,
                Message = messageText,
                Recipient = pmTargetName
            });

            currentMessage = string.Empty;
            hasStartedTyping = false;
            showCursor = false;
            blinkTimer = 0;
            PlayerInput.chatActive = false;
            ignoreNextTextInput = true;
            ChatClosed?.Invoke();
        }

        /// <summary>
        /// Activates a channel, rebuilds tabs first if their count no longer matches the channel
        /// list, then selects its tab and scrolls to the newest line. If the id is not in
        /// GetAllChannels, only activeChannelId changes.
        /// </summary>
        private void SwitchToChannel(int channelId)
        {
            activeChannelId = channelId;
            // Update active tab based on channel
            var allChannels = GetAllChannels();
            if (tabs.Count != allChannels.Count)
            {
                tabs.Clear();
                for (int i = 0; i < allChannels.Count; i++)
                {
                    tabs.Add(new Rectangle(0, 0, 110, 30));
                }
                UpdateLayout();
            }
            // Find active tab by channel
            for (int i = 0; i < allChannels.Count; i++)
            {
                if (allChannels[i].Id == channelId)
                {
                    activeTab = i;
                    AutoScrollToBottomForActiveChannel();
                    return;
                }
            }
        }

        /// <summary>
        /// Opens or reuses the PM tab for a trimmed name, focuses it, and starts a fresh draft with
        /// chat input active and the cursor visible. ignoreNextTextInput is cleared so the first
        /// typed character is kept.
        /// </summary>
        public void OpenPrivateChatWith(string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName))
                return;

            var pmChannel = GetOrCreatePMChannel(playerName.Trim());
            if (pmChannel == null)
                return;

            SwitchToChannel(pmChannel.Id);

            // Clear draft and open chat input
            currentMessage = string.Empty;
            hasStartedTyping = false;
            showCursor = true;
            blinkTimer = 0;
            PlayerInput.chatActive = true;
            ignoreNextTextInput = false;
        }

        /// <summary>
        /// Posts to whichever channel is active, colored by sender, through the same path as
        /// received chat.
        /// </summary>
        public void AddMessage(string sender, string message)
        {
            AppendMessageToChannel(activeChannelId, sender, message);
        }

        public void AddSystemMessage(string message, Color color)
        {
            AppendSystemMessageToChannel(activeChannelId, message, color);
        }

        /// <summary>
        /// Unlike AppendMessageToChannel, this never creates a history: a message for an id with no
        /// entry is dropped. The text is stored as given, with no sender prefix.
        /// </summary>
        private void AppendSystemMessageToChannel(int channelId, string message, Color color)
        {
            if (!channelMessages.TryGetValue(channelId, out var channelMessageList))
            {
                return;
            }

            bool isVisibleChannel = channelId == activeChannelId;
            bool wasAtBottom = false;
            int lineHeight = 0;
            int viewportHeight = 0;

            if (isVisibleChannel)
            {
                lineHeight = (int)(font.LineSpacing * 0.75f);
                viewportHeight = Math.Max(0, chatBoxRect.Height - 2 * ChatVerticalPadding);
                int totalHeight = Math.Max(0, GetWrappedLineCount(channelId) * lineHeight);
                int maxScrollPosition = Math.Max(0, totalHeight - viewportHeight);
                wasAtBottom = scrollPosition >= maxScrollPosition - lineHeight;
            }

            channelMessageList.Add(new ColoredMessage(message, color));

            if (isVisibleChannel)
            {
                if (wasAtBottom)
                {
                    AutoScrollToBottomForActiveChannel();
                }
                else
                {
                    int newTotalHeight = Math.Max(0, GetWrappedLineCount(channelId) * lineHeight);
                    int newMaxScroll = Math.Max(0, newTotalHeight - viewportHeight);
                    scrollPosition = Math.Clamp(scrollPosition, 0, newMaxScroll);
                    UpdateScrollHandlerGeometry(newTotalHeight, viewportHeight);
                }
            }
        }
        /// <summary>
        /// Each RGB channel is independently random in 0..1.
        /// </summary>
        private Color GetRandomColor()
        {
            return new Color((float)random.NextDouble(), (float)random.NextDouble(), (float)random.NextDouble());
        }

        public void UpdateMessage(string message)
        {
            currentMessage = message;
        }

        /// <summary>
        /// Covers the 20-pixel strip above the window where the tabs sit, plus the first 15 pixels
        /// of the window, across the full 440 width. ContainsPoint combines it with the window body
        /// for hit tests.
        /// </summary>
        public Rectangle GetTitleBarRect()
        {
            return new Rectangle(chatWindowX, chatWindowY - 20, 440, 35);
        }

        public bool ContainsPoint(Point p)
        {
            return GetTitleBarRect().Contains(p) || chatBoxTextureRect.Contains(p);
        }

        /// <summary>
        /// Moves the window and recomputes every rectangle. The handler goes back to full-track
        /// size until the next scroll update.
        /// </summary>
        public void SetChatPosition(int x, int y)
        {
            chatWindowX = x;
            chatWindowY = y;
            UpdateLayout();
        }

        public Point GetChatPosition()
        {
            return new Point(chatWindowX, chatWindowY);
        }

        /// <summary>
        /// Selects the first tab containing the point and scrolls that channel to its newest line.
        /// Returns true when a tab was hit, so the caller can treat the click as consumed.
        /// </summary>
        public bool HandleTabClick(Point mousePosition)
        {
            var allChannels = GetAllChannels();
            for (int i = 0; i < tabs.Count; i++)
            {
                if (tabs[i].Contains(mousePosition) && i < allChannels.Count)
                {
                    activeTab = i;
                    activeChannelId = allChannels[i].Id;
                    AutoScrollToBottomForActiveChannel();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a copy so callers can't change the internal tab list.
        /// </summary>
        public List<Rectangle> GetTabRectangles()
        {
            return new List<Rectangle>(tabs);
        }

        /// <summary>
        /// Begins and ends its own SpriteBatch, so it must be called outside another Begin/End
        /// pair. It clamps the scroll for the current content, then draws the frame, tabs with
        /// names, visible message lines, input text, scrollbar with handler, and submit button.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, bool chatActive, bool isScrolling, bool isSubmitHover, bool isSubmitPress)
        {
            if (spriteBatch == null) throw new ArgumentNullException(nameof(spriteBatch));
            if (chatBoxTexture == null) throw new ArgumentNullException(nameof(chatBoxTexture));
            if (chatTabActiveTexture == null) throw new ArgumentNullException(nameof(chatTabActiveTexture));
            if (chatTabNormalTexture == null) throw new ArgumentNullException(nameof(chatTabNormalTexture));
            if (scrollBarTexture == null) throw new ArgumentNullException(nameof(scrollBarTexture));
            if (submitButtonTexture == null) throw new ArgumentNullException(nameof(submitButtonTexture));
            if (font == null) throw new ArgumentNullException(nameof(font));

            var wrappedMessages = GetWrappedActiveMessageLines();
            int lineHeight = (int)(font.LineSpacing * 0.75f);
            int viewportHeight = Math.Max(0, chatBoxRect.Height - 2 * ChatVerticalPadding);
            int totalHeight = Math.Max(0, wrappedMessages.Count * lineHeight);
            int maxScrollPosition = Math.Max(0, totalHeight - viewportHeight);
            scrollPosition = Math.Clamp(scrollPosition, 0, maxScrollPosition);
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

            spriteBatch.Draw(chatBoxTexture, chatBoxTextureRect, Color.White);

            var allChannelsForDraw = GetAllChannels();
            int tabCount = Math.Min(tabs.Count, allChannelsForDraw.Count);
            for (int i = 0; i < tabCount; i++)
            {
                // The highlight follows activeTab, not activeChannelId, so the two can disagree
                // after ActiveChannelId is set directly.
                Texture2D tabTexture = i == activeTab ? chatTabActiveTexture : chatTabNormalTexture;
                spriteBatch.Draw(tabTexture, tabs[i], Color.White);
                string tabName = allChannelsForDraw[i].Name ?? string.Empty;
                spriteBatch.DrawString(font, tabName, new Vector2(tabs[i].X + ChatHorizontalPadding, tabs[i].Y + 5), Color.White, 0f, Vector2.Zero, 0.75f, SpriteEffects.None, 0f);
            }

            int messageAreaTop = chatBoxRect.Y + ChatVerticalPadding;
            int drawnThisFrame = 0;
            // Line i sits at the area top + 8 + i·lineHeight − scroll. Lines wholly above the box
            // top are skipped. A line that reaches the box top is still drawn, so part of one line
            // can show above the area. The loop stops at the first line whose bottom passes 8
            // pixels above the box bottom.
            for (int i = 0; i < wrappedMessages.Count; i++)
            {
                int lineY = messageAreaTop + i * lineHeight - scrollPosition;
                if (lineY + lineHeight < chatBoxRect.Y)
                {
                    continue;
                }
                if (lineY + lineHeight > chatBoxRect.Bottom - ChatVerticalPadding)
                {
                    break;
                }

                var message = wrappedMessages[i];
                spriteBatch.DrawString(font, message.Text ?? string.Empty, new Vector2(chatBoxRect.X + ChatHorizontalPadding, lineY), message.Color, 0f, Vector2.Zero, 0.75f, SpriteEffects.None, 0f);
                drawnThisFrame++;
            }
            // Updating geometry here keeps the handler in step with new messages even when
            // HandleInput isn't running because chat is inactive.
            UpdateScrollHandlerGeometry(totalHeight, viewportHeight);

            string inputText;
            // The placeholder is shown only while nothing has been typed since the last reset.
            // After typing and deleting everything, an empty draft with the cursor is shown
            // instead.
            if (string.IsNullOrEmpty(currentMessage) && !hasStartedTyping)
            {
                inputText = "Type your message here...";
            }
            else
            {
                inputText = GetClampedInputText(currentMessage, chatActive && showCursor);
            }
            spriteBatch.DrawString(font, inputText, new Vector2(textBoxRect.X + 5, textBoxRect.Y), Color.White, 0f, Vector2.Zero, 0.75f, SpriteEffects.None, 0f);

            spriteBatch.Draw(scrollBarTexture, scrollBarRect, Color.White);
            // Press beats hover beats normal. Pressed means an active drag; hover comes from the
            // caller's flag.
            var scrollHandlerTextureToDraw = isDraggingScroll
                ? scrollHandlerPressTexture
                : isScrolling
                    ? scrollHandlerHoverTexture
                    : scrollHandlerTexture;
            spriteBatch.Draw(scrollHandlerTextureToDraw, scrollHandlerRect, Color.White);
            var submitButtonTextureToDraw = isSubmitPress
                ? submitButtonPressTexture
                : isSubmitHover
                    ? submitButtonHoverTexture
                    : submitButtonTexture;
            spriteBatch.Draw(submitButtonTextureToDraw, submitButtonRect, Color.White);

            spriteBatch.End();
        }

        /// <summary>
        /// Scrolls one line per unit of direction: positive moves toward newer lines, negative
        /// toward older. With a 15-pixel line, direction −2 moves up 30 pixels. When everything
        /// fits, the scroll is reset to 0 instead.
        /// </summary>
        public void HandleScroll(int direction)
        {
            if (direction == 0)
            {
                return;
            }

            var wrappedMessages = GetWrappedActiveMessageLines();
            int lineHeight = (int)(font.LineSpacing * 0.75f);
            int viewportHeight = Math.Max(0, chatBoxRect.Height - 2 * ChatVerticalPadding);
            int totalHeight = Math.Max(0, wrappedMessages.Count * lineHeight);
            int maxScrollPosition = Math.Max(0, totalHeight - viewportHeight);
            if (maxScrollPosition == 0)
            {
                scrollPosition = 0;
                UpdateScrollHandlerGeometry(totalHeight, viewportHeight);
                return;
            }

            int scrollStep = direction * lineHeight;
            scrollPosition = Math.Clamp(scrollPosition + scrollStep, 0, maxScrollPosition);
            UpdateScrollHandlerGeometry(totalHeight, viewportHeight);
        }

        /// <summary>
        /// Per-frame input for an open chat window. It blinks the cursor, clamps the scroll,
        /// handles scrollbar clicks and drags, and recognises submit-button clicks. When chat is
        /// closed it only ends any drag.
        /// </summary>
        public void HandleInput(KeyboardState keyboardState, MouseState mouseState, GameTime gameTime, bool chatActive, SpriteBatch spriteBatch)
        {
            if (!chatActive)
            {
                isDraggingScroll = false;
                return;
            }

            blinkTimer += gameTime.ElapsedGameTime.TotalMilliseconds;
            if (blinkTimer >= 500)
            {
                showCursor = !showCursor;
                blinkTimer = 0;
            }

            var wrappedMessages = GetWrappedActiveMessageLines();
            int lineHeight = (int)(font.LineSpacing * 0.75f);
            int viewportHeight = Math.Max(0, chatBoxRect.Height - 2 * ChatVerticalPadding);
            int totalHeight = Math.Max(0, wrappedMessages.Count * lineHeight);
            int maxScrollPosition = Math.Max(0, totalHeight - viewportHeight);
            scrollPosition = Math.Clamp(scrollPosition, 0, maxScrollPosition);

            // During a drag the handler position comes from the mouse, so it isn't recomputed from
            // scrollPosition here.
            if (!isDraggingScroll)
            {
                UpdateScrollHandlerGeometry(totalHeight, viewportHeight);
            }

            Point mousePoint = mouseState.Position;
            bool mouseOverHandler = scrollHandlerRect.Contains(mousePoint);
            bool mouseOverScrollbar = scrollBarRect.Contains(mousePoint);
            bool mouseOverSubmit = submitButtonRect.Contains(mousePoint);
            bool submitButtonPressedThisFrame = mouseOverSubmit && mouseState.LeftButton == ButtonState.Pressed;

            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                // A press on the track outside the handler centres the handler on the mouse and
                // jumps the scroll there. A press on the handler keeps its position. Either way a
                // drag starts, and it stays active while the button is held, even if the mouse
                // leaves the bar.
                if (!isDraggingScroll && mouseOverScrollbar)
                {
                    int handlerHeight = scrollHandlerRect.Height;
                    int trackTop = scrollBarRect.Y;
                    int maxHandlerY = scrollBarRect.Bottom - handlerHeight;

                    if (!mouseOverHandler)
                    {
                        scrollHandlerRect.Y = Math.Clamp(mousePoint.Y - handlerHeight / 2, trackTop, maxHandlerY);
                        UpdateScrollPositionFromHandler(totalHeight, viewportHeight);
                    }

                    isDraggingScroll = true;
                    // For example, a handler top at 100 grabbed at y=130 stores 30. Moving the
                    // mouse to y=150 then puts the handler top at 120, clamped to the track.
                    scrollDragOffsetY = Math.Clamp(mousePoint.Y - scrollHandlerRect.Y, 0, scrollHandlerRect.Height);
                }
            }
            else
            {
                isDraggingScroll = false;
            }

            if (isDraggingScroll)
            {
                int handlerHeight = scrollHandlerRect.Height;
                int trackTop = scrollBarRect.Y;
                int maxHandlerY = scrollBarRect.Bottom - handlerHeight;
                int newHandlerY = mousePoint.Y - scrollDragOffsetY;
                newHandlerY = Math.Clamp(newHandlerY, trackTop, maxHandlerY);
                scrollHandlerRect.Y = newHandlerY;
                UpdateScrollPositionFromHandler(totalHeight, viewportHeight);
            }

            // A click counts only if the button was held over the submit button on the previous
            // frame and is released over it now.
            if (submitButtonPressedLastFrame && mouseState.LeftButton == ButtonState.Released && mouseOverSubmit)
            {
                SubmitMessage();
            }
            submitButtonPressedLastFrame = submitButtonPressedThisFrame;
        }
        /// <summary>
        /// Routes a server chat message. Null messages and those with an empty sender or text are
        /// ignored. A message with a recipient is a PM and is kept only if this player sent or
        /// receives it. Other messages go to their channel, unless they match a PM this client just
        /// sent.
        /// </summary>
        public void HandleServerChatMessage(ChatMessage message)
        {
            if (message == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(message.Sender) || string.IsNullOrEmpty(message.Message))
            {
                return;
            }

            string localPlayerName = _networkManager?.contentLoader?._player?.Name;
            // Private message path
            if (!string.IsNullOrEmpty(message.Recipient))
            {
                // Names are compared ignoring case, matching how PM channels are looked up.
                bool isDirectedToMe = string.Equals(message.Recipient, localPlayerName, StringComparison.OrdinalIgnoreCase);
                bool isSentByMe = string.Equals(message.Sender, localPlayerName, StringComparison.OrdinalIgnoreCase);
                if (!isDirectedToMe && !isSentByMe)
                {
                    return; // Not PM for this client
                }

                string otherPlayer = isSentByMe ? message.Recipient : message.Sender;
                if (string.IsNullOrEmpty(otherPlayer))
                {
                    return;
                }

                // Measured before GetOrCreatePMChannel, which would create the channel and make
                // this always true.
                bool pmExisted = pmChannels.Keys.Any(k =>
                    string.Equals(k, otherPlayer, StringComparison.OrdinalIgnoreCase));

                var pmChannel = GetOrCreatePMChannel(otherPlayer);
                if (pmChannel == null) return;

                bool shouldAppend = true;
                // The server's copy of our own PM is skipped if the same "sender: text" is already
                // in that tab, compared ignoring case. This avoids doubling the copy SubmitMessage
                // added locally.
                if (isSentByMe && channelMessages.TryGetValue(pmChannel.Id, out var msgs))
                {
                    string expectedText = $"{message.Sender}: {message.Message}";
                    shouldAppend = !msgs.Any(m => string.Equals(m.Text, expectedText, StringComparison.OrdinalIgnoreCase));
                }

                if (shouldAppend)
                {
                    AppendMessageToChannel(pmChannel.Id, message.Sender, message.Message);
                }

                // Incoming PMs always take focus. Our own echo scrolls an already visible PM tab,
                // switches to a tab it just created, and otherwise leaves the current tab alone.
                if (!isSentByMe)
                {
                    // Incoming (even if we initiated) → focus PM tab
                    SwitchToChannel(pmChannel.Id);
                    return;
                }

                if (isSentByMe && activeChannelId == pmChannel.Id)
                {
                    AutoScrollToBottomForActiveChannel();
                    return;
                }

                if (!pmExisted)
                {
                    SwitchToChannel(pmChannel.Id);
                    return;
                }
                // Else: our own message on pre-existing channel → stay on current channel
            }
            // Normal channel message path
            else
            {
                // Echoes of PMs this client sent without a recipient are recognised by
                // "sender:text". They are added to the PM tab once, compared case-sensitively
                // here, and the tracking entry is removed.
                string lookupKey = message.Sender + ":" + message.Message;
                if (recentPmMessages.TryGetValue(lookupKey, out var pmTarget))
                {
                    var pmChannel = GetOrCreatePMChannel(pmTarget);
                    if (pmChannel != null)
                    {
                        // Shown in its tab when it was sent
                        if (!channelMessages.TryGetValue(pmChannel.Id, out var shown) || !shown.Any(m => m.Text == $"{message.Sender}: {message.Message}"))
                            AppendMessageToChannel(pmChannel.Id, message.Sender, message.Message);
                        recentPmMessages.Remove(lookupKey);
                        return;
                    }
                }
                // Fallback normal
                AppendMessageToChannel(message.ChannelId, message.Sender, message.Message);
            }
        }
    }
}
