using System;
using System.IO;
using ValraVik.Character;
using ValraVik.Core;

namespace ValraVik.Game
{
    /// <summary>
    /// Capture switches for the start sequence: <c>-captureStart</c> sets the
    /// output path, <c>-captureScreen</c> the screen to show and
    /// <c>-captureFrames</c> how many frames to wait.
    /// </summary>
    public sealed class FarmStartCapture
    {
        public string Path { get; private set; }
        public string Screen { get; private set; } = "title";
        public int Frames { get; private set; } = 30;
        /// <summary>
        /// Capture is on only when -captureStart was given. The other switches alone have no
        /// effect.
        /// </summary>
        public bool Enabled => Path != null;

        public static FarmStartCapture Parse(string[] args)
        {
            var result = new FarmStartCapture();
            // Unrelated arguments are skipped. Each switch consumes the next argument, and a
            // repeated switch keeps its last value.
            for (var i = 0; i < args.Length; i++)
            {
                var option = args[i];
                if (option is not ("-captureStart" or "-captureScreen" or "-captureFrames"))
                    continue;
                // A value starting with "-" counts as missing, so a switch can't swallow the next
                // switch.
                if (++i >= args.Length || string.IsNullOrWhiteSpace(args[i]) ||
                    args[i].StartsWith("-", StringComparison.Ordinal))
                    throw new ArgumentException($"Missing value for {option}.");
                var value = args[i];
                switch (option)
                {
                    case "-captureStart": result.Path = value; break;
                    case "-captureScreen":
                        if (value is not ("splash" or "title" or "title-update" or "languages" or
                            "creator" or "credits" or "settings" or "settings-language" or
                            "load" or "load-confirm"))
                            throw new ArgumentException($"Unknown capture screen: {value}");
                        result.Screen = value; break;
                    // Only -captureFrames reaches here, since the filter above admits three
                    // options.
                    default:
                        // Parsing is culture-invariant. A leading sign or surrounding spaces are
                        // accepted, but zero or less is rejected.
                        if (!int.TryParse(value, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var frames) ||
                            frames < 1)
                            throw new ArgumentException("-captureFrames must be a positive integer.");
                        result.Frames = frames; break;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Where the start sequence stands: which page is up and whether the
    /// language dropdown has the keyboard.
    /// </summary>
    public sealed class FarmStartModel
    {
        public enum Page { Splash, Title, Creator, Credits, Settings, Load }
        /// <summary>what a key or click asks of the page above</summary>
        public enum Input { Advance, Escape, Up, Down, Pick }

        public Page CurrentPage;
        public bool LanguageOpen { get; private set; }
        public int FocusedLanguage { get; private set; }
        public string[] Languages { get; private set; } = System.Array.Empty<string>();

        /// <summary>
        /// Edit lands on the creator instead of the splash; once the start
        /// sequence has been shown it opens on the title page.
        /// </summary>
        public FarmStartModel(bool alreadyShown = false, bool edit = false) =>
            CurrentPage = edit ? Page.Creator : alreadyShown ? Page.Title : Page.Splash;

        /// <summary>The codes the dropdown offers: the catalog, minus the one current.</summary>
        public static string[] OtherLanguages(string current) => Array.FindAll(
            FarmText.Languages, code => code != current);

        public void ToggleLanguage(string current)
        {
            // A second toggle closes the dropdown. Reopening rebuilds the list and focuses its
            // first entry.
            if (LanguageOpen) { CloseLanguage(); return; }
            Languages = OtherLanguages(current);
            FocusedLanguage = 0;
            LanguageOpen = true;
        }

        public void CloseLanguage() => LanguageOpen = false;

        /// <summary>
        /// The code the pick switches to, or <c>null</c> when the dropdown is
        /// closed or the index lies outside the menu.
        /// </summary>
        public string PickLanguage(int index)
        {
            if (!LanguageOpen || index < 0 || index >= Languages.Length) return null;
            var code = Languages[index];
            // A valid pick always closes the dropdown.
            CloseLanguage();
            return code;
        }

        /// <summary>
        /// What a non-click press means on the current page: the language
        /// dropdown outranks the page underneath, and the splash takes any
        /// press outside the dropdown through as a click. Returns the code to
        /// switch to when the press picked a language, else <c>null</c>.
        /// </summary>
        public string HandleInput(Input input, bool dropdownHit = false)
        {
            if (LanguageOpen)
            {
                // An Advance outside the dropdown closes it. An Advance on the dropdown changes
                // nothing here.
                if (input == Input.Escape || (input == Input.Advance && !dropdownHit))
                    CloseLanguage();
                else if (input == Input.Up)
                    FocusedLanguage = (FocusedLanguage + Languages.Length - 1) % Languages.Length;
                else if (input == Input.Down)
                    FocusedLanguage = (FocusedLanguage + 1) % Languages.Length;
                else if (input == Input.Pick) return PickLanguage(FocusedLanguage);
            }
            else if (CurrentPage == Page.Splash && input == Input.Advance && !dropdownHit)
                CurrentPage = Page.Title;
            return null;
        }
    }
}
