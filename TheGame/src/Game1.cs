/*
 * Creates the client subsystems once graphics are ready, wires them to each other through
 * constructor arguments and later assignments, and then drives them every frame. Update first
 * keeps the connection alive. It then applies queued network work and tile changes, and only after
 * that gives one keyboard and mouse snapshot to the UI and input handlers and advances the
 * effects. Draw paints the world, then the UI windows, then chat, and last the popups, so each
 * later layer covers the earlier ones. The viewport and scale sit in static fields for code that
 * turns mouse positions into world tiles.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using TheGame.Client;
using TheGame.Network;
using TheGame.Protocol;
using TheGame.UI;
using TheGame.UI.Framework;

namespace TheGame
{
    /// <summary>The game window: builds the client's parts, keeps the session connected and runs the main loop.</summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Viewport bounds, set in LoadContent. PlayerInput reads this field and scaleFactor to map
        /// mouse positions to world tiles and interaction areas.
        /// </summary>
        public static Rectangle _frameArea;
        public static float scaleFactor = 1f;

        /// <summary>
        /// Minimum game time between connection attempts. An attempt at 5000 ms blocks the next one
        /// until 7000 ms.
        /// </summary>
        private const double ReconnectDelayMs = 2000;

        private readonly GraphicsDeviceManager _graphics;
        private SpriteBatch _spriteBatch;
        internal ContentLoader contentLoader;
        internal NetworkManager networkManager;
        internal GameSettings settings;
        internal PlayerInput playerInput;
        internal GameUI gameUI;
        internal ChatUI chatUI;
        internal AnimationManager animationManager;
        internal CreatureHealthTracker healthTracker;
        internal Renderer renderer;
        /// <summary>
        /// Starts completed, and _nextConnectMs starts at 0, so the first Update can try to connect
        /// at once.
        /// </summary>
        private Task _connecting = Task.CompletedTask;
        private double _nextConnectMs;

        public Game1()
        {
            _graphics = new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = 1920,
                PreferredBackBufferHeight = 1080
            };
            // Rooted at the executable's folder, so content loads whatever the working directory
            // is.
            Content.RootDirectory = Path.Combine(AppContext.BaseDirectory, "Content");
            IsMouseVisible = true;
            Window.Title = "Alvatro";
        }

        protected override void LoadContent()
        {
            _spriteBatch = new SpriteBatch(GraphicsDevice);
            _frameArea = GraphicsDevice.Viewport.Bounds;
            string dataFolder = Path.Combine(AppContext.BaseDirectory, "Data");
            // Built first because NetworkManager takes it in its constructor. Both sprite data
            // files come from the Data folder next to the executable.
            contentLoader = new ContentLoader(GraphicsDevice, Path.Combine(dataFolder, "Tibia.dat"), Path.Combine(dataFolder, "Tibia.spr"));
            networkManager = new NetworkManager(contentLoader);
            settings = GameSettings.Load();
            var font = Content.Load<SpriteFont>("StandardFont");
            // Settings must be loaded before this call, because GameUI and PlayerInput receive the
            // same instance.
            gameUI = new GameUI(Content, GraphicsDevice, networkManager, font, settings, null, this);
            chatUI = new ChatUI(GraphicsDevice, font, Content, networkManager, Window);
            // GameUI and ChatUI each need the other, so this link is set after both exist.
            // PlayerInput, built next, goes back into GameUI the same way.
            gameUI.SetChatUI(chatUI);
            playerInput = new PlayerInput(new PlayerActions(networkManager, gameUI), networkManager, settings, gameUI, chatUI);
            gameUI.SetPlayerInput(playerInput);
            animationManager = new AnimationManager(contentLoader, GraphicsDevice, _spriteBatch);
            healthTracker = new CreatureHealthTracker();
            renderer = new Renderer(GraphicsDevice, contentLoader, animationManager, healthTracker, font);
            // These back-references are assigned after construction because the loader and network
            // manager were created before the renderer, tracker, UI and animations.
            contentLoader.Renderer = renderer;
            networkManager.healthTracker = healthTracker;
            networkManager.gameUI = gameUI;
            networkManager.animationManager = animationManager;
        }

        /// <summary>Connects to the settings' server when the session has ended, then sends the login once.</summary>
        private void KeepSession(GameTime gameTime)
        {
            if (!networkManager.IsConnected)
            {
                // Waits while an attempt is still running or while the delay since the last
                // attempt has not passed.
                if (!_connecting.IsCompleted || gameTime.TotalGameTime.TotalMilliseconds < _nextConnectMs)
                    return;
                // The next allowed time is fixed before connecting, so a failed attempt is retried
                // no sooner than ReconnectDelayMs later.
                _nextConnectMs = gameTime.TotalGameTime.TotalMilliseconds + ReconnectDelayMs;
                networkManager.Cleanup();
                _connecting = networkManager.ConnectAsync(settings.ServerHost, settings.ServerPort);
            }
            else if (!networkManager.loginRequestSent)
            {
                // The flag is set before the send so later frames do not queue a second login. The
                // send itself is not awaited.
                networkManager.loginRequestSent = true;
                _ = networkManager.SendMessageAsync(JsonConvert.SerializeObject(new { command = "login", name = settings.CharacterName }));
            }
        }

        protected override void Update(GameTime gameTime)
        {
            // Network results and tile changes are applied before input, so keys and clicks act on
            // this frame's map.
            KeepSession(gameTime);
            networkManager.ProcessPendingActions();
            contentLoader.ApplyPendingTileUpdates();
            contentLoader.ProcessTileDecays();

            // One snapshot per frame, shared by the UI and input handlers so they agree on what is
            // pressed.
            var keyboard = Keyboard.GetState();
            var mouse = Mouse.GetState();
            gameUI.Update(gameTime);
            gameUI.UpdateDrag(mouse);
            playerInput.Update(gameTime, keyboard, mouse);
            // Runs after PlayerInput.Update, so a chatActive value just set by Enter reaches chat
            // in the same frame.
            chatUI.HandleInput(keyboard, mouse, gameTime, PlayerInput.chatActive, _spriteBatch);
            animationManager.UpdateMagicEffects(gameTime);
            animationManager.UpdateProjectiles(gameTime);
            healthTracker.UpdateTime(gameTime);
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // Drawn back to front: world, UI windows, chat, then popups and confirmations on top.
            GraphicsDevice.Clear(Color.Black);
            renderer.Draw(gameTime);

            gameUI.Draw(gameTime);
            gameUI.DrawLetterTexture(gameTime);
            gameUI.DrawLoot(networkManager, gameTime);
            gameUI.DrawEquipmentWindow(gameTime);
            gameUI.DrawBackpacks(gameTime);
            gameUI.DrawBackpackWindow(gameTime);

            // The mouse is read again here only to choose chat's hover and pressed looks for the
            // scroll handle and submit button.
            var mouse = Mouse.GetState();
            bool submitHover = chatUI.IsMouseOverSubmitButton(mouse);
            bool leftPressed = mouse.LeftButton == ButtonState.Pressed;
            chatUI.Draw(_spriteBatch, PlayerInput.chatActive, leftPressed && chatUI.IsMouseOverScrollHandler(mouse), submitHover, submitHover && leftPressed);

            gameUI.DrawPopupwindow();
            gameUI.DrawQuestRemoveConfirmation();
            gameUI.DrawFriendRemoveConfirmation();
            base.Draw(gameTime);
        }
    }
}
