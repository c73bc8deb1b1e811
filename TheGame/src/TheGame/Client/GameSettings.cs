/*
 * Holds the connection target, character name, key bindings, action-bar spell assignments and
 * mouse options for the client. Load reads the JSON file when it exists and otherwise returns
 * defaults. Save writes the current values back, indented. Json.NET builds the object with its
 * parameterless constructor, so the property initializers act as defaults for any value the file
 * leaves out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;

namespace TheGame.Client
{
    /// <summary>The player's settings, kept as JSON in the user's application-data folder.</summary>
    public class GameSettings
    {
        /// <summary>
        /// Computed on each access from the user's application-data folder plus a fixed subfolder
        /// and file name.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Alvatro", "settings.json");

        public string ServerHost { get; set; } = "127.0.0.1";
        public int ServerPort { get; set; } = 7171;
        public string CharacterName { get; set; } = "Alice";

        public Keys MoveUpKey { get; set; } = Keys.Up;
        public Keys MoveDownKey { get; set; } = Keys.Down;
        public Keys MoveLeftKey { get; set; } = Keys.Left;
        public Keys MoveRightKey { get; set; } = Keys.Right;
        public Keys MoveUpKeySecondary { get; set; } = Keys.W;
        public Keys MoveDownKeySecondary { get; set; } = Keys.S;
        public Keys MoveLeftKeySecondary { get; set; } = Keys.A;
        public Keys MoveRightKeySecondary { get; set; } = Keys.D;

        public Keys OpenSpellsHotkey { get; set; } = Keys.P;
        public Keys OpenInventoryHotkey { get; set; } = Keys.I;
        public Keys OpenEquipmentHotkey { get; set; } = Keys.C;
        public Keys OpenQuestLogHotkey { get; set; } = Keys.L;
        public Keys OpenFriendsListHotkey { get; set; } = Keys.O;

        public Keys ActionbarKey1 { get; set; } = Keys.D1;
        public Keys ActionbarKey2 { get; set; } = Keys.D2;
        public Keys ActionbarKey3 { get; set; } = Keys.D3;
        public Keys ActionbarKey4 { get; set; } = Keys.D4;
        public Keys ActionbarKey5 { get; set; } = Keys.D5;
        public Keys ActionbarKey6 { get; set; } = Keys.D6;
        public Keys ActionbarKey7 { get; set; } = Keys.D7;
        public Keys ActionbarKey8 { get; set; } = Keys.D8;
        public Keys ActionbarKey9 { get; set; } = Keys.D9;
        public Keys ActionbarKey10 { get; set; } = Keys.D0;
        /// <summary>
        /// ActionbarKey11 to ActionbarKey20 default to Keys.None. PlayerInput.IsNewKey rejects
        /// Keys.None, so these slots never fire until a key is bound.
        /// </summary>
        public Keys ActionbarKey11 { get; set; }
        public Keys ActionbarKey12 { get; set; }
        public Keys ActionbarKey13 { get; set; }
        public Keys ActionbarKey14 { get; set; }
        public Keys ActionbarKey15 { get; set; }
        public Keys ActionbarKey16 { get; set; }
        public Keys ActionbarKey17 { get; set; }
        public Keys ActionbarKey18 { get; set; }
        public Keys ActionbarKey19 { get; set; }
        public Keys ActionbarKey20 { get; set; }

        /// <summary>Action-bar slot (1-20) to spell name.</summary>
        public Dictionary<int, string> AssignedSpells { get; set; } = new Dictionary<int, string>();
        public bool MapClickEnabled { get; set; } = true;
        /// <summary>
        /// Holds "Left" or "Right". PlayerInput flips between the two and saves at once.
        /// </summary>
        public string LootButton { get; set; } = "Left";

        public static GameSettings Load()
        {
            if (!File.Exists(FilePath))
                return new GameSettings();
            // A null deserialization result also falls back to a fresh default instance.
            return JsonConvert.DeserializeObject<GameSettings>(File.ReadAllText(FilePath)) ?? new GameSettings();
        }

        public void Save()
        {
            // Creates the folder chain first, because WriteAllText does not create missing
            // folders.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
