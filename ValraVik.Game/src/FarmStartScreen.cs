using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using ValraVik.Character;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using CatFacing = ValraVik.Character.CatFacing;

namespace ValraVik.Game
{
    public sealed class FarmStartScreen : MonoBehaviour
    {
        /// <summary>
        /// The reference canvas. Every layout rect, the preview texture and the fixed rects here
        /// use this 1920×1080 space.
        /// </summary>
        public const float Width = 1920f;
        public const float Height = 1080f;
        public static bool HasShownStartScreen { get; private set; }
        public static CatAppearance SessionForeman { get; private set; }
        public static bool EditOnLoad;
        public static bool ResumeOnLoad;
        public static bool NewFarmOnLoad;

        /// <summary>The -autoTour demo: the title screen first, then
        /// Start → Creator, a few fur and eye recolours, every viewing
        /// direction, the type-out of a name and Create — into the farm with
        /// that appearance.</summary>
        bool tour;

        // The preview cat's own layer, seen only by the preview camera.
        const int PreviewLayer = 31;

        FarmUiSkin ui;
        MockupCanvas canvas;
        PauseMenu pauseMenu;
        FarmStartCapture capture;
        PaintedCatView preview;
        Camera previewCamera;
        RenderTexture previewTexture;
        GUIStyle field;
        CatAppearance appearance;
        CatAppearance original;
        PaintedCatColors colors;
        FarmStartModel navigation;
        readonly System.Random random = new System.Random();
        readonly FarmUpdateCheck update = new FarmUpdateCheck();
        float splashStarted = -1f;
        bool hasFarmSave;
        /// <summary>
        /// The panel sound plays only on a real change and is told whether the new page is other
        /// than Title.
        /// </summary>
        FarmStartModel.Page page
        {
            get => navigation.CurrentPage;
            set
            {
                if (navigation.CurrentPage != value) FarmAudio.Panel(value != FarmStartModel.Page.Title);
                navigation.CurrentPage = value;
            }
        }
        bool focusName;
        int facing; // 0 front, 1 side, 2 back, 3 side mirrored
        long savedDay;
        string savedSeason;
        string statusKey;
        bool newFarm;
        FarmRules slotRules;

        /// <summary>Load-screen slots and each slot's stored cat for its
        /// portrait.</summary>
        readonly SlotSummary[] slots = new SlotSummary[FarmSaveSlots.Count];
        /// <summary>
        /// A null entry draws the default cat's portrait.
        /// </summary>
        readonly CatAppearance[] slotCats = new CatAppearance[FarmSaveSlots.Count];
        /// <summary>
        /// -1 means no selection or no confirm.
        /// </summary>
        int chosenSlot = -1;
        int confirmSlot = -1;
        Material portraitMaterial;

        /// <summary>Resets the statics that survive scene loads (the title is
        /// shown once per session, pending flags must not leak between
        /// runs).</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            HasShownStartScreen = false;
            NewFarmOnLoad = false;
            ResumeOnLoad = false;
            EditOnLoad = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Removing before adding keeps a single subscription even if this runs more than once
            // in a process.
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
        }

        static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "CatCreator") return;
            GameObject root = null;
            foreach (var candidate in scene.GetRootGameObjects())
            {
                // Returns if any root, including an inactive child, already has the screen, so the
                // scene never gets two.
                if (candidate.GetComponentInChildren<FarmStartScreen>(true) != null) return;
                // When several roots match, the last one wins. Without a match a new object is
                // created below.
                if (candidate.name == "FarmStartScreen" || candidate.name == "CatCreatorScreen") root = candidate;
            }
            (root != null ? root : new GameObject("FarmStartScreen")).AddComponent<FarmStartScreen>();
        }

        // The title's Continue/Load offers exist only with a saved farm.
        public static bool CanContinue(string farmSavePath) => File.Exists(farmSavePath);

        /// <summary>The two-letter code the dropdown button shows.</summary>
        public static string DropdownLabel(string code) => FarmText.LanguageShortCode(code);

        /// <summary>The dropdown row reader: the row's native name, or the
        /// caller's fallback for an index outside the table.</summary>
        public static string LanguageName(int index, string fallback) =>
            index >= 0 && index < FarmText.LanguageNames.Length ? FarmText.LanguageNames[index] : fallback;

        /// <summary>The reference canvas's scale-to-fit for a screen size.</summary>
        public static float ScaleFor(float width, float height) =>
            MockupCanvas.ScaleFor(width, height, Width, Height);

        public static Vector2 OffsetFor(float width, float height) =>
            MockupCanvas.OffsetFor(width, height, Width, Height);

        /// <summary>Writes through a sibling .tmp swapped in by Replace/Move,
        /// so a reader never sees a half-written file, only the old or the
        /// new.</summary>
        public static void SaveAppearance(string path, CatAppearance value)
        {
            string json = CatAppearanceIO.ToJson(value);
            string tmp = path + ".tmp";
            // The full path is taken first so a bare file name still gives a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // UTF-8 without a byte-order mark.
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            // File.Replace needs an existing destination, which is why Move is used for a first
            // save. No backup file is kept.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        void Awake()
        {
            // A second instance stays disabled. ui and capture then remain null, and OnGUI returns
            // at once.
            if (WallpaperStartup.SecondInstance)
            {
                enabled = false;
                return;
            }
            // Runs before any slot file is read here.
            FarmSaveMigration.BeforeLoad();
            FarmUiSettings.Initialize();
            ui = new FarmUiSkin();
            canvas = new MockupCanvas(ui, "V02");
            pauseMenu = new PauseMenu(ui);
            FarmWatercolorFeature.Enabled = FarmUiSettings.Watercolour;
            try
            {
                capture = FarmStartCapture.Parse(Environment.GetCommandLineArgs());
            }
            catch (System.ArgumentException error)
            {
                Debug.LogError(error.Message);
                enabled = false;
                // A bad capture argument ends the run with exit code 2.
                Quit(2);
                return;
            }
            // The model gets the flags as they were before this run. Marking the screen shown and
            // clearing EditOnLoad right after means both are used only once per session.
            navigation = new FarmStartModel(HasShownStartScreen, EditOnLoad);
            HasShownStartScreen = true;
            EditOnLoad = false;
            if (capture.Enabled)
                page = capture.Screen == "splash"
                    ? FarmStartModel.Page.Splash
                    : capture.Screen == "creator"
                        ? FarmStartModel.Page.Creator
                        : capture.Screen == "credits"
                        ? FarmStartModel.Page.Credits
                        : capture.Screen.StartsWith("settings", StringComparison.Ordinal)
                        ? FarmStartModel.Page.Settings
                        : capture.Screen.StartsWith("load", StringComparison.Ordinal)
                        ? FarmStartModel.Page.Load
                        : FarmStartModel.Page.Title;
            if (capture.Enabled && capture.Screen == "languages")
                navigation.ToggleLanguage(FarmText.CurrentLanguage);
            if (capture.Enabled && capture.Screen == "settings-language")
                pauseMenu.Tab = "language";
            appearance = DefaultAppearance();
            // The saved appearance of the active slot, or the default cat
            // without one.
            if (File.Exists(FarmSaveSlots.CatPath(FarmSaveSlots.Active)))
                try
                {
                    // If the read fails, the default cat stays and the failure becomes the status
                    // note.
                    appearance = CatAppearanceIO.FromJson(File.ReadAllText(FarmSaveSlots.CatPath(FarmSaveSlots.Active)));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException)
                {
                    statusKey = "start.load_failed";
                }
            // The baseline that Back and OpenCreator restore, so unsaved edits are dropped.
            original = appearance.Clone();
            colors = PaintedCatPalette.FromAppearance(appearance);
            // Must come before ReadSavedCalendar, which returns early when no save exists.
            hasFarmSave = FarmSaveSlots.Any();
            ReadSavedCalendar();
            // Runs after the appearance has been read, because the fixture uses it for slot 1's
            // portrait.
            if (capture.Enabled && page == FarmStartModel.Page.Load) StageLoadCapture();
            Camera cam = Camera.main;
            if (cam == null) cam = new GameObject("StartCamera", typeof(Camera)).GetComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color32(246, 239, 226, 255);
            // The main camera must not also draw the preview cat.
            cam.cullingMask &= ~(1 << PreviewLayer);
            FarmAudio.Create(transform);
            CreatePreview();
            tour = Array.IndexOf(Environment.GetCommandLineArgs(), "-autoTour") >= 0;
            FarmVideoRecorder.Ensure();
            if (tour) StartCoroutine(TourScript());
        }

        static CatAppearance DefaultAppearance()
        {
            CatAppearance value = CatAppearance.Default();
            value.Name = "Capataz";
            return value;
        }

        void ReadSavedCalendar()
        {
            if (!hasFarmSave) return;
            // If the active slot has no save, switch to the most recent one. A result of 0 or less
            // means no slot, and Active is left as it is.
            if (!FarmSaveSlots.Exists(FarmSaveSlots.Active))
            {
                int latest = FarmSaveSlots.MostRecent();
                if (latest > 0) FarmSaveSlots.Active = latest;
            }
            try
            {
                TextAsset rules = Resources.Load<TextAsset>("Rules/rules");
                // With no rules asset the season stays null, and the title then leaves out the
                // continue note.
                if (rules == null) return;
                FarmRules value = FarmRules.FromJson(rules.text);
                FarmState state = FarmSaveIO.FromJson(File.ReadAllText(FarmGame.SavePath), value);
                savedDay = FarmClock.At(state.SimTime, value).DayIndex;
                savedSeason = FarmSeasons.Name(FarmSeasons.At(state.SimTime, value).Season);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException)
            {
                Debug.LogWarning("Title save note: " + error.Message);
            }
        }

        void CreatePreview()
        {
            MockupLayout creator = canvas.Load("Creator");
            PaintedCatLibrary library = PaintedCatLibrary.LoadRuntime();
            PaintedLight.Apply(Color.white);
            if (library == null || creator.Cat == null)
            {
                // An earlier load failure keeps its own message.
                if (statusKey == null) statusKey = "start.preview_unavailable";
                return;
            }
            preview = PaintedCatView.Create(transform, 1f, 0f, 0, 0, appearance);
            if (preview == null) return;
            // The preview cat lives on its own layer, seen only by the
            // preview camera.
            foreach (Transform item in preview.GetComponentsInChildren<Transform>(true))
                item.gameObject.layer = PreviewLayer;
            // Matches the reference canvas, so drawing it at (0, 0, Width, Height) maps one to
            // one.
            previewTexture = new RenderTexture(1920, 1080, 24, RenderTextureFormat.ARGB32)
            {
                name = "Creator painted cat",
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            previewTexture.Create();
            previewCamera = new GameObject("Painted preview camera", typeof(Camera)).GetComponent<Camera>();
            previewCamera.transform.SetParent(transform, false);
            previewCamera.transform.localPosition = new Vector3(0f, 0f, -10f);
            previewCamera.transform.localRotation = Quaternion.identity;
            previewCamera.orthographic = true;
            // Half of 1080 px at 100 px per unit is 5.4. With the 16:9 aspect the camera sees 19.2
            // × 10.8 units, which is exactly the 1920×1080 texture drawn over the whole canvas.
            previewCamera.orthographicSize = 5.4f;
            previewCamera.aspect = Width / Height;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            // A transparent clear lets only the cat cover the creator panel.
            previewCamera.backgroundColor = Color.clear;
            previewCamera.cullingMask = 1 << PreviewLayer;
            previewCamera.targetTexture = previewTexture;
            previewCamera.allowHDR = false;
            previewCamera.allowMSAA = false;
            // Runs once so the camera's enabled state and the cat's placement match the current
            // page before the first frame.
            Update();
        }

        /// <summary>
        /// Side covers both 1 and 3. The mirroring for 3 is passed separately to Show.
        /// </summary>
        static CatFacing Facing(int index) => index switch { 0 => CatFacing.Front, 2 => CatFacing.Back, _ => CatFacing.Side };

        void Update()
        {
            if (page == FarmStartModel.Page.Settings) PauseMenu.UpdateHotkeyRecording();
            // Shell requests arrive as queued events and are handled here, on
            // the main thread.
            if (WallpaperStartup.Shell != null)
                while (WallpaperStartup.Shell.TryDequeue(out ShellEvent ev))
                    if (ev.Kind == ShellEventKind.Activate || ev.Kind == ShellEventKind.Toggle)
                    {
                        WallpaperStartup.FocusGame();
                        ContinueFarm();
                    }
            if (preview == null) return;
            previewCamera.enabled = page == FarmStartModel.Page.Creator;
            if (page != FarmStartModel.Page.Creator) return;
            MockupCat stand = canvas.Load("Creator").Cat;
            PaintedCatLibrary painted = PaintedCatLibrary.LoadRuntime();
            // Without a clip for this facing the cat is not moved this frame.
            if (painted.Resolve("idle", Facing(facing)) == null) return;
            // Feet on the layout's floor line, scaled to the layout cat's
            // height (100 px per world unit).
            preview.transform.localPosition = new Vector3((stand.FeetX - Width / 2f) / 100f, (540f - stand.FeetY) / 100f, 0f);
            // A layout Height of 300 gives a scale of 3.
            preview.transform.localScale = Vector3.one * (stand.Height / 100f);
            // Facing 3 is the side clip mirrored. Unscaled time keeps the idle running when
            // timeScale is 0.
            preview.Show("idle", Facing(facing), facing == 3, Time.unscaledDeltaTime, 1f, Core.CatJob.None);
        }

        IEnumerator Start()
        {
            // The startup update check — skipped under -autoTour, capture
            // runs and isolated launches.
            if (capture != null && capture.Enabled && capture.Screen == "title-update")
            {
                // Shot determinism: a canned newer version, never the network.
                update.Latest = "9.9.9";
                update.PageEs = update.PageEn = "https://updates.example/";
            }
            else if (capture != null && !capture.Enabled && !tour)
            {
                string[] args = Environment.GetCommandLineArgs();
                bool isolated;
                try { isolated = FarmLaunchOptions.Parse(args).Isolated; }
                catch (ArgumentException) { isolated = true; }
                if (Array.IndexOf(args, "-captureDir") < 0
                    && Array.IndexOf(args, "-seasonShowcase") < 0
                    && !isolated)
                    StartCoroutine(update.Run());
            }
            if (capture == null || !capture.Enabled) yield break;
            // Capture runs may start unfocused; keep rendering so the
            // screenshot is still taken.
            Application.runInBackground = true;
            string output;
            try
            {
                output = Path.GetFullPath(capture.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(output));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Debug.LogError("Start capture: " + error.Message);
                Quit(2);
                yield break;
            }
            // Waits the requested number of frames before the shot.
            for (int i = 0; i < capture.Frames; i++) yield return new WaitForEndOfFrame();
            // CaptureScreenshot writes the file later, not in this call. The write time taken
            // beforehand lets a leftover file from an earlier run be told apart from the new one,
            // and DateTime.MinValue stands in when there is no file yet.
            DateTime previousWrite = File.Exists(output) ? File.GetLastWriteTimeUtc(output) : DateTime.MinValue;
            ScreenCapture.CaptureScreenshot(output);
            // Polls for up to 300 frames for a new, non-empty file, then quits with 0. If none
            // appears, it falls through and quits with 2.
            for (int i = 0; i < 300; i++)
            {
                yield return new WaitForEndOfFrame();
                if (File.Exists(output) && File.GetLastWriteTimeUtc(output) != previousWrite && new FileInfo(output).Length > 0)
                {
                    Quit();
                    yield break;
                }
            }
            Debug.LogError("Start capture did not produce a screenshot: " + output);
            Quit(2);
        }

        static void Quit(int code = 0) => Application.Quit(code);

        /// <summary>-autoTour: the title first, its Start, a few fur and eye
        /// recolours, the four directions around the model, the type-out of
        /// the name, Create and into the farm.</summary>
        IEnumerator TourScript()
        {
            yield return new WaitForSeconds(3.5f);
            // The same input a key press sends from the splash.
            navigation.HandleInput(FarmStartModel.Input.Advance);
            yield return new WaitForSeconds(3.2f);

            OpenCreator();
            yield return new WaitForSeconds(1.4f);
            // The indices must stay inside PaintedCatPalette.Fur. The sequence ends on 0, as the
            // eyes and facing also end on 0.
            foreach (int fur in new[] { 1, 3, 5, 6, 0 })
            {
                colors = new PaintedCatColors(PaintedCatPalette.Fur[fur], colors.Eyes);
                RefreshColors();
                yield return new WaitForSeconds(0.8f);
            }
            foreach (int eye in new[] { 1, 2, 0 })
            {
                colors = new PaintedCatColors(colors.Fur, PaintedCatPalette.Eyes[eye]);
                RefreshColors();
                yield return new WaitForSeconds(0.65f);
            }
            foreach (int direction in new[] { 1, 2, 3, 0 })
            {
                facing = direction;
                yield return new WaitForSeconds(0.85f);
            }
            appearance.Name = string.Empty;
            foreach (char letter in "Michi")
            {
                appearance.Name += letter;
                yield return new WaitForSeconds(0.3f);
            }
            yield return new WaitForSeconds(1.2f);
            EnterFarm();
        }

        void RefreshColors()
        {
            // Writes the colours back into the appearance, so clones and saves carry them.
            PaintedCatPalette.SaveChoice(appearance, colors);
            if (preview != null) preview.SetColors(colors);
        }

        void OpenCreator()
        {
            // The stage begins from the saved appearance.
            appearance = original.Clone();
            colors = PaintedCatPalette.FromAppearance(appearance);
            RefreshColors();
            // Without a free slot Create cannot start a new farm.
            int freeSlot = FarmSaveSlots.FirstEmpty();
            page = FarmStartModel.Page.Creator;
            navigation.CloseLanguage();
            // A missing preview takes precedence over full slots.
            statusKey = preview == null
                ? "start.preview_unavailable" : freeSlot < 0 ? "start.slots_full" : null;
            newFarm = true;
            GUI.FocusControl(null);
        }

        void Back()
        {
            // Drops any held press, so it does not act on the next page.
            GUIUtility.hotControl = 0;
            appearance = original.Clone();
            colors = PaintedCatPalette.FromAppearance(appearance);
            RefreshColors();
            page = FarmStartModel.Page.Title;
            navigation.CloseLanguage();
            statusKey = null;
            newFarm = false;
            GUI.FocusControl(null);
        }

        void EnterFarm()
        {
            // The name is checked before trimming, so an all-blank name is refused.
            if (string.IsNullOrWhiteSpace(appearance.Name)) { statusKey = "start.name_required"; return; }
            if (!Application.CanStreamedLevelBeLoaded("Farm")) { statusKey = "start.farm_unavailable"; return; }
            if (tour)
            {
                // A recording pass: no save; the chosen appearance is handed
                // to the farm through SessionForeman.
                appearance.Name = appearance.Name.Trim();
                RefreshColors();
                SessionForeman = appearance.Clone();
                SceneManager.LoadScene("Farm");
                return;
            }
            if (newFarm)
            {
                // A new cat claims the first free slot and never overwrites a
                // live one.
                int freeSlot = FarmSaveSlots.FirstEmpty();
                if (freeSlot < 0) { statusKey = "start.slots_full"; return; }
                // Set before the save so CatPath points at the new slot.
                FarmSaveSlots.Active = freeSlot;
            }
            try
            {
                appearance.Name = appearance.Name.Trim();
                RefreshColors();
                SaveAppearance(FarmSaveSlots.CatPath(FarmSaveSlots.Active), appearance);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException)
            {
                statusKey = "start.save_failed";
                Debug.LogWarning(error.Message);
                return;
            }
            // These flags are static, so they survive the scene load. They are set only after the
            // save succeeded.
            NewFarmOnLoad = newFarm;
            ResumeOnLoad = false;
            SceneManager.LoadScene("Farm");
        }

        /// <summary>Loads the farm scene to resume the active slot's saved
        /// farm.</summary>
        void ContinueFarm()
        {
            if (!hasFarmSave) return;
            if (Application.CanStreamedLevelBeLoaded("Farm"))
            {
                ResumeOnLoad = true;
                NewFarmOnLoad = false;
                SceneManager.LoadScene("Farm");
                return;
            }
            statusKey = "start.farm_unavailable";
        }

        // ---------- Load screen ----------

        void OpenLoad()
        {
            if (!hasFarmSave) return;
            ReadSlots();
            // Converts a 1-based slot number to a 0-based row. If MostRecent gives 0, no row is
            // selected (-1).
            chosenSlot = FarmSaveSlots.Exists(FarmSaveSlots.Active)
                ? FarmSaveSlots.Active - 1
                : FarmSaveSlots.MostRecent() - 1;
            confirmSlot = -1;
            page = FarmStartModel.Page.Load;
            navigation.CloseLanguage();
        }

        /// <summary>
        /// Loaded once and kept. A missing asset leaves the field null, so the load is tried again
        /// on the next call.
        /// </summary>
        FarmRules SlotRules() => slotRules ??= Resources.Load<TextAsset>("Rules/rules") is { } rules ? FarmRules.FromJson(rules.text) : null;

        /// <summary>Fills the five summaries and each existing slot's stored
        /// cat for its portrait (an unreadable cat stays null and the
        /// portrait falls back to the default cat).</summary>
        void ReadSlots()
        {
            FarmRules rules = SlotRules();
            for (int i = 0; i < slots.Length; i++)
            {
                // Without rules every slot reads as empty.
                slots[i] = rules != null && FarmSaveSlots.Exists(i + 1) ? FarmSaveSlots.Read(i + 1, rules) : SlotSummary.Empty(i + 1);
                // Cleared first, so a portrait from before a delete or a failed read never
                // remains.
                slotCats[i] = null;
                if (slots[i].Exists && File.Exists(FarmSaveSlots.CatPath(i + 1)))
                    try { slotCats[i] = CatAppearanceIO.FromJson(File.ReadAllText(FarmSaveSlots.CatPath(i + 1))); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException)
                    {
                        Debug.LogWarning(error.Message);
                    }
            }
        }

        /// <summary>The load capture's fixture: three invented saves and two
        /// free slots.</summary>
        void StageLoadCapture()
        {
            DateTime now = DateTime.Now;
            slots[0] = new SlotSummary { Slot = 1, Exists = true, Day = 12, Season = "summer", Year = 1, Cats = 6, Cookies = 1240, Saved = now.AddMinutes(-20) };
            slots[1] = new SlotSummary { Slot = 2, Exists = true, Day = 4, Season = "spring", Year = 1, Cats = 3, Cookies = 85, Saved = now.AddDays(-1) };
            slots[2] = new SlotSummary { Slot = 3, Exists = true, Day = 30, Season = "autumn", Year = 2, Cats = 12, Cookies = 6400, Saved = now.AddDays(-3) };
            slots[3] = SlotSummary.Empty(4);
            slots[4] = SlotSummary.Empty(5);
            CatAppearance second = CatAppearance.Default();
            slotCats[0] = appearance;
            slotCats[1] = null;
            slotCats[2] = second;
            chosenSlot = 0;
            confirmSlot = capture.Screen == "load-confirm" ? 0 : -1;
        }

        void LoadChosen()
        {
            // Guards against row -1 and empty slots. Load and Continue need a real save.
            if (chosenSlot < 0 || slots[chosenSlot] == null || !slots[chosenSlot].Exists) return;
            FarmSaveSlots.Active = chosenSlot + 1;
            ContinueFarm();
        }

        void DrawLoad(bool interactive)
        {
            // The Title layout's Begin and End run first, and the Load panel is drawn over them.
            canvas.Begin("Title");
            canvas.End();
            canvas.Begin("Load", false);
            try
            {
                MockupLayout layout = canvas.Layout;
                // While the delete confirm is open the rows and buttons are inert. Input is turned
                // back on below for the confirm dialog alone.
                bool rowsInteractive = interactive && confirmSlot < 0;
                canvas.InputEnabled = rowsInteractive;
                canvas.Piece("panel");
                canvas.Text("title", FarmText.Get("load.title"));
                MockupPiece first = layout.Piece("row");
                MockupPiece last = layout.Piece("row_last");
                // The five rows are spaced evenly between the "row" and "row_last" pieces. For
                // example, y 300 and 700 give a step of (700 - 300) / 4 = 100. If either piece is
                // missing the step is 0 and all rows overlap.
                float rowStep = first == null || last == null ? 0f : (last.Rect.y - first.Rect.y) / (slots.Length - 1f);
                for (int i = 0; i < slots.Length; i++) DrawSlotRow(layout, i, i * rowStep, rowsInteractive);
                bool choice = chosenSlot >= 0 && slots[chosenSlot] != null && slots[chosenSlot].Exists;
                if (canvas.Button("close")) { page = FarmStartModel.Page.Title; GUIUtility.hotControl = 0; }
                if (!choice) { canvas.Faded("load", 0.45f); canvas.Faded("delete", 0.45f); }
                else
                {
                    if (canvas.Button("load")) LoadChosen();
                    if (canvas.Button("delete")) confirmSlot = chosenSlot;
                }
                Color tint = GUI.color;
                if (!choice) GUI.color = new Color(1f, 1f, 1f, 0.45f);
                canvas.Text("load", FarmText.Get("load.load"));
                canvas.Text("delete", FarmText.Get("load.delete"));
                GUI.color = tint;
                canvas.InputEnabled = interactive;
                if (confirmSlot >= 0) DrawDeleteConfirm(interactive);
            }
            finally { canvas.End(); canvas.InputEnabled = !capture.Enabled; }
        }

        /// <summary>One slot row, lifted by dy. An existing slot is one
        /// button: a click selects it, a double click on the selected row
        /// loads it.</summary>
        void DrawSlotRow(MockupLayout l, int i, float dy, bool interactive)
        {
            SlotSummary slot = slots[i] ?? SlotSummary.Empty(i + 1);
            MockupPiece rowPiece = l.Piece("row");
            if (rowPiece == null) return;
            Rect row = new Rect(rowPiece.Rect.x, rowPiece.Rect.y + dy, rowPiece.Rect.width, rowPiece.Rect.height);
            if (!slot.Exists)
            {
                MockupCanvas.Draw(row, canvas.Texture("row_empty"));
                canvas.Text(Shift(l.Text("free"), dy), FarmText.Get("load.free"));
                return;
            }
            bool selected = i == chosenSlot;
            if (selected) MockupCanvas.Draw(row, canvas.Texture("row_selected"));
            else if (canvas.Button(row, row, "row") && interactive) chosenSlot = i;
            // The first click selects the row through the button above. A second click that
            // arrives with clickCount 2 on the row that is already selected loads it.
            if (selected && interactive && Event.current.type == EventType.MouseDown && Event.current.clickCount == 2 && row.Contains(Event.current.mousePosition))
            {
                Event.current.Use();
                LoadChosen();
            }
            foreach (string pieceName in new[] { "ring", "icon_cat", "icon_cookie", "icon_clock" })
            {
                MockupPiece piece = l.Piece(pieceName);
                if (piece == null) continue;
                Rect r = new Rect(piece.Rect.x, piece.Rect.y + dy, piece.Rect.width, piece.Rect.height);
                MockupCanvas.Draw(r, canvas.Texture(pieceName));
                // The portrait is inset 14% on each side, so a 100 px ring holds a 72 px head
                // offset by 14 px.
                if (pieceName == "ring") DrawSlotPortrait(new Rect(r.x + r.width * 0.14f, r.y + r.height * 0.14f, r.width * 0.72f, r.height * 0.72f), slotCats[i]);
            }
            canvas.Text(Shift(l.Text("name"), dy), slot.Name);
            canvas.Text(Shift(l.Text("sub"), dy), slot.Calendar);
            canvas.Text(Shift(l.Text("cats"), dy), slot.Cats.ToString(CultureInfo.InvariantCulture));
            // "#,0" adds group separators: under en-US 1240 reads "1,240", and otherwise the es-ES
            // separator is used.
            canvas.Text(Shift(l.Text("cookies"), dy), FarmText.Format("load.cookies", slot.Cookies.ToString("#,0", Culture())));
            canvas.Text(Shift(l.Text("time"), dy), FarmSaveSlots.SavedLabel(slot.Saved, DateTime.Now, FarmText.CurrentLanguage));
        }

        /// <summary>
        /// Only en, ja and zh-CN format numbers as en-US. Every other language formats as es-ES.
        /// </summary>
        static CultureInfo Culture() => FarmText.CurrentLanguage is "en" or "ja" or "zh-CN" ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("es-ES");

        /// <summary>A reused copy of a text placement, lifted by the row
        /// offset.</summary>
        readonly MockupText shifted = new MockupText();

        /// <summary>
        /// Returns one shared instance that the next call overwrites, so use each result at once,
        /// as canvas.Text does. A field added to MockupText must also be copied here, or shifted
        /// rows keep the value of the previous row.
        /// </summary>
        MockupText Shift(MockupText slot, float dy)
        {
            if (slot == null) return null;
            shifted.Id = slot.Id;
            shifted.Key = slot.Key;
            shifted.Color = slot.Color;
            shifted.Shadow = slot.Shadow;
            shifted.Align = slot.Align;
            shifted.Cx = slot.Cx;
            shifted.Cy = slot.Cy + dy;
            shifted.MaxWidth = slot.MaxWidth;
            shifted.Left = slot.Left;
            shifted.Size = slot.Size;
            shifted.MinimumSize = slot.MinimumSize;
            return shifted;
        }

        /// <summary>The stored cat's head portrait, drawn into the ring with
        /// the cat's fur and eye tints. Repaints only.</summary>
        void DrawSlotPortrait(Rect inside, CatAppearance cat)
        {
            // Graphics.DrawTexture draws only during Repaint, so every other event is skipped.
            if (Event.current.type != EventType.Repaint) return;
            PaintedCatLibrary library = PaintedCatLibrary.LoadRuntime();
            PaintedCatClip clip = library?.Resolve("idle", CatFacing.Front);
            if (clip?.Sprites == null || clip.Anchors == null) return;
            // A private copy of the painted material, so the tint never
            // touches the library's own.
            if (portraitMaterial == null)
            {
                // Created once and reused for every row, so each call below resets the tint and
                // fur and eye shifts before drawing.
                portraitMaterial = new Material(library.Material)
                {
                    hideFlags = HideFlags.DontSave
                };
            }
            portraitMaterial.color = Color.white;
            PaintedCatColors palette = PaintedCatPalette.FromAppearance(cat ?? CatAppearance.Default());
            portraitMaterial.SetVector("_FurHSV", palette.Fur.Shift);
            portraitMaterial.SetVector("_EyeHSV", palette.Eyes.Shift);
            // Crop-anchored head portrait from the first idle frame.
            Sprite sprite = clip.Sprites[0];
            Texture2D atlas = sprite.texture;
            Rect crop = clip.HeadCrop(0);
            // The head crop is converted to atlas UVs. For example, sprite x 512 plus crop x 64 in
            // a 2048-wide atlas gives u = 576 / 2048 = 0.28125.
            Rect uv = new Rect((sprite.rect.x + crop.x) / atlas.width, (sprite.rect.y + crop.y) / atlas.height, crop.width / atlas.width, crop.height / atlas.height);
            portraitMaterial.SetFloat("_Portrait", 1f);
            portraitMaterial.SetVector("_PortraitUV", new Vector4(uv.x, uv.y, uv.width, uv.height));
            Graphics.DrawTexture(inside, atlas, uv, 0, 0, 0, 0, Color.white, portraitMaterial);
        }

        void DrawDeleteConfirm(bool interactive)
        {
            SlotSummary slot = slots[confirmSlot];
            canvas.Dim(canvas.Layout.Dim);
            canvas.Piece("confirm_panel");
            canvas.Text("confirm_title", FarmText.Format("load.confirm_title", slot.Name));
            canvas.Text("confirm_body1", FarmText.Format("load.confirm_body", slot.Day, FarmText.Get("season." + slot.Season), slot.Year, slot.Cats));
            canvas.Text("confirm_body2", FarmText.Get("load.cannot_undo"));
            // The button is always drawn, and it acts only when interactive.
            if (canvas.Button("confirm_delete") && interactive)
            {
                // A failed delete is logged, and the re-read below shows whatever still exists.
                try { FarmSaveSlots.Delete(slot.Slot); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Debug.LogWarning(error.Message); }
                confirmSlot = -1;
                ReadSlots();
                hasFarmSave = FarmSaveSlots.Any();
                // This can move Active to the most recent slot when the deleted slot was active,
                // so the selection below follows that change.
                ReadSavedCalendar();
                // The selection follows the active slot after a delete.
                chosenSlot = hasFarmSave ? FarmSaveSlots.Active - 1 : -1;
                // After the last save is deleted there is nothing to load, so the screen goes back
                // to the title, where Continue is faded.
                if (!hasFarmSave) page = FarmStartModel.Page.Title;
            }
            if (canvas.Button("confirm_cancel") && interactive) confirmSlot = -1;
            canvas.Text("confirm_delete", FarmText.Get("load.delete"));
            canvas.Text("confirm_cancel", FarmText.Get("load.cancel"));
        }

        void OnGUI()
        {
            // Null when Awake stopped early (a second instance, a bad capture
            // argument).
            if (ui == null || capture == null) return;
            // Escape closes things in this order: the dropdown, then the delete confirm, then the
            // page back to Title. On Title and Splash it does nothing. It is ignored while the
            // pause menu owns the keyboard, for example during hotkey recording.
            if (!capture.Enabled && !PauseMenu.OwnsKeyboard && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                if (navigation.LanguageOpen)
                {
                    navigation.CloseLanguage();
                    GUIUtility.hotControl = 0;
                }
                else if (page == FarmStartModel.Page.Load && confirmSlot >= 0) confirmSlot = -1;
                else if (page != FarmStartModel.Page.Title && page != FarmStartModel.Page.Splash) Back();
                Event.current.Use();
            }
            // The GUI state is saved here and restored in finally, so a throw mid-draw cannot leak
            // skin, colour, matrix or enabled state.
            GUISkin skin = GUI.skin;
            Color color = GUI.color;
            Matrix4x4 oldMatrix = GUI.matrix;
            // This local holds GUI.enabled and hides the component's own enabled property inside
            // this method.
            bool enabled = GUI.enabled;
            try
            {
                ui.Build(skin);
                GUI.skin = ui.Skin;
                GUI.color = Color.white;
                GUI.enabled = enabled;
                canvas.InputEnabled = !capture.Enabled;
                if (page == FarmStartModel.Page.Splash) DrawSplash();
                else if (page == FarmStartModel.Page.Creator) DrawCreator();
                else if (page == FarmStartModel.Page.Load) DrawLoad(!capture.Enabled);
                else
                {
                    // Credits and Settings are drawn over the title. Settings gets the title
                    // non-interactive behind the pause menu.
                    if (page == FarmStartModel.Page.Credits) { canvas.Begin("Title"); canvas.End(); }
                    else DrawTitle(page == FarmStartModel.Page.Title && !capture.Enabled);
                    if (page == FarmStartModel.Page.Credits) DrawCredits();
                    else if (page == FarmStartModel.Page.Settings) DrawSettings();
                }
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.skin = skin;
                GUI.color = color;
                GUI.enabled = enabled;
            }
        }

        void DrawTitle(bool interactive)
        {
            canvas.Begin("Title");
            try
            {
                // Runs before the buttons so that a press outside the open dropdown is consumed
                // and closes it without also pressing a title button.
                HandleLanguageInput();
                interactive &= !navigation.LanguageOpen;
                canvas.Logo();
                foreach (string id in new[] { "start", "continue", "settings", "credits", "quit" })
                {
                    // Continue stays faded without a save, whether or not input is on.
                    if (id == "continue" && !hasFarmSave) canvas.Faded(id, 0.4f);
                    else if (!interactive) canvas.Piece(id);
                    else if (canvas.Button(id))
                        switch (id)
                        {
                            case "start": OpenCreator(); break;
                            case "continue": OpenLoad(); break;
                            case "settings": page = FarmStartModel.Page.Settings; break;
                            case "credits": page = FarmStartModel.Page.Credits; break;
                            case "quit": Quit(); break;
                        }
                }
                foreach (MockupText text in canvas.Layout.Texts)
                {
                    if (text.Id == "continue_note") { if (hasFarmSave && savedSeason != null) canvas.Text(text.Id, FarmText.Format("load.farm", FarmSaveSlots.Active) + " · " + FarmText.Format("time.day_label", savedDay) + " · " + FarmText.Get("season." + savedSeason)); }
                    else if (text.Id == "continue")
                    {
                        Color saved = GUI.color;
                        if (!hasFarmSave) GUI.color = new Color(1f, 1f, 1f, 0.4f);
                        canvas.Text(text.Id, FarmText.Get("start.load"));
                        GUI.color = saved;
                    }
                    else if (text.Id != "language")
                    {
                        if (text.Id == "version") canvas.Text(text.Id, "v" + Application.version);
                        else if (text.Key != null) canvas.Text(text.Id, FarmText.Get(text.Key));
                    }
                }
                if (page == FarmStartModel.Page.Title && statusKey != null && statusKey != "start.preview_unavailable") ui.Note(new Rect(520, 1032, 900, 42), ui.Text(statusKey));
                // The notice appears only when the reported version is newer than the running one.
                if (update.Latest != null && FarmVersion.IsNewer(update.Latest, Application.version))
                {
                    MockupCanvas.Draw(new Rect(50f, 0f, 500f, 205f), canvas.Texture("Kit/Update/notice"));
                    canvas.Text(new MockupText { Cx = 300f, Cy = 84f, Size = 30, MaxWidth = 420f, Color = "#3C1502", Align = "center" }, FarmText.Get("update.title"));
                    canvas.Text(new MockupText { Cx = 300f, Cy = 115f, Size = 22, MaxWidth = 420f, Color = "#5A3214", Align = "center" }, FarmText.Format("update.detail", update.Latest, Application.version));
                    Rect downloadButton = new Rect(173f, 131f, 254f, 60f);
                    if (interactive)
                    {
                        // Spanish languages get PageEs and all others PageEn. The page opens only
                        // if SafePage accepts it. This page local hides the page property in this
                        // block.
                        if (canvas.Button(downloadButton, downloadButton, "Kit/Update/download")) { string page = FarmText.CurrentLanguage.StartsWith("es", StringComparison.Ordinal) ? update.PageEs : update.PageEn; if (FarmVersion.SafePage(page)) Application.OpenURL(page); }
                    }
                    else MockupCanvas.Draw(downloadButton, canvas.Texture("Kit/Update/download"));
                    canvas.Text(new MockupText { Cx = 316f, Cy = 161f, Size = 27, MaxWidth = 160f, Color = "#FFF8E7", Align = "center" }, FarmText.Get("update.download"));
                }
                // The dropdown takes input only on Title, not behind Settings or Credits.
                DrawLanguageDropdown(page == FarmStartModel.Page.Title);
            }
            finally { canvas.End(); }
        }

        /// <summary>The splash: the logo and the "press any key" ribbon; any
        /// key or pointer press advances, while a press on the language
        /// dropdown stays with the dropdown.</summary>
        void DrawSplash()
        {
            canvas.Begin("Splash");
            try
            {
                HandleLanguageInput();
                // The splash clock starts at the first draw, not in Awake.
                if (splashStarted < 0f) splashStarted = Time.unscaledTime;
                // Capture freezes the phase at 10 s, past the fade, and the wink at its peak of 1.
                float phase = capture.Enabled ? 10f : Time.unscaledTime - splashStarted;
                // 4π/3.2 gives a period of 1.6 s.
                float wink = capture.Enabled ? 1f : Mathf.Sin(phase * (4f * Mathf.PI / 3.2f));
                Color color = GUI.color;
                // The logo fades and scales in over 0.6s; frozen under capture.
                MockupLogo logo = canvas.Layout.Logo;
                // At phase 0.3 the fade is 0.5 and the scale 0.96.
                float fade = Mathf.Clamp01(phase / 0.6f);
                float scale = Mathf.Lerp(0.92f, 1f, fade);
                if (logo != null)
                {
                    Rect rect = logo.Rect;
                    Vector2 size = rect.size * scale;
                    GUI.color = new Color(1f, 1f, 1f, fade);
                    MockupCanvas.Draw(new Rect(rect.center - size / 2f, size), canvas.Texture(logo.Texture));
                }
                GUI.color = color;
                Matrix4x4 old = GUI.matrix;
                // The ribbon bobs by up to ±3 px.
                GUI.matrix = old * Matrix4x4.Translate(new Vector3(0f, wink * 3f, 0f));
                canvas.Piece("ribbon");
                // Text alpha swings between 0.55 and 1.0 of the base.
                GUI.color = new Color(color.r, color.g, color.b, color.a * (0.775f + 0.225f * wink));
                canvas.Text("press", FarmText.Get("splash.press_any_key"));
                GUI.color = color;
                GUI.matrix = old;
                DrawLanguageDropdown(true);
                Event e = Event.current;
                if (!capture.Enabled && GUI.enabled
                    && (PointerDown(e) || e.type == EventType.KeyDown))
                {
                    // Also passes whether the press was on the dropdown, so the model can keep
                    // that press from advancing.
                    navigation.HandleInput(FarmStartModel.Input.Advance, PointerDown(e) && DropdownContains(e.mousePosition));
                    e.Use();
                }
            }
            finally { canvas.End(); }
        }

        static bool PointerDown(Event e) => e.type == EventType.MouseDown || e.type == EventType.TouchDown;

        bool DropdownContains(Vector2 point)
        {
            MockupPiece button = canvas.Layout.Piece("language");
            if (button != null && button.Rect.Contains(point)) return true;
            MockupLanguageList list = canvas.Layout.LanguageList;
            // Rows count only while the list is open.
            if (!navigation.LanguageOpen || list == null || button == null) return false;
            for (int i = 0; i < navigation.Languages.Length; i++)
                if (list.Row(button.Rect, i).Contains(point)) return true;
            return false;
        }

        /// <summary>While the dropdown is open: a press outside closes it
        /// without advancing the screen; Up / Down move the focus, Enter or
        /// keypad Enter picks the highlighted language, and every key press
        /// is consumed. Skipped under capture so frozen frames stay
        /// deterministic.</summary>
        void HandleLanguageInput()
        {
            if (capture.Enabled || !GUI.enabled || !navigation.LanguageOpen) return;
            Event e = Event.current;
            if (PointerDown(e) && !DropdownContains(e.mousePosition))
            {
                navigation.HandleInput(FarmStartModel.Input.Advance, false);
                GUIUtility.hotControl = 0;
                e.Use();
                return;
            }
            if (e.type != EventType.KeyDown) return;
            if (e.keyCode == KeyCode.UpArrow) navigation.HandleInput(FarmStartModel.Input.Up);
            else if (e.keyCode == KeyCode.DownArrow) navigation.HandleInput(FarmStartModel.Input.Down);
            else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) SetDropdownLanguage(navigation.HandleInput(FarmStartModel.Input.Pick));
            // Every key is consumed while the list is open, so none reaches the splash advance or
            // the title.
            e.Use();
        }

        void SetDropdownLanguage(string code)
        {
            if (code == null) return;
            FarmUiSettings.SetLanguage(code);
            // The skin is rebuilt so the new language's font applies.
            ui.Build(ui.Skin);
        }

        /// <summary>The language dropdown: the button with the current short
        /// code and, while open, one row per language in its own
        /// font.</summary>
        void DrawLanguageDropdown(bool interactive)
        {
            if (interactive && canvas.Button("language")) navigation.ToggleLanguage(FarmText.CurrentLanguage);
            else if (!interactive) canvas.Piece("language");
            canvas.Text("language", FarmText.LanguageShortCode(FarmText.CurrentLanguage));
            MockupLanguageList list = canvas.Layout.LanguageList;
            MockupPiece button = canvas.Layout.Piece("language");
            if (!navigation.LanguageOpen || list == null || button == null) return;
            for (int listed = 0; listed < navigation.Languages.Length; listed++)
            {
                string code = navigation.Languages[listed];
                Rect item = list.Row(button.Rect, listed);
                bool pressed = canvas.Button(item, item, list.Item, listed == navigation.FocusedLanguage);
                Font saved = ui.Font;
                // Each row's label is drawn in its own language's font, and the shared font is
                // restored even if drawing throws. Text size is half the row height, capped at 25:
                // a 40 px row gives 20.
                try { ui.Font = Resources.Load<Font>(FarmUiSkin.FontFor(code)) ?? saved; canvas.Text(new MockupText { Cx = item.center.x, Cy = item.center.y, MaxWidth = item.width - 40f, Size = Math.Min(25, (int)(item.height / 2)), Color = "#401102" }, DropdownLabel(code)); }
                finally { ui.Font = saved; }
                // Drawing stops after a pick, since the language and the list have just changed.
                if (pressed) { SetDropdownLanguage(navigation.PickLanguage(listed)); return; }
            }
        }

        void DrawSettings()
        {
            pauseMenu.Draw(Back, null, !capture.Enabled);
        }

        void DrawCreator()
        {
            canvas.Begin("Creator");
            try
            {
                MockupLayout layout = canvas.Layout;
                canvas.Piece("panel");
                if (previewTexture != null) MockupCanvas.Draw(new Rect(0f, 0f, Width, Height), previewTexture);
                // Adding 3 modulo 4 is one step back without going negative: 0 becomes 3.
                if (canvas.Button("turn_left")) facing = (facing + 3) % 4;
                if (canvas.Button("turn_right")) facing = (facing + 1) % 4;
                // Both presses are kept and acted on after the texts are drawn, so the frame
                // finishes drawing before a page change or scene load.
                bool back = canvas.Button("back");
                bool create = canvas.Button("play");
                string hovered = null;
                foreach (MockupSwatch swatch in layout.Swatches)
                {
                    bool eyes = swatch.Group == "eyes";
                    PaintedCatColor choice = (eyes ? PaintedCatPalette.Eyes : PaintedCatPalette.Fur)[swatch.Index];
                    // Hover and swatch clicks are off under capture.
                    if (!capture.Enabled && swatch.Contains(Event.current.mousePosition))
                    {
                        hovered = FarmText.Get((eyes ? "start.eye." : "start.fur.") + choice.Id);
                        if (!capture.Enabled && GUI.enabled && Event.current.type == EventType.MouseDown && Event.current.button == 0)
                        {
                            colors = eyes ? new PaintedCatColors(colors.Fur, choice) : new PaintedCatColors(choice, colors.Eyes);
                            RefreshColors();
                            Event.current.Use();
                        }
                    }
                    // The ring marks the swatch whose Id matches the current colour.
                    if (choice.Id == (eyes ? colors.Eyes.Id : colors.Fur.Id) && layout.Ring != null)
                    {
                        MockupRing ring = layout.Ring;
                        MockupCanvas.Draw(new Rect(swatch.Cx + ring.OffsetX, swatch.Cy + ring.OffsetY, ring.W, ring.H), canvas.Texture(ring.Texture));
                    }
                }
                // The TextField below has clear text colours, so it only takes input. The visible
                // name comes from the layout's "name" text further down, so under capture the name
                // still shows without an editable field.
                if (!capture.Enabled && layout.NameField != null) DrawName(MockupLayout.RectOf(layout.NameField));
                if (PanelHit("random"))
                {
                    colors = new PaintedCatColors(PaintedCatPalette.Fur[random.Next(PaintedCatPalette.Fur.Length)], PaintedCatPalette.Eyes[random.Next(PaintedCatPalette.Eyes.Length)]);
                    RefreshColors();
                }
                if (PanelHit("reset"))
                {
                    appearance = DefaultAppearance();
                    colors = PaintedCatPalette.FromAppearance(appearance);
                    RefreshColors();
                }
                foreach (MockupText text in layout.Texts)
                    canvas.Text(text.Id, text.Id == "name" ? appearance.Name : text.Key == null ? "" : FarmText.Get(text.Key));
                if (create) EnterFarm();
                if (back) Back();
                // The name-required note clears as soon as the name is no longer blank.
                if (statusKey == "start.name_required" && !string.IsNullOrWhiteSpace(appearance.Name)) statusKey = null;
                if (statusKey != null || hovered != null)
                {
                    Rect panel = layout.Piece("panel").Rect;
                    float width = panel.width - 40f;
                    Rect note = new Rect(panel.center.x - width * 0.5f, panel.yMax, width, 48f);
                    ui.Note(note, statusKey != null ? ui.Text(statusKey) : ui.Content(hovered));
                }
            }
            finally { canvas.End(); }
        }

        bool PanelHit(string id)
        {
            MockupButton button = canvas.Layout.Button(id);
            return !capture.Enabled && button != null && FarmAudio.Button(GUI.Button(button.Rect, GUIContent.none, GUIStyle.none));
        }

        void DrawName(Rect rect)
        {
            // All four states get clear text so that only the layout's styled name is visible over
            // the field.
            if (field == null) { field = new GUIStyle(GUIStyle.none) { fontSize = 46, alignment = TextAnchor.MiddleCenter, wordWrap = false }; foreach (GUIStyleState state in new[] { field.normal, field.hover, field.active, field.focused }) state.textColor = Color.clear; }
            field.font = ui.Font;
            Rect pencil = canvas.Layout.Button("pencil")?.Rect
                ?? new Rect(rect.xMax, rect.y, rect.height, rect.height);
            if (GUI.enabled && Event.current.type == EventType.MouseDown && Event.current.button == 0 && pencil.Contains(Event.current.mousePosition))
            {
                focusName = true;
                Event.current.Use();
            }
            GUI.SetNextControlName("ForemanName");
            // Names are limited to 16 characters.
            appearance.Name = GUI.TextField(rect, appearance.Name ?? "", 16, field);
            // Focus is requested only after the named control has been declared in this pass.
            if (focusName) { GUI.FocusControl("ForemanName"); focusName = false; }
        }

        void DrawCredits()
        {
            canvas.Begin("Credits");
            try
            {
                canvas.Dim(canvas.Layout.Dim);
                canvas.Piece("scroll");
                canvas.Piece("title_leaves");
                canvas.Logo();
                bool close = canvas.Button("close");
                foreach (MockupText text in canvas.Layout.Texts)
                {
                    // Texts without a localisation key get these fixed credit lines. A key always
                    // takes precedence.
                    string value = text.Id == "help" ? "Claude y GPT" : text.Id == "fonts" ? "DynaPuff, Nunito, Mochiy Pop One, ZCOOL KuaiLe (SIL OFL)" : text.Id == "made" ? "Unity" : text.Id == "music" ? "\"Cozy Music Sampler\" by Composer (composer.example) · CC BY 4.0" : string.Empty;
                    canvas.Text(text.Id, text.Key == null ? value : FarmText.Get(text.Key));
                }
                MockupPiece panelScroll = canvas.Layout.Piece("scroll");
                // A left press outside the scroll closes the credits.
                if (!capture.Enabled && GUI.enabled && Event.current.type == EventType.MouseDown && Event.current.button == 0 && panelScroll != null && !panelScroll.Rect.Contains(Event.current.mousePosition)) { close = true; Event.current.Use(); }
                if (close) Back();
            }
            finally { canvas.End(); }
        }

        void OnDestroy()
        {
            if (previewCamera != null)
            {
                // The camera is detached from the texture before the texture is released.
                previewCamera.targetTexture = null;
                GreyboxMaterials.Release(previewCamera.gameObject);
            }
            if (previewTexture != null)
            {
                previewTexture.Release();
                GreyboxMaterials.Release(previewTexture);
            }
            ui?.Dispose();
        }
    }
}
