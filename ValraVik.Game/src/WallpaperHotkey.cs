namespace ValraVik.Game
{
    /// <summary>
    /// The global key combination that toggles the wallpaper, as RegisterHotKey takes it: modifier
    /// bits (Alt 1, Ctrl 2, Shift 4) and a virtual-key code. Written as text like "Ctrl+Alt+G".
    /// </summary>
    public struct WallpaperHotkey
    {
        public const uint Alt = 1, Ctrl = 2, Shift = 4;
        public const uint DefaultModifiers = Ctrl | Alt;
        public const uint DefaultKey = 'G';
        public static readonly WallpaperHotkey Default = new WallpaperHotkey(DefaultModifiers, DefaultKey);

        public readonly uint Modifiers;
        public readonly uint Key;

        public WallpaperHotkey(uint modifiers, uint key) { Modifiers = modifiers; Key = key; }

        /// <summary>At least one of Ctrl, Alt and Shift, nothing else, and a letter, digit or F1 to F12.</summary>
        public bool Valid { get { return Modifiers != 0 && (Modifiers & ~(Alt | Ctrl | Shift)) == 0 && KeyName(Key) != null; } }

        /// <summary>Modifiers in the order Ctrl, Alt, Shift, then the key: "Ctrl+Alt+G".</summary>
        public override string ToString()
        {
            return ((Modifiers & Ctrl) != 0 ? "Ctrl+" : "") + ((Modifiers & Alt) != 0 ? "Alt+" : "")
                + ((Modifiers & Shift) != 0 ? "Shift+" : "") + KeyName(Key);
        }

        /// <summary>Reads "Ctrl+Alt+G" in any case and order of modifiers; false unless the result is Valid.</summary>
        public static bool TryParse(string text, out WallpaperHotkey hotkey)
        {
            hotkey = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] parts = text.Split('+');
            uint modifiers = 0;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string part = parts[i].Trim().ToUpperInvariant();
                uint bit = part == "CTRL" || part == "CONTROL" ? Ctrl : part == "ALT" ? Alt : part == "SHIFT" ? Shift : 0;
                // An unknown or repeated modifier makes the whole text invalid.
                if (bit == 0 || (modifiers & bit) != 0) return false;
                modifiers |= bit;
            }
            WallpaperHotkey parsed = new WallpaperHotkey(modifiers, KeyCode(parts[parts.Length - 1].Trim().ToUpperInvariant()));
            if (!parsed.Valid) return false;
            hotkey = parsed;
            return true;
        }

        // Letters and digits are their own virtual-key codes; F1 to F12 are 0x70 to 0x7B.
        private static string KeyName(uint key)
        {
            if ((key >= 'A' && key <= 'Z') || (key >= '0' && key <= '9')) return ((char)key).ToString();
            if (key >= 0x70 && key <= 0x7B) return "F" + (key - 0x6F);
            return null;
        }

        private static uint KeyCode(string name)
        {
            if (name.Length == 1 && ((name[0] >= 'A' && name[0] <= 'Z') || (name[0] >= '0' && name[0] <= '9'))) return name[0];
            if (name.Length > 1 && name[0] == 'F' && int.TryParse(name.Substring(1), out int f) && f >= 1 && f <= 12 && name[1] != '0') return (uint)(0x6F + f);
            return 0;
        }
    }
}
