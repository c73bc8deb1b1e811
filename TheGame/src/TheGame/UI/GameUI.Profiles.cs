/*
 * Draws the profile HUD: a column of party frames on the left and a popup for the selected
 * creature, centred near the top, with that creature's current target drawn below it at half
 * scale. Each frame shows an avatar, a name, an optional level and two bars. The top bar is
 * health. The bottom bar is mana, or experience for pets. The party list is copied under
 * `_partyMembersLock` before drawing, so the lock is not held while the frames are drawn.
 * `DrawPartyPanel` and `DrawCreatureProfilePopup` call Begin and End on the SpriteBatch
 * themselves. The single-profile helpers need a batch that the caller has already begun. The file
 * also declares small nested types for backpack windows, buffs, spell cooldowns, alignment and
 * items.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using TheGame.Game;
using TheGame.GameFolder;
using TheGame.Protocol;
using TheGame.UI;

namespace TheGame.UI
{
    /// <summary>
    /// Handles various user interface components and interactions in
    /// a game, such as chat, buttons, framed boxes, context menus, input boxes, inventory, containers,
    /// merchant windows, trade, effects, and overlays like level up effects, item generation animations,
    /// and messages.
    /// </summary>
    public partial class GameUI
    {
        /// <summary>
        /// Draws one frame per party member, stacked downward from (20, 80). It returns before
        /// `sb.Begin` when the party is empty, so no empty batch is opened.
        /// </summary>
        public void DrawPartyPanel(SpriteBatch sb)
        {
            List<Creature> members;
            // Snapshots the list under the lock so that a change to `PartyMembers` during drawing
            // cannot break the foreach below.
            lock (_partyMembersLock)
            {
                if (PartyMembers.Count == 0) return;
                members = PartyMembers.ToList();
            }

            Vector2 pos = new(20, 80); // Initial position

            // Vertical stride between frames is the frame height plus 12 px of gap. For example, a
            // 90 px frame places members at Y = 80, 182, 284.
            int profileHeight = ProfileFrame.Height + 12;

            sb.Begin(SpriteSortMode.Deferred);

            foreach (var member in members)
            {
                int nameMarginX = 80;
                int nameMarginY = -20;
                Vector2 namePosition = pos + new Vector2(nameMarginX, nameMarginY);
                // Prefers the creature the content loader currently knows by this id and falls
                // back to the party entry. When the loaded creature has no vocation data, it takes
                // the value from the party entry before the avatar texture is chosen.
                Creature memberToDraw = _networkManager.contentLoader.GetCreature(member.id);
                if (memberToDraw == null)
                {
                    memberToDraw = member;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(memberToDraw.Vocation) && !string.IsNullOrWhiteSpace(member.Vocation))
                    {
                        memberToDraw.Vocation = member.Vocation;
                    }

                    if (!memberToDraw.VocationId.HasValue && member.VocationId.HasValue)
                    {
                        memberToDraw.VocationId = member.VocationId;
                    }
                }
                Texture2D avatarTexture = LoadProfilePitcher(memberToDraw);
                // The avatar is drawn before the frame. With Deferred sorting, draws are rendered
                // in call order, so the frame overlays the avatar's edges.
                Rectangle avatarRect = new Rectangle((int)pos.X + 6, (int)pos.Y + 4, 64, 64);
                sb.Draw(avatarTexture, avatarRect, Color.White);

                sb.Draw(ProfileFrame, pos, Color.White);
                // The name sits at pos + (80, −20), above the top edge of the frame. The level
                // text below lands at pos + (60, 40).
                sb.DrawString(StandardFont, member.name, namePosition, Color.Yellow);
                if (member.Level == 0) // PARTY MEMBERS DON'T HAVE LEVEL STATS, SO THE PLAYER'S LEVEL IS DRAWN.
                    sb.DrawString(smallFont, $"{_networkManager.contentLoader._player.Level.Value}", namePosition + new Vector2(-20, 60), Color.White);
                else
                    sb.DrawString(smallFont, $"{member.Level}", namePosition + new Vector2(-20, 60), Color.White);

                const int healthMarginX = 80;
                const int healthMarginY = 10;
                // Bar width follows the frame width. A 300 px frame gives 200 px bars, and the
                // fill can reach 198 px because of the 1 px inset on each side.
                int barWidth = ProfileFrame.Width - 100;
                int barHeight = 10;
                int progressHeight = 10;
                int spacing = 5;

                // Treats `HealthPercent` as a 0–100 value. At 50 the ratio is 0.5, so the fill is
                // (int)(198 × 0.5) = 99 px.
                float healthWidth = member.HealthPercent / 100f;

                Rectangle barRect = new((int)pos.X + healthMarginX, (int)pos.Y + healthMarginY, barWidth, barHeight);
                Rectangle progressRect = new(barRect.X + 1, barRect.Y + 1, (int)((barWidth - 2) * healthWidth), progressHeight);
                sb.Draw(whitePixel, barRect, Color.Black * 0.5f); // background
                sb.Draw(whitePixel, progressRect, Color.DarkRed); // foreground

                // `Math.Max(1, ...)` keeps the division away from zero when `ManaMax` is 0. For
                // example, 30 / 120 gives 0.25, so the fill is (int)(198 × 0.25) = 49 px.
                float manaRatio = (float)member.ManaNow / Math.Max(1, member.ManaMax);
                // The mana bar starts `barHeight + spacing` = 15 px below the top of the health
                // bar.
                Rectangle manaBarRect = new(barRect.X, barRect.Y + barHeight + spacing, barWidth, barHeight);
                Rectangle manaProgressRect = new(manaBarRect.X + 1, manaBarRect.Y + 1, (int)((barWidth - 2) * manaRatio), progressHeight);
                sb.Draw(whitePixel, manaBarRect, Color.Black * 0.5f);
                sb.Draw(whitePixel, manaProgressRect, Color.DarkBlue);

                // Increase pos.Y before next iteration
                pos.Y += profileHeight;

            }
            // Ends the batch this method began. After the early return above, no batch has been
            // started.
            sb.End();
        }

        /// <summary>Highlighted enemy target shown centered below the self profile while info is open.</summary>
        private Creature GetTargetOfCreature(Creature creature)
        {
            // Resolves a creature's `Target` to a creature the loader currently holds, or returns
            // null. It returns null when there is no target, no loader or no creature list.
            if (creature?.Target == null) return null;

            ContentLoader cl = _networkManager?.contentLoader;
            if (cl?.CurrentCreatures == null) return null;

            Target t = creature.Target;

            // 1) Target by entity id: players p+id, monsters c+id.
            if (t.PlayerId != 0)
            {
                // Tries the "p" prefix before "c". When a player and a monster share the same
                // number, the player wins.
                Creature byPlayerId = cl.GetCreature($"p{t.PlayerId}");
                if (byPlayerId != null) return byPlayerId;

                Creature byCreatureId = cl.GetCreature($"c{t.PlayerId}");
                if (byCreatureId != null) return byCreatureId;
            }

            // 2) Back-compat: old/alternate targetId as direct world position.
            if (t.Position != null)
            {
                // Position match needs equal X, Y and Z. If several creatures stand on the same
                // tile, the first one in `CurrentCreatures` order is returned.
                Creature byPosition = cl.CurrentCreatures.FirstOrDefault(c =>
                    c.Location != null &&
                    c.Location.X == t.Position.X &&
                    c.Location.Y == t.Position.Y &&
                    c.Location.Z == t.Position.Z);
                if (byPosition != null) return byPosition;
            }

            return null;
        }

        private bool IsLocalPlayerCreature(Creature creature)
        {
            // Uses the content loader's check when a loader exists. Only without a loader does it
            // fall back to the creature's own `IsSelf` flag.
            ContentLoader cl = _networkManager?.contentLoader;
            if (cl != null)
                return cl.IsLocalPlayerCreature(creature);
            return creature?.IsSelf == true;
        }

        /// <summary>Local player uses <see cref="GameFolder.PlayerData"/>; others use creature stats (mana only if present in packets).</summary>
        private void GetProfileMana(Creature creature, out int manaNow, out int manaMax)
        {
            // Mana sources are tried in order: local player data, then the creature's own fields
            // (only while in a party and `ManaMax` > 0), then the matching party-list entry. The
            // first that applies wins.
            if (IsLocalPlayerCreature(creature))
            {
                var p = _networkManager.contentLoader._player;
                manaNow = p.Mana;
                manaMax = p.ManaMax;
                return;
            }

            // A `ManaMax` of 0 is read as "no mana received", so the lookup moves on instead of
            // showing an empty bar from stale fields.
            if (!string.IsNullOrEmpty(CurrentPartyId) && creature.ManaMax > 0)
            {
                manaNow = creature.ManaNow;
                manaMax = creature.ManaMax;
                return;
            }

            if (!string.IsNullOrEmpty(CurrentPartyId))
            {
                Creature member = null;
                // The id match ignores case and skips null entries. The lock guards against the
                // party list changing while it is searched.
                lock (_partyMembersLock)
                    member = PartyMembers.FirstOrDefault(m => m != null && string.Equals(m.id, creature.id, StringComparison.OrdinalIgnoreCase));
                if (member != null && member.ManaMax > 0)
                {
                    manaNow = member.ManaNow;
                    manaMax = member.ManaMax;
                    return;
                }
            }

            // Reporting 0/0 tells callers to draw an empty mana bar. They check `manaMax > 0`
            // before dividing.
            manaNow = 0;
            manaMax = 0;
        }

        /// <summary>
        /// Draws one full-size profile at `pos` inside the caller's open batch. It draws nothing if
        /// `ProfileFrame` is not loaded.
        /// </summary>
        private void DrawSingleCreatureProfile(SpriteBatch sb, Creature creature, Vector2 pos)
        {
            if (ProfileFrame == null) return;

            const int nameMarginX = 20;
            const int nameMarginY = 10;
            Vector2 textPos = pos + new Vector2(nameMarginX, nameMarginY);

            // Draw avatar
            Texture2D avatarTexture = LoadProfilePitcher(creature);
            // The avatar goes on the right because the frame below is drawn rotated by π around
            // its centre. Placing it at pos + half-size with a half-size origin keeps its top-left
            // at `pos`, mirroring the party-panel layout.
            Rectangle avatarRect = new((int)pos.X + ProfileFrame.Width - 70, (int)pos.Y + 8, 64, 64);
            sb.Draw(avatarTexture, avatarRect, Color.White);

            // Draw frame
            sb.Draw(ProfileFrame,pos + new Vector2(ProfileFrame.Width / 2f, ProfileFrame.Height / 2f),null,Color.White,MathF.PI,new Vector2(ProfileFrame.Width / 2f, ProfileFrame.Height / 2f),1f,SpriteEffects.None,0f);

            // Draw name and level
            sb.DrawString(StandardFont, creature.name ?? "?", textPos, Color.Yellow);
            if (creature.Level > 0 && smallFont != null)
            {
                // The level Y is absolute, `LineSpacing + 40`, and does not follow `pos.Y`. X is
                // 3% to the right of the avatar's left edge.
                Vector2 levelPosition = new Vector2((avatarRect.Location.X * 1.03f), smallFont.LineSpacing+40);
                sb.DrawString(smallFont, " " + creature.Level.ToString(), levelPosition, Color.White);
            }

            // Bar dimensions based on frame width
            const int barMarginX = 20;
            // Bars start 20 px in from the left and 45 px down, below the name line.
            const int barMarginY = 45;
            int barWidth = ProfileFrame.Width - 100;
            const int barHeight = 10;
            const int progressHeight = 10;
            const int spacing = 5;

            float healthRatio = creature.HealthPercent / 100f;
            Rectangle hpBarRect = new((int)pos.X + barMarginX, (int)pos.Y + barMarginY, barWidth, barHeight);
            Rectangle hpProgressRect = new(hpBarRect.X + 1, hpBarRect.Y + 1, (int)((barWidth - 2) * healthRatio), progressHeight);
            sb.Draw(whitePixel, hpBarRect, Color.Black * 0.5f);
            sb.Draw(whitePixel, hpProgressRect, Color.DarkRed);

            GetProfileMana(creature, out int showMana, out int showManaMax);
            // Mana is fetched for every creature, but pets use the second bar for experience
            // instead.
            if (creature.IsPet)
            {
                // The experience ratio is clamped to 0–1, so values outside 0–100 cannot draw past
                // the bar.
                float xpRatio = MathHelper.Clamp(creature.ExperiencePercent / 100f, 0f, 1f);
                Rectangle xpBarRect = new(hpBarRect.X, hpBarRect.Y + barHeight + spacing, barWidth, barHeight);
                Rectangle xpProgressRect = new(xpBarRect.X + 1, xpBarRect.Y + 1, (int)((barWidth - 2) * xpRatio), progressHeight);
                sb.Draw(whitePixel, xpBarRect, Color.Black * 0.5f);
                sb.Draw(whitePixel, xpProgressRect, Color.Goldenrod);
            }
            else
            {
                // When `showManaMax` is 0, the ratio is 0 and the bar shows only its background.
                float manaRatio = showManaMax > 0 ? (float)showMana / showManaMax : 0f;
                Rectangle manaBarRect = new Rectangle(hpBarRect.X, hpBarRect.Y + barHeight + spacing, barWidth, barHeight);
                Rectangle manaProgressRect = new Rectangle(manaBarRect.X + 1, manaBarRect.Y + 1, (int)((barWidth - 2) * manaRatio), progressHeight);
                sb.Draw(whitePixel, manaBarRect, Color.Black * 0.5f);
                sb.Draw(whitePixel, manaProgressRect, Color.DarkBlue);
            }
        }

        /// <summary>Same layout as <see cref="DrawSingleCreatureProfile"/> but scaled (e.g. target under self profile).</summary>
        private void DrawSingleCreatureProfileScaled(SpriteBatch sb, Creature creature, Vector2 pos, float scale)
        {
            // Uses the party-panel layout (avatar on the left, frame not rotated) rather than the
            // popup's mirrored one. A scale of zero or less draws nothing.
            if (ProfileFrame == null || scale <= 0f) return;

            const int nameMarginX = 80;
            const int nameMarginY = -20;
            const int barMarginX = 80;
            const int barMarginY = 10;
            int barWidth = ProfileFrame.Width - 100;
            const int barHeight = 10;
            const int progressHeight = 10;
            const int spacing = 5;

            // Frame and avatar sizes are scaled and truncated. At 0.5, a 300 px-wide frame becomes
            // 150 px and the avatar becomes 32 px, inset (3, 2).
            int w = (int)(ProfileFrame.Width * scale);
            int h = (int)(ProfileFrame.Height * scale);
            int avatarInset = (int)(6f * scale);
            int avatarTopInset = (int)(4f * scale);
            int avatarSize = (int)(64f * scale);

            Texture2D avatarTexture = LoadProfilePitcher(creature);
            Rectangle avatarRect = new((int)pos.X + avatarInset, (int)pos.Y + avatarTopInset, avatarSize, avatarSize);
            Rectangle frameRect = new((int)pos.X, (int)pos.Y, w, h);
            sb.Draw(avatarTexture, avatarRect, Color.White);
            sb.Draw(ProfileFrame, frameRect, Color.White);

            Vector2 textPos = pos + new Vector2(nameMarginX * scale, nameMarginY * scale);
            if (smallFont != null)
                sb.DrawString(smallFont, creature.name ?? "?", textPos, Color.Yellow);
            if (creature.Level > 0 && smallFont != null)
            {
                // Only the X offset of the level text is scaled. The vertical offset `LineSpacing
                // + 8` stays in unscaled pixels.
                Vector2 lvlPos = textPos + new Vector2(-40f * scale, smallFont.LineSpacing + 8f);
                sb.DrawString(smallFont, " " + creature.Level.ToString(), lvlPos, Color.White);
            }

            // Bar metrics are truncated after scaling. At 0.5, bars are 5 px high with a 2 px gap,
            // because 5 × 0.5 = 2.5 truncates to 2.
            int bw = (int)(barWidth * scale);
            int barH = (int)(barHeight * scale);
            int progH = (int)(progressHeight * scale);
            int sp = (int)(spacing * scale);

            float healthRatio = creature.HealthPercent / 100f;
            Rectangle hpBarRect = new((int)pos.X + (int)(barMarginX * scale), (int)pos.Y + (int)(barMarginY * scale), bw, barH);
            // The 1 px inset of the fill is not scaled, so it stays one pixel at any scale.
            Rectangle hpProgressRect = new(hpBarRect.X + 1, hpBarRect.Y + 1, (int)((bw - 2) * healthRatio), progH);
            sb.Draw(whitePixel, hpBarRect, Color.Black * 0.5f);
            sb.Draw(whitePixel, hpProgressRect, Color.DarkRed);

            GetProfileMana(creature, out int showMana, out int showManaMax);
            float manaRatio = showManaMax > 0 ? (float)showMana / showManaMax : 0f;
            Rectangle manaBarRect = new(hpBarRect.X, hpBarRect.Y + barH + sp, bw, barH);
            Rectangle manaProgressRect = new(manaBarRect.X + 1, manaBarRect.Y + 1, (int)((bw - 2) * manaRatio), progH);
            sb.Draw(whitePixel, manaBarRect, Color.Black * 0.5f);
            sb.Draw(whitePixel, manaProgressRect, Color.DarkBlue);
        }

        private static readonly string[] FriendIconIds = { "noto--chicken", "noto--crescent-moon", "noto--drop-of-blood", "noto--eyes", "noto--heart-suit" };

        private static readonly string[] FriendContextOptions = { "Edit", "Remove" };

        /// <summary>
        /// Draws the popup for `SelectedCreatureForProfile` in its own batch. It clears the
        /// selection and returns when the creature has left the list or died.
        /// </summary>
        public void DrawCreatureProfilePopup(SpriteBatch sb)
        {
            if (SelectedCreatureForProfile == null || ProfileFrame == null) return;
            // Hide popup when creature has disappeared or died
            List<Creature> current = _networkManager?.contentLoader?.CurrentCreatures;
            // The creature must be found by id, not be null and not be dead. Without this check
            // the popup would keep showing a creature that is gone.
            if (current == null || !current.Any(c => c != null && !c.IsDead && c.id == SelectedCreatureForProfile.id))
            {
                SelectedCreatureForProfile = null;
                return;
            }
            Viewport vp = sb.GraphicsDevice.Viewport;
            // The popup is horizontally centred on the viewport, 20 px from the top.
            float x = (vp.Width - ProfileFrame.Width) / 2f;
            float y = 20f;
            Vector2 pos = new Vector2(x, y);

            sb.Begin(SpriteSortMode.Deferred);
            // Draws from the live list entry with the same id, so the stats are current rather
            // than those saved when the creature was selected.
            Creature hudSource = current?.FirstOrDefault(c => c != null && c.id == SelectedCreatureForProfile.id)
                ?? SelectedCreatureForProfile;
            var selfCreatureForProfile = hudSource;
            DrawSingleCreatureProfile(sb, selfCreatureForProfile, pos);

            // Hunter's mark icon below the profile when the creature is marked.
            if (selfCreatureForProfile?.huntersMark == true || SelectedCreatureForProfile.huntersMark)
            {
                // The hunter's mark icon is 24×24, placed 5 px below the frame. For a 300 px
                // frame, iconX = x + (300 − 24) / 8 = x + 34.5, which truncates when cast.
                Texture2D markTex = GetHuntersMarkWorldIcon();
                if (markTex != null)
                {
                    float iconX = x + (ProfileFrame.Width  - 24f) / 8f;
                    float iconY = y + ProfileFrame.Height + 5f;
                    sb.Draw(markTex,new Rectangle((int)iconX, (int)iconY, 24, 24),Color.White);
                }
            }

            // The target is resolved from the stored selection, not from the live `hudSource`
            // entry.
            Creature targetToDraw = GetTargetOfCreature(SelectedCreatureForProfile);
            if (targetToDraw != null && smallFont != null)
            {
                // Below health/mana block; slightly smaller than self frame
                int selfBlockHeight = ProfileFrame.Height - 30;
                // Target Y = 20 + (frame height − 30) + 30. For example, a 90 px frame places the
                // target at Y = 110.
                float gapY = 30f;
                float targetY = y + selfBlockHeight + gapY;
                // The half-width matches the 0.5 scale, so `targetX` centres the scaled frame on
                // the viewport.
                float targetW = ProfileFrame.Width * 0.5f;
                float targetX = (vp.Width - targetW) / 2f;
                const float scale = 0.50f;
                DrawSingleCreatureProfileScaled(sb, targetToDraw, new Vector2(targetX, targetY), scale);
            }

            sb.End();
        }

        private static bool DrawOpenFramebool = false;
        /// <summary>Rasterizer for chat viewport clip; same instance every frame (no GC). Disabled scissor uses GraphicsDevice default.</summary>
        private static readonly RasterizerState ScissorOn = new RasterizerState { ScissorTestEnable = true };

        /// <summary>One open backpack window: container window with its own regular bp position and XY resize.</summary>
        private sealed class OpenBackpackWindow
        {
            /// <summary>
            /// Identifies which backpack this window shows.
            /// </summary>
            public int BackpackIndex;
            /// <summary>Top-left of the window (floating that doesn't move when the source regular bp moves).</summary>
            public Vector2 Position;
            public bool PositionInitialized;
            /// <summary>Bounds of the window (title + slot grid), set each frame for hit-testing.</summary>
            public Rectangle WindowRect;
            /// <summary>Close icon rect, set each frame.</summary>
            public Rectangle CloseIconRect;
            /// <summary>Item rects for hit-testing.</summary>
            public List<(Rectangle rect, InventoryItem item)> ItemRectangles = new List<(Rectangle, InventoryItem)>();
        }

        private class ActiveBuff
        {
            public int Id;                          // SpellPanelId
            public string SpellName;               // Name from the spell panel/icon fallback
            public string Description;             // The description displayed below the icon
            public Texture2D Icon;                 // 24×24 icon from the spell sheet
            public DateTime ExpiresAtUtc;          // Wall-clock time when the buff expires
            public int DurationMs;                 // Duration in milliseconds as set by the server
            public Rectangle IconRect;             // Hit rectangle of the drawn icon in the status bar
        }

        /// <summary>Per-spell cooldown state stored in the cooldown dictionary.</summary>
        private class SpellCooldownInfo
        {
            /// <summary>
            /// Cooldown time left, in milliseconds, in the same units as `TotalMs`.
            /// </summary>
            public float RemainingMs { get; set; }
            public float TotalMs { get; set; }
        }

        /// <summary>
        /// Placement modes for drawing. `Custom` uses the given coordinates as the draw position
        /// unchanged.
        /// </summary>
        public enum Alignment
        {
            TopLeft,
            Center,
            /// <summary>Sprite draw <c>position</c> is exactly (X,Y).</summary>
            Custom
        }

        /// <summary>
        /// Minimal read-only item view: id, display name and stack count.
        /// </summary>
        public interface IItem
        {
            int Id { get; }
            string Name { get; }
            int Count { get; }
        }
    }
}
