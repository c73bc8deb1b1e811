/*
 * Draws several overlays of the game UI and keeps the client-side state behind them: item
 * tooltips, a fading system message, the party invite prompt, the pause menu and vocation
 * portraits. It also tracks per-spell cooldowns and two exhaust timers that CanStartSpellCast
 * checks before a cast. ShowPartyInvite, ClearPartyInvite and OnPartyInviteRevoked share the
 * invite fields, and DrawPartyInvite reads and expires them. ShowSystemMessage sets the message
 * fields, and DrawSystemMessageAboveActionBar fades them using _systemMessageDisplayTime, which it
 * reads but never advances. SetPartyRoster rebuilds PartyMembers under _partyMembersLock and
 * reuses earlier Creature objects through keys from BuildPartyMemberKey so known vitals survive.
 * Each draw method runs its own spriteBatch Begin/End pair, so it must be called while no other
 * batch is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using TheGame.Game;
using TheGame.GameFolder;
using TheGame.Protocol;
using Newtonsoft.Json;
using TheGame.Client;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace TheGame.UI
{
public partial class GameUI
{

/// <summary>
/// Builds a box with the item name on top, one row per nonzero stat and an optional weapon type
/// row; the width is the widest row plus padding on both sides.
/// </summary>
private void DrawNpcItemOptionTooltip(NpcItemOption item, Vector2 position)
{
    if (StandardFont == null)
        return;
    

    spriteBatch.Begin();

    // A null name becomes an empty string so MeasureString and DrawString always receive a string.
    string itemName = item.ItemName ?? "";
    List<string> statLines = new List<string>();

    // Only zero values are skipped, so negative stats still get a row.
    if (item.Attack != 0) statLines.Add($"Attack: {item.Attack}");
    if (item.Defense != 0) statLines.Add($"Defense: {item.Defense}");
    if (item.Armor != 0) statLines.Add($"Armor: {item.Armor}");

    if (item.Agility != 0) statLines.Add($"Agility: {item.Agility}");
    if (item.Spirit != 0) statLines.Add($"Spirit: {item.Spirit}");
    if (item.Intellect != 0) statLines.Add($"Intellect: {item.Intellect}");
    if (item.Strength != 0) statLines.Add($"Strength: {item.Strength}");
    if (item.Stamina != 0) statLines.Add($"Stamina: {item.Stamina}");
    if (item.Haste != 0) statLines.Add($"Haste: {item.Haste}");

    if (!string.IsNullOrWhiteSpace(item.WeaponType))
        statLines.Add($"Type: {item.WeaponType}");

    // Every row's height is taken from the name's measured height, both in the size calculation
    // and when advancing the text position.
    Vector2 nameSize = StandardFont.MeasureString(itemName);
    float maxWidth = nameSize.X;

    foreach (string line in statLines)
    {
        Vector2 size = StandardFont.MeasureString(line);
        if (size.X > maxWidth)
            maxWidth = size.X;
    }

    // Worked example: with padding 10, gap 5, a line height of 20 and two stat rows, the height is
    // 10 + 20 + 5 + 2*20 + 1*5 + 10 = 90; a widest row of 120 gives a width of 140.
    int padding = 10;
    float gap = padding / 2f;

    float tooltipWidth = maxWidth + padding * 2;

    float totalHeight = padding;
    totalHeight += nameSize.Y;

    // The gap after the name and the gaps between rows are added only when stats exist; n rows
    // have n-1 gaps between them.
    if (statLines.Count > 0)
    {
        totalHeight += gap;
        totalHeight += statLines.Count * nameSize.Y;
        totalHeight += (statLines.Count - 1) * gap;
    }

    totalHeight += padding;

    // Ceiling rounds the size up so fractional text widths are not cut off; the position is
    // truncated to whole pixels.
    Rectangle tooltipRect = new Rectangle(
        (int)position.X,
        (int)position.Y,
        (int)Math.Ceiling(tooltipWidth),
        (int)Math.Ceiling(totalHeight)
    );

    // A background texture of the box's exact size is created on each call and tinted to 80%
    // opaque black.
    var bg = CreateRectangleTexture(tooltipRect.Width, tooltipRect.Height, Color.Black * 0.8f);
    spriteBatch.Draw(bg, tooltipRect, Color.White);

    Vector2 textPos = position + new Vector2(padding, padding);

    spriteBatch.DrawString(
        StandardFont,
        itemName,
        textPos,
        Color.White
    );

    if (statLines.Count > 0)
    {
        // The first stat row starts one line plus one gap below the name, matching the height
        // computed above.
        textPos.Y += nameSize.Y + gap;

        for (int i = 0; i < statLines.Count; i++)
        {
            spriteBatch.DrawString(
                StandardFont,
                statLines[i],
                textPos,
                Color.LightGray
            );

            if (i < statLines.Count - 1)
                textPos.Y += nameSize.Y + gap;
        }
    }

    spriteBatch.End();
}

    public void ToggleFireBallIcon()
    {
        
        showFireBallIcon = !showFireBallIcon;
    }

    /// <summary>
    /// Keyed by spell name, and null or empty names are ignored. A new entry starts with remaining
    /// and total equal. An existing entry resets its remaining time but raises TotalMs only, so
    /// TotalMs holds the largest cooldown seen. Example: 5000 and then 3000 leaves RemainingMs 3000
    /// and TotalMs 5000. Unlike the exhaust timers, these values are not clamped.
    /// </summary>
    public void SetSpellCooldown(string spellName, int cooldownMs)
    {
        if (string.IsNullOrEmpty(spellName))
            return;

        if (!_spellCooldowns.TryGetValue(spellName, out var info))
        {
            info = new SpellCooldownInfo
            {
                RemainingMs = cooldownMs,
                TotalMs = cooldownMs
            };
            _spellCooldowns[spellName] = info;
        }
        else
        {
            info.RemainingMs = cooldownMs;
            if (cooldownMs > info.TotalMs)
                info.TotalMs = cooldownMs;
        }
    }

    /// <summary>
    /// A null argument leaves that timer unchanged, and values are clamped at zero, so -200 is
    /// stored as 0.
    /// </summary>
    public void SetSpellExhaust(int? offensiveExhaustMs, int? defensiveExhaustMs)
    {
        if (offensiveExhaustMs.HasValue)
            _offensiveExhaustRemainingMs = Math.Max(0, offensiveExhaustMs.Value);

        if (defensiveExhaustMs.HasValue)
            _defensiveExhaustRemainingMs = Math.Max(0, defensiveExhaustMs.Value);
    }

    /// <summary>
    /// Checks run in order: name, both exhaust timers, this spell's cooldown, then mana. Any
    /// positive exhaust blocks every spell, whatever its kind. A spell with no cooldown entry
    /// passes the cooldown check.
    /// </summary>
    public bool CanStartSpellCast(string spellName)
    {
        if (string.IsNullOrEmpty(spellName))
            return false;

        if (_offensiveExhaustRemainingMs > 0f || _defensiveExhaustRemainingMs > 0f)
            return false;

        if (_spellCooldowns.TryGetValue(spellName, out var info) && info.RemainingMs > 0f)
            return false;

        if (!HasEnoughManaForSpell(spellName))
            return false;

        return true;
    }

    /// <summary>
    /// A new message replaces the current one. Resetting the display time to zero restarts its
    /// fade, and a null color means white.
    /// </summary>
    public void ShowSystemMessage(string text, string color = null)
    {
        var parsedColor = ParseColor(color ?? "white");
        _currentSystemMessage = text;
        _currentSystemMessageColor = parsedColor;
        _systemMessageDisplayTime = 0f;
    }

    /// <summary>
    /// Matching ignores case, and both spellings of gray are accepted. Empty or unknown names give
    /// white.
    /// </summary>
    private Color ParseColor(string colorString)
    {
        if (string.IsNullOrEmpty(colorString))
            return Color.White;

        return colorString.ToLowerInvariant() switch
        {
            "white" => Color.White,
            "green" => Color.Green,
            "red" => Color.Red,
            "blue" => Color.Blue,
            "yellow" => Color.Yellow,
            "orange" => Color.Orange,
            "purple" => Color.Purple,
            "cyan" => Color.Cyan,
            "gray" or "grey" => Color.Gray,
            "black" => Color.Black,
            _ => Color.White
        };
    }

    /// <summary>
    /// Nothing is drawn when no message is set or a required resource is missing.
    /// </summary>
    private void DrawSystemMessageAboveActionBar(Vector2 panelPosition, int screenWidth, int screenHeight)
    {
        if (_currentSystemMessage == null || StandardFont == null || newuipanel == null || spriteBatch == null)
            return;

        spriteBatch.Begin(blendState: BlendState.AlphaBlend);

        Vector2 messageSize = StandardFont.MeasureString(_currentSystemMessage);
        Vector2 messagePosition;
        
        // Placement depends on the exact color value: red or green messages are centered on the
        // screen, and any other color is centered on the panel, 50 pixels below its top edge.
        if (_currentSystemMessageColor == Color.Red || _currentSystemMessageColor == Color.Green)
        {
            messagePosition = new Vector2(
                screenWidth / 2f - messageSize.X / 2f,
                screenHeight / 2f - messageSize.Y / 2f
            );
        }
        else
        {
            float messageY = panelPosition.Y + 50f;
            float actionBarCenterX = panelPosition.X + newuipanel.Width / 2f;
            messagePosition = new Vector2(
                actionBarCenterX - messageSize.X / 2f,
                messageY
            );
        }

        // Alpha stays at 1 for the first 4 units of display time and then falls linearly to 0 over
        // 1 more. Example: a display time of 4.5 gives alpha 0.5, and 6 clamps to 0.
        float fadeInDuration = 4.0f;
        float fadeOutDuration = 1.0f;
        float alpha = 1.0f;

        if (_systemMessageDisplayTime > fadeInDuration)
        {
            alpha = 1.0f - (_systemMessageDisplayTime - fadeInDuration) / fadeOutDuration;
            alpha = MathHelper.Clamp(alpha, 0f, 1f);
        }

        Color textColor = _currentSystemMessageColor * alpha;
        // The shadow is offset 2 pixels and scaled by the same alpha. It is stronger (70%) behind
        // the centered red or green messages than behind the others (50%).
        float shadowAlpha = (_currentSystemMessageColor == Color.Red || _currentSystemMessageColor == Color.Green) ? (alpha * 0.7f) : (alpha * 0.5f);

        spriteBatch.DrawString(
            StandardFont,
            _currentSystemMessage,
            messagePosition + new Vector2(2, 2),
            Color.Black * shadowAlpha
        );

        spriteBatch.DrawString(
            StandardFont,
            _currentSystemMessage,
            messagePosition,
            textColor
        );

        spriteBatch.End();
    }

    /// <summary>
    /// An invite is ignored while the local player is in a party and is not its leader. Otherwise
    /// it replaces any earlier invite, and resetting the display time makes DrawPartyInvite show it
    /// again for the full duration.
    /// </summary>
    public void ShowPartyInvite(string fromPlayer, int fromPlayerId, string partyId, string expiresAt)
    {
        if (PlayerHasActiveParty() && !IsPartyLeader())
            return;

        showPartyInvite = true;
        hasActivePartyInvite = true;
        partyInviteFromPlayer = fromPlayer;
        partyInviteFromPlayerId = fromPlayerId;
        partyInvitePartyId = partyId;
        partyInviteExpiresAt = expiresAt;
        partyInviteDisplayTime = 0f;
    }

    /// <summary>
    /// A revocation acts only if it names the local player as target (case-insensitive) and its
    /// sender matches the pending invite's sender; any other revocation is ignored. It checks
    /// hasActivePartyInvite rather than showPartyInvite, so it still applies after the prompt has
    /// timed out.
    /// </summary>
    public void OnPartyInviteRevoked(string fromPlayer, string toPlayer)
    {
        string localPlayerName = _networkManager?.contentLoader?._player?.Name;
        bool inviteIsForLocalPlayer = !string.IsNullOrWhiteSpace(localPlayerName) &&
            string.Equals(localPlayerName, toPlayer, StringComparison.OrdinalIgnoreCase);

        bool inviteMatchesCurrentPrompt = hasActivePartyInvite &&
            !string.IsNullOrWhiteSpace(partyInviteFromPlayer) &&
            string.Equals(partyInviteFromPlayer, fromPlayer, StringComparison.OrdinalIgnoreCase);

        if (!inviteIsForLocalPlayer || !inviteMatchesCurrentPrompt)
            return;

        ClearPartyInvite();
        ShowSystemMessage($"{fromPlayer} revoked the party invite.");
    }

    private void ClearPartyInvite()
    {
        showPartyInvite = false;
        hasActivePartyInvite = false;
        partyInviteFromPlayer = "";
        partyInviteFromPlayerId = 0;
        partyInvitePartyId = "";
        partyInviteExpiresAt = "";
        partyInviteDisplayTime = 0f;
    }

    /// <summary>
    /// The display time grows by the frame's elapsed seconds. Once it reaches
    /// PARTY_INVITE_DISPLAY_DURATION only the prompt is hidden: hasActivePartyInvite and the invite
    /// data remain set.
    /// </summary>
    private void DrawPartyInvite(GameTime gameTime)
    {
        if (!showPartyInvite)
            return;

        partyInviteDisplayTime += (float)gameTime.ElapsedGameTime.TotalSeconds;

        if (partyInviteDisplayTime >= PARTY_INVITE_DISPLAY_DURATION)
        {
            showPartyInvite = false;
            return;
        }

        var viewport = spriteBatch.GraphicsDevice.Viewport;
        int screenWidth = viewport.Width;
        int screenHeight = viewport.Height;

        string message = $"{partyInviteFromPlayer} has invited you to join their party!";
        var size = StandardFont.MeasureString(message);
        var position = new Vector2(
            (screenWidth - size.X) / 2,
            (screenHeight - size.Y) / 2
        );

        spriteBatch.Begin();
        spriteBatch.DrawString(
            StandardFont, 
            message, 
            position, 
            Color.Green, 
            0f, 
            Vector2.Zero, 
            0.75f, 
            SpriteEffects.None, 
            0f
        );
        spriteBatch.End();
    }

        /// <summary>
        /// Takes a keyed snapshot of the current members and empties the list. A null partyInfo
        /// leaves the player with no party: both ids null, an empty list, and received and sent
        /// invites cleared. Otherwise the list is rebuilt with the local player first, followed by
        /// each distinct roster member.
        /// </summary>
        public void SetPartyRoster(PartyInfo partyInfo, ContentLoader contentLoader)
        {
            CurrentPartyId = null;
            CurrentPartyLeaderId = null;

            Dictionary<string, Creature> existingMembersByKey;
            lock (_partyMembersLock)
            {
                // Keys are case-insensitive and must be unique among the current members, because
                // ToDictionary throws on a duplicate key. Members without a key are dropped from
                // the snapshot.
                existingMembersByKey = PartyMembers
                    .Select(existing => new { Key = BuildPartyMemberKey(existing), Member = existing })
                    .Where(x => x.Key != null)
                    .ToDictionary(x => x.Key, x => x.Member, StringComparer.OrdinalIgnoreCase);

                PartyMembers.Clear();
            }

            if (partyInfo == null)
            {
                ClearPartyInvite();
                ClearPendingSentPartyInvite(null, "set-party-roster-null");
                return;
            }

            ClearPartyInvite();
            // A sent invite is cleared once its target shows up in the roster.
            if (IsPendingInviteTargetNowPartyMember(partyInfo))
                ClearPendingSentPartyInvite(null, "set-party-roster-target-joined");

            CurrentPartyId = partyInfo.Id;
            CurrentPartyLeaderId = partyInfo.LeaderId;
            var members = partyInfo.Members ?? new List<PartyMemberInfo>();
            var addedIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Visible creatures are copied while the loader's lock is held, so the lookups below
            // run without holding it.
            List<Creature> nearbyCreatures = null;
            if (contentLoader != null)
            {
                lock (contentLoader.CreaturesLock)
                    nearbyCreatures = contentLoader.CurrentCreatures.ToList();
            }

            // The local player's previous party entry is reused when present and its vitals are
            // refreshed from the player. Its key is then removed so no other roster member can
            // take that object.
            if (contentLoader != null && contentLoader._player != null)
            {
                string selfKey = BuildPartyMemberKey(contentLoader._player.PlayerId, contentLoader._player.Name);
                Creature selfInPartyCreature;
                if (selfKey != null && existingMembersByKey.TryGetValue(selfKey, out var existingSelf))
                {
                    selfInPartyCreature = existingSelf;
                    // The id is reset to the player-id form even when the previous entry was found
                    // by name.
                    selfInPartyCreature.id = $"p{contentLoader._player.PlayerId}";
                }
                else
                {
                    selfInPartyCreature = new Creature
                    {
                        id = $"p{contentLoader._player.PlayerId}",
                        IsPlayer = true,
                        Location = new Location()
                    };
                }

                selfInPartyCreature.name = contentLoader._player.Name;
                selfInPartyCreature.HealthNow = contentLoader._player.Health;
                selfInPartyCreature.HealthMax = contentLoader._player.HealthMax;
                selfInPartyCreature.ManaNow = contentLoader._player.Mana;
                selfInPartyCreature.ManaMax = contentLoader._player.ManaMax;
                selfInPartyCreature.Vocation = contentLoader._player.Vocation;

                lock (_partyMembersLock)
                    PartyMembers.Add(selfInPartyCreature);

                if (selfKey != null)
                    existingMembersByKey.Remove(selfKey);
            }

            foreach (var member in members)
            {
                if (member == null)
                    continue;

                // The identity follows the same rule as BuildPartyMemberKey: "id:N" for a positive
                // id, otherwise the trimmed name. Entries with neither are skipped, and repeats
                // are dropped by the case-insensitive set, so a second entry with PlayerId 7 is
                // ignored.
                string memberIdentity;
                if (member.PlayerId > 0)
                {
                    memberIdentity = $"id:{member.PlayerId}";
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(member.Name))
                        continue;

                    memberIdentity = $"name:{member.Name.Trim()}";
                }

                if (!addedIdentities.Add(memberIdentity))
                    continue;

                // The local player was already added above and is recognised here by id or by
                // name.
                if (contentLoader != null
                    && contentLoader._player != null
                    && (member.PlayerId == contentLoader._player.PlayerId
                        || string.Equals(member.Name, contentLoader._player.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // A creature visible in the world is preferred, found by "p"+id first and then by
                // name. Failing that, the previous party object is reused, and as a last resort a
                // placeholder with zero vitals is created.
                Creature existingCreature = null;
                if (nearbyCreatures != null)
                {
                    if (member.PlayerId > 0)
                    {
                        string creatureId = $"p{member.PlayerId}";
                        existingCreature = nearbyCreatures.FirstOrDefault(c =>
                            string.Equals(c.id, creatureId, StringComparison.OrdinalIgnoreCase));
                    }

                    if (existingCreature == null && !string.IsNullOrWhiteSpace(member.Name))
                    {
                        existingCreature = nearbyCreatures.FirstOrDefault(c =>
                            string.Equals(c.name, member.Name, StringComparison.OrdinalIgnoreCase));
                    }
                }

                if (existingCreature == null)
                {
                    if (existingMembersByKey.TryGetValue(memberIdentity, out var previous))
                    {
                        existingCreature = previous;
                        existingMembersByKey.Remove(memberIdentity);
                    }
                    else
                    {
                        existingCreature = new Creature
                        {
                            id = member.PlayerId > 0 ? $"p{member.PlayerId}" : (member.Name ?? Guid.NewGuid().ToString()),
                            name = member.Name,
                            HealthNow = 0,
                            HealthMax = 0,
                            ManaNow = 0,
                            ManaMax = 0,
                            IsPlayer = true,
                            Location = new Location(),
                            VocationId = member.Vocation
                        };
                        existingCreature.Vocation = ConvertVocationIdToString(member.Vocation);
                    }
                }
                else
                {
                    // When a visible creature is used, only its missing vitals are filled in from
                    // the previous party entry, which is then consumed.
                    if (existingMembersByKey.TryGetValue(memberIdentity, out var previous))
                    {
                        MergePartyMemberVitals(existingCreature, previous);
                        existingMembersByKey.Remove(memberIdentity);
                    }
                }

                // Vocation is filled in only when missing. An unmapped id makes
                // ConvertVocationIdToString return null, so the field stays empty.
                if (existingCreature != null && string.IsNullOrWhiteSpace(existingCreature.Vocation) && member.Vocation >= 0)
                {
                    existingCreature.VocationId = member.Vocation;
                    existingCreature.Vocation = ConvertVocationIdToString(member.Vocation);
                }

                lock (_partyMembersLock)
                    PartyMembers.Add(existingCreature);
            }
        }

    /// <summary>
    /// Example: (12, "Bob") gives "id:12", (0, " Bob ") gives "name:Bob", and (0, "") gives null.
    /// </summary>
    private static string BuildPartyMemberKey(int playerId, string name)
    {
        if (playerId > 0)
            return $"id:{playerId}";

        if (!string.IsNullOrWhiteSpace(name))
            return $"name:{name.Trim()}";

        return null;
    }

    /// <summary>
    /// An id of "p12" gives "id:12". Any other nonblank id, including "p" followed by a non-number,
    /// gives "name:" plus the untrimmed id. A placeholder whose id is its name therefore maps back
    /// to the roster's name key when the name has no surrounding spaces. A blank id falls back to
    /// the creature's name.
    /// </summary>
    private static string BuildPartyMemberKey(Creature creature)
    {
        if (creature == null)
            return null;

        if (!string.IsNullOrWhiteSpace(creature.id))
        {
            if (creature.id.StartsWith("p", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(creature.id.Substring(1), out int playerId))
                    return $"id:{playerId}";
            }

            return $"name:{creature.id}";
        }

        return BuildPartyMemberKey(0, creature.name);
    }

    /// <summary>
    /// Only fills gaps: any target value that is already positive is kept. Example: a target at 0/0
    /// health and a source at 80/100 ends at HealthMax 100 and HealthNow 80. Current values are
    /// capped at the maximum, and mana is copied only once the target has a positive ManaMax.
    /// </summary>
    private static void MergePartyMemberVitals(Creature target, Creature source)
    {
        if (target == null || source == null)
            return;

        if (target.HealthMax <= 0 && source.HealthMax > 0)
            target.HealthMax = source.HealthMax;

        if (target.HealthNow <= 0 && source.HealthNow > 0)
            target.HealthNow = Math.Min(source.HealthNow, target.HealthMax > 0 ? target.HealthMax : source.HealthMax);

        if (target.ManaMax <= 0 && source.ManaMax > 0)
            target.ManaMax = source.ManaMax;

        if (target.ManaMax > 0 && target.ManaNow <= 0 && source.ManaNow > 0)
            target.ManaNow = Math.Min(source.ManaNow, target.ManaMax);
    }

    public void OnPartyCreated(string partyId)
    {
    }

    public void OnPartyChat(string from, string msg)
    {
    }

    /// <summary>
    /// The local player's entry is found by "p"+PlayerId or by name while the lock is held, and its
    /// vitals are written after the lock is released.
    /// </summary>
    private void UpdateCurrentPlayerInPartyList()
    {
        if (_networkManager?.contentLoader?._player == null) return;

        Creature currentPlayerInParty;
        lock (_partyMembersLock)
        {
            if (PartyMembers.Count == 0) return;

            currentPlayerInParty = PartyMembers.FirstOrDefault(member =>
                member.id == $"p{_networkManager.contentLoader._player.PlayerId}" ||
                string.Equals(member.name, _networkManager.contentLoader._player.Name, StringComparison.OrdinalIgnoreCase));
        }

        if (currentPlayerInParty != null)
        {
            currentPlayerInParty.HealthNow = _networkManager.contentLoader._player.Health;
            currentPlayerInParty.HealthMax = _networkManager.contentLoader._player.HealthMax;
            currentPlayerInParty.ManaNow = _networkManager.contentLoader._player.Mana;
            currentPlayerInParty.ManaMax = _networkManager.contentLoader._player.ManaMax;
        }
    }

    /// <summary>
    /// Six text-only buttons of 200x50 pixels, 10 pixels apart, form a 350-pixel block centered
    /// inside the background between 20-pixel top and bottom margins. Without a background texture,
    /// ContextUI's size is used for the layout.
    /// </summary>
    private void DrawMenu()
    {
        if (IsMenuOpen)
        {
            spriteBatch.Begin(blendState: BlendState.AlphaBlend);


            var viewport = spriteBatch.GraphicsDevice.Viewport;
            int screenWidth = viewport.Width;
            int screenHeight = viewport.Height;


            int texturedWidth = menuBackgroundTexture?.Width ?? ContextUI.Width;
            int texturedHeight = menuBackgroundTexture?.Height ?? ContextUI.Height;

            Vector2 basePos = new Vector2(
                (screenWidth - texturedWidth) / 2,
                (screenHeight - texturedHeight) / 2
            );

            if (menuBackgroundTexture != null)
            {
                spriteBatch.Draw(menuBackgroundTexture, basePos, Color.White);
            }


            int buttonWidth = 200;
            int buttonHeight = 50;
            int buttonSpacingY = 10;


            int topMargin = 20;
            // Example: with a background height of 500, the first button sits 20 + (500 - 40 -
            // 350) / 2 = 75 pixels below the background's top.
            int totalButtonsHeight = 6 * buttonHeight + 5 * buttonSpacingY;


            Vector2 menuPosition = new Vector2(
                basePos.X + (texturedWidth - buttonWidth) / 2,
                basePos.Y + topMargin + (texturedHeight - topMargin * 2 - totalButtonsHeight) / 2
            );

            // The hit rectangles are rebuilt on every draw in the same order as menuOptions, so
            // index i of the list is option i.
            menuButtonRectangles.Clear();


            string[] menuOptions = { "Hotkeys", "Keyboard Settings", "Graphics Options", "Mouse Settings", "Chat Options", "Logout" };

            for (int i = 0; i < menuOptions.Length; i++)
            {
                Rectangle buttonRect = new Rectangle(
                    (int)menuPosition.X,
                    (int)(menuPosition.Y + i * (buttonHeight + buttonSpacingY)),
                    buttonWidth,
                    buttonHeight
                );

                spriteBatch.DrawString(StandardFont, menuOptions[i],
                    new Vector2(buttonRect.X + 10, buttonRect.Y + 10), Color.White);

                menuButtonRectangles.Add(buttonRect);
            }

            spriteBatch.End();
        }
    }

    /// <summary>
    /// The vocation is resolved from VocationId first, then from the Vocation string (numeric
    /// strings are treated as ids), then from the player's own vocation when the creature is the
    /// local player. With no vocation, or an unknown one, the default portrait is returned, and the
    /// call throws if that default is not loaded. For a known vocation the male texture wins, then
    /// the vocation's profile texture, then the default. Those branches return null without
    /// throwing when all three are unset.
    /// </summary>
    public Texture2D LoadProfilePitcher(Creature creature)
    {
        if (creature == null)
        {
            return Prifilepitcher ?? throw new InvalidOperationException("Default profile picture not loaded");
        }

        string rawVocation = null;
        if (creature.VocationId.HasValue)
        {
            rawVocation = ConvertVocationIdToString(creature.VocationId.Value);
        }
        else if (!string.IsNullOrWhiteSpace(creature.Vocation))
        {
            if (int.TryParse(creature.Vocation, out int parsedVocation))
                rawVocation = ConvertVocationIdToString(parsedVocation);
            else
                rawVocation = creature.Vocation;
        }

        if (string.IsNullOrWhiteSpace(rawVocation))
        {
            var selfPlayer = _networkManager?.contentLoader?._player;
            if (selfPlayer != null)
            {
                // A creature counts as the local player if its IsSelf flag is set or its id equals
                // "p" plus the player's id.
                bool isSelfCreature = creature.IsSelf;
                if (!isSelfCreature && selfPlayer.PlayerId > 0)
                {
                    string selfCreatureId = $"p{selfPlayer.PlayerId}";
                    isSelfCreature = string.Equals(creature.id, selfCreatureId, StringComparison.OrdinalIgnoreCase);
                }

                if (isSelfCreature && !string.IsNullOrWhiteSpace(selfPlayer.Vocation))
                {
                    if (int.TryParse(selfPlayer.Vocation, out int selfVocationId))
                        rawVocation = ConvertVocationIdToString(selfVocationId);
                    else
                        rawVocation = selfPlayer.Vocation;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(rawVocation))
        {
            return Prifilepitcher ?? throw new InvalidOperationException("Default profile picture not loaded");
        }

        // Lowercasing lets both the capitalised names from ConvertVocationIdToString and free-form
        // strings match the cases below.
        string vocation = rawVocation.ToLowerInvariant();

        switch (vocation)
        {
            case "hunter":
                return MaleHunterTexture ?? Hunterprifilepitcher ?? Prifilepitcher;
            case "mage":
                return MaleMageTexture ?? Mageprifilepitcher ?? Prifilepitcher;
            case "warrior":
                return MaleWarriorTexture ?? Warriorprifilepitcher ?? Prifilepitcher;
            case "healer":
                return MaleHealerTexture ?? Healerprifilepitcher ?? Prifilepitcher;
            default:
                return Prifilepitcher ?? throw new InvalidOperationException("Default profile picture not loaded");
        }
    }

    /// <summary>
    /// Ids 0 and 4 both map to "Warrior", and any other id maps to null.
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
    /// Wraps the string in a temporary Creature without a VocationId, so resolution takes the
    /// string path and a numeric string is treated as a vocation id.
    /// </summary>
    public Texture2D LoadProfilePitcher(string vocation)
    {
        return LoadProfilePitcher(new Creature { Vocation = vocation });
    }
}
}
