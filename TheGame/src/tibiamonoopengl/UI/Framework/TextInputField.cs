/*
 * Builds text from raw key presses rather than text input events. Each Update compares the
 * keyboard with the previous call's state and acts only on newly pressed letters, top-row digits,
 * space and backspace. Focus follows left clicks on Bounds, and Draw paints a translucent box with
 * the text, plus a trailing bar while focused. Update should run every frame even when unfocused,
 * since it also keeps the previous state current.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace tibiamonoopengl.UI.Framework
{
    /// <summary>A one-line text box typed from the keyboard state.</summary>
    public class TextInputField
    {
        private readonly Texture2D _pixel;
        private KeyboardState _previousKeyboard;
        private bool _hasFocus;

        public Rectangle Bounds { get; set; }
        public string Text { get; private set; } = string.Empty;

        public TextInputField(GraphicsDevice graphicsDevice, int x, int y, int width, int height)
        {
            Bounds = new Rectangle(x, y, width, height);
            _pixel = new Texture2D(graphicsDevice, 1, 1);
            _pixel.SetData(new[] { Color.White });
            // Captures the current state, so keys already held when the field is created aren't
            // typed on its first Update.
            _previousKeyboard = Keyboard.GetState();
        }

        public void SetFocus(bool focus)
        {
            _hasFocus = focus;
        }

        public void ClearText()
        {
            Text = string.Empty;
        }

        public void InsertText(string text)
        {
            // Null adds nothing, and text added here skips the numbersOnly and key filters.
            Text += text ?? string.Empty;
        }

        public void Update(GameTime gameTime, KeyboardState keyboardState, MouseState? mouseState, bool numbersOnly)
        {
            // Any left press decides focus: inside Bounds gains it and outside loses it, while a
            // null mouse state leaves focus as it was.
            if (mouseState.HasValue && mouseState.Value.LeftButton == ButtonState.Pressed)
                _hasFocus = Bounds.Contains(mouseState.Value.Position);

            if (_hasFocus)
            {
                // Shift affects only letter case; digits and space are the same either way.
                bool shift = keyboardState.IsKeyDown(Keys.LeftShift) || keyboardState.IsKeyDown(Keys.RightShift);
                foreach (Keys key in keyboardState.GetPressedKeys())
                {
                    // Only keys that went down since the last Update count, so holding a key types
                    // it once.
                    if (_previousKeyboard.IsKeyDown(key))
                        continue;
                    // Backspace on empty text does nothing. Letters come from the enum name, so
                    // Keys.Q gives "q", or "Q" with shift.
                    if (key == Keys.Back && Text.Length > 0)
                        Text = Text.Substring(0, Text.Length - 1);
                    else if (key >= Keys.D0 && key <= Keys.D9)
                        Text += (char)('0' + (key - Keys.D0));
                    else if (!numbersOnly && key >= Keys.A && key <= Keys.Z)
                        Text += shift ? key.ToString() : key.ToString().ToLowerInvariant();
                    else if (!numbersOnly && key == Keys.Space)
                        Text += " ";
                }
            }
            // Stored even without focus, so a key already held when focus arrives isn't typed.
            _previousKeyboard = keyboardState;
        }

        public void Draw(SpriteBatch spriteBatch, SpriteFont font)
        {
            spriteBatch.Draw(_pixel, Bounds, Color.Black * 0.6f);
            // A trailing bar marks focus.
            string shown = _hasFocus ? Text + "|" : Text;
            var size = font.MeasureString(shown);
            // 4 px in from the left and vertically centred in Bounds.
            spriteBatch.DrawString(font, shown, new Vector2(Bounds.X + 4, Bounds.Y + (Bounds.Height - size.Y) / 2), Color.White);
        }
    }
}
