using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValraVik.Game
{
    /// <summary>
    /// Scene root for one farm. Awake builds the rules, simulation, view, camera, input, HUD and
    /// audio; Update drives them each frame and autosaves. Scripted runs are chosen from
    /// command-line options.
    /// </summary>
    public sealed class FarmGame : MonoBehaviour
    {
        FarmRules rules; FarmView view; ColonyDemo colony;
        MigrationDemo migrationDemo;
        AnimalsDemo animalsDemo;
        public FarmSimulation Simulation { get; private set; }
        public FarmCameraRig CameraRig { get; private set; }
        public FarmInput Input { get; private set; }
        public FarmHud Hud { get; private set; }
        public FarmAudio Audio { get; private set; }
        public FarmCats Cats { get; private set; }
        public FarmView FarmView => view;
        public FarmPauseState Pause { get; } = new();
        readonly FarmCursor pointer = new();
        public WallpaperMode Wallpaper { get; private set; }
        public bool RenderSuspended { get; set; }
        public bool Initialized => initialized;

        float followBrawl;
        double nextBrawl = -1;

        double speed = 1;
        /// <summary>
        /// Both the setter and the getter pass through RunSpeed, so the stored value is already
        /// adjusted for release and isolated runs and reading it applies the same rule again.
        /// </summary>
        public double Speed { get => FarmRelease.RunSpeed(FarmRelease.IsRelease, Isolated, speed); set => speed = FarmRelease.RunSpeed(FarmRelease.IsRelease, Isolated, value); }
        public FarmViewMode View { get; private set; }
        public bool IsDemo => options != null && options.Demo;
        FarmDemo demo;
        public bool IsShowcase => options != null && options.SeasonShowcase;
        bool Isolated => options != null && options.Isolated;
        /// <summary>
        /// Season showcase and parade runs always capture without the HUD; demo and showcase farm
        /// runs do so only when CleanCapture is asked for. The second branch is reached only with
        /// options set.
        /// </summary>
        public bool CleanCapture => (IsShowcase || options != null && options.Parade) || ((IsDemo || (options != null && options.ShowcaseFarm)) && options.CleanCapture);
        FarmWind wind;
        public SeasonLook Seasons { get; private set; }

        FarmLaunchOptions options;
        FarmVideoRecorder recorder;
        FarmNavigationReview navigationReview;
        FarmReleaseReview releaseReview;
        public static string SavePath => FarmSaveSlots.SavePath(FarmSaveSlots.Active);
        float tourSeconds;
        bool tourDesktop;
        string savePath; float autosaveTimer; bool backupPending;
        bool capturing;
        bool initialized;

        void Awake()
        {
            // A second instance disables itself before migrating or touching any save.
            if (WallpaperStartup.SecondInstance)
            {
                enabled = false; return;
            }
            // Save migration runs before any save path or save file is read below.
            FarmSaveMigration.BeforeLoad();
            FarmUiSettings.Initialize();
            Application.runInBackground = true;
            QualitySettings.vSyncCount = 0;
            FarmStartCapture startCapture;
            // Bad arguments disable the farm and quit with exit code 2, the code every failed
            // scripted run below uses.
            try { startCapture = FarmStartCapture.Parse(Environment.GetCommandLineArgs()); }
            catch (ArgumentException error) { Debug.LogError(error.Message); enabled = false; Application.Quit(2); return; }
            // A start capture never builds the farm. It hands over to the creator scene or,
            // without one, to the start screen.
            if (startCapture.Enabled)
            {
                enabled = false;
                if (Application.CanStreamedLevelBeLoaded("CatCreator"))
                    UnityEngine.SceneManagement.SceneManager.LoadScene("CatCreator");
                else gameObject.AddComponent<FarmStartScreen>();
                return;
            }
            try
            {
                options = FarmLaunchOptions.Parse(Environment.GetCommandLineArgs());
            }
            catch (ArgumentException error)
            {
                Debug.LogError(error.Message);
                enabled = false;
                Application.Quit(2);
                return;
            }
            if (!Isolated) Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
            // The start screen flags are read once and cleared so a later scene load does not
            // reuse them.
            var resumeOnLoad = FarmStartScreen.ResumeOnLoad;
            FarmStartScreen.ResumeOnLoad = false;
            // Wallpaper startup needs an existing save, and it skips the cat creator.
            var willWallpaper = options.Wallpaper && !Isolated && File.Exists(SavePath);
            // Leaving for the creator before initialized is set keeps Update, LateUpdate, OnGUI
            // and Save inert here.
            if ((!Isolated || options.Tour) && !options.SkipCreator && !resumeOnLoad && !willWallpaper
                && !FarmStartScreen.HasShownStartScreen && Application.CanStreamedLevelBeLoaded("CatCreator"))
            { UnityEngine.SceneManagement.SceneManager.LoadScene("CatCreator"); return; }
            Application.targetFrameRate = options.Fps;
            if (options.PerfLog) { FarmPerf.Enable(); FarmSimulation.Profiling = true; }
            // An explicit -speed argument, or any isolated run, takes the launch option; otherwise
            // the speed from UI settings is used. Watercolour follows the same rule with
            // -watercolor.
            Speed = Isolated || Array.IndexOf(Environment.GetCommandLineArgs(), "-speed") >= 0 ? options.Speed : FarmUiSettings.Speed;
            savePath = SavePath;
            bool fresh;
            try
            {
                var asset = Resources.Load<TextAsset>("Rules/rules");
                if (asset == null) throw new InvalidOperationException("No se encontraron las reglas de la granja.");
                rules = FarmRules.FromJson(asset.text);
                if (options.AnimalsDemo) rules.EnableAnimals();
                // Showcase farm and tour runs default to 20 starting helpers unless -startCats
                // says otherwise; 0 keeps the rules' count. The animals demo keeps the rules' count,
                // as a crowd of idle cats would take its rancher's chores (the day's eggs).
                var startCats = FarmVideoRecorder.IntArg("-startCats", options.ShowcaseFarm && !options.AnimalsDemo || options.Tour ? 20 : 0);
                if (startCats > 0) rules.Start.Helpers = startCats;
                fresh = options.FreshStart || FarmStartScreen.NewFarmOnLoad;
                FarmStartScreen.NewFarmOnLoad = false;
                // A normal, non-fresh start reads the player's save. Otherwise a perf run with
                // LoadSave reads that file through LoadCopy, and anything else starts from a new
                // state.
                var saved = !Isolated && !fresh ? LoadSave()
                    : options.PerfRun && options.LoadSave != null ? LoadCopy(options.LoadSave) : null;
                // A fresh start over an existing save keeps that save as ".bak" on the first
                // successful Save.
                backupPending = !Isolated && fresh && File.Exists(savePath);
                Simulation = new FarmSimulation(rules, IsShowcase ? SeasonShowcase.Create(rules) : saved ?? NewState());
                Simulation.AlwaysOpenMarket = IsDemo || IsShowcase || options.ShowcaseFarm;
                Simulation.MigrationEnabled = options.RealMigration;
                // Time away is the tick difference in seconds; for example, 36,000,000,000 ticks
                // is 3600 seconds. Saves stamped zero or less skip it.
                if (saved != null && !Isolated && saved.SavedAtUtcTicks > 0)
                    Simulation.ApplyTimeAway((DateTime.UtcNow.Ticks - saved.SavedAtUtcTicks) / (double)TimeSpan.TicksPerSecond);
                Simulation.State.WeatherOverride = options.Weather;
                if (options.HiringOpen && Isolated) Simulation.SetHiring(true);
                if (options.ShowcaseFarm || options.Tour) ShowcaseFarm.Build(Simulation.State, rules, 2026);
                if (options.AnimalsDemo) animalsDemo = new AnimalsDemo(Simulation);
                if (options.MigrationDemo && options.RealMigration) migrationDemo = new MigrationDemo(Simulation, Debug.Log);
                // Wind reads the appearance seed, so it must be built after Simulation. NewGame
                // rebuilds it for the same reason.
                wind = CreateWind();
                Cats = new FarmCats(Simulation.State, Isolated);
                CameraRig = new FarmCameraRig(rules);
                FarmWatercolorFeature.Enabled = Isolated || Array.IndexOf(Environment.GetCommandLineArgs(), "-watercolor") >= 0 ? options.Watercolor : FarmUiSettings.Watercolour;
                FarmWatercolorFeature.TargetCamera = CameraRig.Camera;
                view = new FarmView(rules, transform, Cats, IsShowcase);
                view.ConfigureGround(Simulation);
                if (!FarmRelease.IsRelease && Isolated && options.LoadSave != null &&
                    options.CaptureDirectory != null &&
                    Array.IndexOf(Environment.GetCommandLineArgs(), "-navigationReview") >= 0)
                    navigationReview = new FarmNavigationReview(Simulation, options.CaptureDirectory);
                Seasons = new SeasonLook(rules, options.Season);
                Hud = new FarmHud(this);
                Input = new FarmInput(this);
                Wallpaper = new WallpaperMode(this, options);
                Audio = FarmAudio.Create(transform, this);
                ApplySeason();
                // The first refresh and a snapped framing place the camera before the first frame
                // is drawn.
                view.Refresh(Simulation.State, 1, 0, (float)Speed, false);
                UpdateFraming(0, true);
                if (!Isolated && FarmUiSettings.DesktopStart) SetView(FarmViewMode.Desktop, true);
                if (options.PerfRun && options.PerfDesktop) SetView(FarmViewMode.Desktop, true);
                if (IsDemo && !IsShowcase) demo = new FarmDemo(Simulation, options);
                if (options.Parade)
                {
                    Speed = 0;
                    AnimationParade.Attach(this);
                }
                if (options.ColonyDemo)
                {
                    colony = ColonyDemo.Attach(this);
                }
                if (options.MigrationDemo && options.RealMigration) SetView(FarmViewMode.Desktop, true);
                // The first staged brawl comes 8 simulated seconds into the run.
                if (options.BrawlDemo && Isolated) nextBrawl = Simulation.State.SimTime + 8;
                if (options.FenceDemo && Isolated)
                {
                    var fence = Simulation.StageFence() ? Simulation.State.Fence : null;
                    Debug.Log(fence == null ? "[FenceDemo] no fence could be staged"
                        : $"[FenceDemo] axis {fence.Axis} line {fence.Line}, " +
                          $"{Simulation.State.Buildings.FindAll(b => b.Type == "fence").Count} segments, " +
                          $"{Simulation.State.Buildings.FindAll(b => b.Type == "fence_gate").Count} gates");
                }
                recorder = FarmVideoRecorder.Ensure();
                recorder?.StartRamp();
                if (navigationReview != null)
                {
                    // While gardenCapture is set only snapped framing gets through, so the camera
                    // stays on the garden.
                    gardenCapture = true;
                    CameraRig.SnapGarden(navigationReview.Bounds);
                }
                if (options.PerfRun && options.ReleaseReview != null && options.CaptureDirectory != null)
                    releaseReview = new FarmReleaseReview(this, options.ReleaseReview, options.CaptureDirectory);
                // Update, LateUpdate, OnGUI and Save do nothing until this is set, so a failure
                // above leaves the farm inert.
                initialized = true;
                if (options.Wallpaper) Wallpaper.RequestEnter();
                if (IsShowcase) StartCoroutine(CaptureSeasons());
                if (options.AnimalsDemo && options.CaptureDirectory != null)
                    StartCoroutine(AnimalsDemoCapture.Run(this, animalsDemo, options.CaptureDirectory));
                if (!options.AnimalsDemo && options.PerfRun && options.LoadSave == null && options.CaptureDirectory != null)
                    StartCoroutine(NewFarmCapture.Run(this, options.CaptureDirectory));
                // Message priority: new grid, then expanded world, then demo, then welcome.
                Hud.MessageText(Simulation.State.NewGrid ? "message.new_grid"
                    : Simulation.State.WorldExpanded ? "message.world_expanded"
                    : IsDemo ? "message.demo" : "message.welcome");
            }
            catch (Exception error)
            {
                // Any startup failure disables the component. Only isolated runs quit, with code
                // 2, so a player's window stays open with the error logged.
                Debug.LogError("No se pudo iniciar la granja: " + error);
                enabled = false;
                if (Isolated) Application.Quit(2);
            }
        }

        FarmState LoadCopy(string path)
        {
            // Unlike LoadSave, a failed copy is left where it is and the run goes on with a new
            // state.
            try { return FarmSaveIO.LoadFile(path, rules); }
            catch (Exception error) when (error is FormatException || error is IOException || error is UnauthorizedAccessException)
            { Debug.LogWarning($"[Perf] could not load {path}: {error.Message}"); return null; }
        }

        FarmState LoadSave()
        {
            if (!File.Exists(savePath)) return null;
            try { return FarmSaveIO.LoadFile(savePath, rules); }
            catch (FormatException error)
            {
                // Version 1 saves and unreadable saves are both moved aside under a name stamped
                // with the UTC time to the second. "-1", "-2" and so on are added until the name
                // is free, so no earlier copy is overwritten and the next Save writes a new file
                // at the usual path.
                var v1 = error is SaveVersionException versionError && versionError.Version == 1;
                var kept = savePath + (v1 ? ".v1-" : ".bad-") + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                var target = kept;
                for (var suffix = 1; File.Exists(target); suffix++) target = kept + "-" + suffix;
                File.Move(savePath, target);
                Debug.LogWarning((v1 ? "La partida es de versión 1 y no es compatible. Se conservó en "
                    : "La partida estaba dañada. Se conservó en ") + target + ". Se iniciará una granja nueva. " + error.Message);
                return null;
            }
            catch (IOException error) { Debug.LogWarning("No se pudo leer la partida: " + error.Message); return null; }
            catch (UnauthorizedAccessException error) { Debug.LogWarning("No se pudo leer la partida: " + error.Message); return null; }
        }

        IEnumerator Start()
        {
            // Crop icon models render one frame after Awake, and only if startup succeeded.
            yield return null;
            if (initialized) view.CropIcons.RenderModels();
        }

        bool capturePanelDone;
        string capturePanel;

        void OpenCapturePanel()
        {
            if (capturePanelDone) return;
            // -openPanel is read once. A missing flag or a flag with no value gives an empty name,
            // which ends panel capture for good.
            if (capturePanel == null)
            {
                var args = Environment.GetCommandLineArgs();
                var i = Array.IndexOf(args, "-openPanel");
                capturePanel = i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
            }
            if (capturePanel.Length == 0) { capturePanelDone = true; return; }
            // Waits for two simulated seconds in game view with no panel open. Cases that do not
            // set capturePanelDone run again whenever these hold.
            if (Simulation.State.SimTime < 2 || View != FarmViewMode.Game || Hud.Panels.IsOpen) return;
            switch (capturePanel)
            {
                case "schedule": Hud.Panels.OpenSchedule(); break;
                case "merchant": Hud.Panels.OpenMerchant(); break;
                // Selling opens only in non-release isolated runs; elsewhere the name is ignored.
                case "merchantselling" when FarmRelease.IsRelease || !Isolated: break;
                case "merchantselling": Hud.Panels.OpenMerchantSelling(); break;
                case "merchantbasket": Hud.Panels.OpenMerchant(); Hud.Panels.FillBasketForCapture(); break;
                case "housemenu":
                    if (!Hud.PlotMenu.IsOpen) Hud.PlotMenu.Open(Simulation.HouseAnchor);
                    // House now reads like the other plot menus: open it, then the house opens.
                    capturePanelDone = Hud.Panels.IsHouse;
                    break;
                case "housepaint":
                    // Through the normal path, so the intent rides with the order to a helper far off.
                    capturePanelDone = Simulation.OrderAvatar(Simulation.HouseAnchor,
                        AvatarOrderKind.Paint, "roof:slate");
                    break;
                case "album": Hud.Panels.OpenAlbum(); break;
                // Opens the second helper's card, or id 0 when there is at most one helper.
                case "catcard": Hud.Panels.Open("CatCard", Simulation.State.Helpers.Count > 1 ? Simulation.State.Helpers[1].Id : 0); break;
            }
        }

        public void ToggleView() => SetView(View == FarmViewMode.Game ? FarmViewMode.Desktop : FarmViewMode.Game);
        public void CycleSeason() { Seasons.Cycle(Time.unscaledTime); ApplySeason(); }

        bool gardenCapture;
        void Update()
        {
            if (!initialized) return;
            FarmPerf.Frame();
            // Perf runs without a capture directory quit once PerfSeconds + 5 seconds have passed
            // since startup. Perf runs that loaded a save and have a capture directory take one
            // screenshot instead, and PerfShot quits. Perf runs with a capture directory but no
            // loaded save match neither branch and are left to NewFarmCapture.
            if (options.PerfRun && (options.CaptureDirectory == null || options.LoadSave != null)
                && Time.realtimeSinceStartup > options.PerfSeconds + 5
                && (options.LoadSave == null || options.CaptureDirectory == null)) Application.Quit();
            else if (options.PerfRun && (options.CaptureDirectory == null || options.LoadSave != null)
                && Time.realtimeSinceStartup > options.PerfSeconds + 5 && !perfShot) { perfShot = true; StartCoroutine(PerfShot()); }
            // Recording runs at a fixed per-frame step, so the video's speed is frames x this, not
            // wall time between frames.
            var dt = recorder != null ? recorder.FrameSeconds : Time.unscaledDeltaTime;
            // Frame time is capped at half a second for wallpaper, input, rendering and the
            // simulation step, so a long stall does not arrive as one large jump.
            Wallpaper?.Update(Mathf.Min(dt, 0.5f));
            FarmPerf.Begin();
            // Input is off during navigation review, season showcase and wallpaper mode. Otherwise
            // any click or key press counts as care.
            if (navigationReview == null && !IsShowcase && Wallpaper?.IsOn != true)
            { var mouse = Mouse.current; if (mouse?.leftButton.wasPressedThisFrame == true || mouse?.rightButton.wasPressedThisFrame == true || Keyboard.current?.anyKey.wasPressedThisFrame == true) Simulation.RecordCare(); Input.Update(Mathf.Min(dt, 0.5f)); }
            var mouseButton = Mouse.current?.leftButton;
            // With a panel or pause open, the cursor shows Inspect whatever tool is selected.
            pointer.Update(Hud.Panels.IsOpen || Pause.IsOpen ? FarmTool.None : Input.Tool, View == FarmViewMode.Game && Application.isFocused && !IsShowcase && !IsDemo && Wallpaper?.IsOn != true, mouseButton?.isPressed == true, mouseButton?.wasPressedThisFrame == true, Time.unscaledTime);
            FarmPerf.End(0);
            OpenCapturePanel();
            wind.Advance(dt);
            FarmWindGlobals.Publish(wind);
            // After the recorder's warm-up its ramp sets Speed. During warm-up the step runs at 16
            // instead.
            if (recorder != null && recorder.HasRamp && !recorder.WarmingUp(Simulation.State.SimTime))
                Speed = recorder.RampSpeed;
            var step = Pause.SimulationSeconds(Math.Min(dt, 0.5), FarmRelease.RunSpeed(FarmRelease.IsRelease, Isolated, recorder != null && recorder.WarmingUp(Simulation.State.SimTime) ? 16 : Speed));
            if (recorder != null && recorder.Orbit) CameraRig.Showcase(recorder.OrbitYaw, recorder.OrbitZoom);
            if (options.Tour && !tourDesktop)
            {
                tourSeconds += dt;
                if (tourSeconds > 6)
                {
                    tourDesktop = true;
                    SetView(FarmViewMode.Desktop);
                }
            }
            if (step > 0)
            {
                FarmPerf.Begin();
                migrationDemo?.Prepare();
                animalsDemo?.Prepare();
                // Only one driver advances per frame: navigation review, then the scripted demo,
                // then the simulation. The season showcase never advances.
                if (navigationReview != null) navigationReview.Step(dt);
                else if (demo != null) demo.Advance(step);
                else if (!IsShowcase)
                {
                    // Reassigned every step so the settings toggle applies without a restart.
                    Simulation.State.ColonyTrade = FarmUiSettings.ColonyTrade || options.MigrationDemo;
                    Simulation.Advance(step);
                }
                migrationDemo?.Observe();
                FarmPerf.AddSub(5, Simulation.TickCropMs);
                FarmPerf.AddSub(6, Simulation.TickScanMs);
                FarmPerf.End(1);
            }
            // Brawl staging runs even when the step is zero, so the camera follow still times out.
            if (nextBrawl >= 0) StageBrawl(dt);
            if (View == FarmViewMode.Desktop)
            {
                FarmAchievements.DesktopTime(Simulation.State, rules, dt);
                FarmTutorial.DesktopEntered(Simulation);
                Hud.RequestMini("desktop");
            }
            // Runs every frame; the view only gets a new season when Refresh reports a change.
            ApplySeason();
            Audio.Tick(dt, Simulation.Clock, Seasons.Current, FarmWeather.At(Simulation.State, rules), wind.Strength);
            if (!RenderSuspended)
            {
                FarmPerf.Begin();
                view.Refresh(Simulation.State, Mathf.Min(dt, 0.5f), recorder != null ? (float)recorder.Seconds : Time.unscaledTime, (float)Speed, View == FarmViewMode.Game && Input.ShowLand, VisibleGround());
                navigationReview?.Record(view);
                FarmPerf.End(2);
                FarmPerf.Begin();
                UpdateFraming(dt);
                FarmPerf.End(3);
            }
            Hud.ConsumeEvents();
            releaseReview?.Step(dt);
            if (demo != null && demo.CapturePending && !capturing) StartCoroutine(CaptureFrame());
            // Autosave counts frame time and pauses while the pause menu is open. The timer resets
            // to 0 rather than subtracting 30, so any overshoot is dropped.
            if (!Isolated && FarmUiSettings.Autosave && !Pause.IsOpen)
            {
                autosaveTimer += dt;
                if (autosaveTimer >= 30) { autosaveTimer = 0; Save(); }
            }
        }

        void ApplySeason()
        {
            if (Seasons.Refresh(Simulation.State.SimTime, IsShowcase)) view.SetSeason(Seasons.Current);
            Seasons.PublishSnow();
            Seasons.PublishWeather(Simulation.State);
        }
        /// <summary>
        /// Wind is centred on the grid and reaches half its diagonal plus 2. For a 100 by 60 grid
        /// with cell size 1 that is centre (49.5, 29.5) and radius about 58.3 + 2 = 60.3.
        /// </summary>
        FarmWind CreateWind() => new(Simulation.State.AppearanceSeed,
            (rules.Grid.Width - 1) * 0.5 * rules.Grid.CellSize,
            (rules.Grid.Height - 1) * 0.5 * rules.Grid.CellSize,
            Math.Sqrt(rules.Grid.Width * rules.Grid.Width + rules.Grid.Height * rules.Grid.Height) * 0.5 * rules.Grid.CellSize + 2);

        /// <summary>
        /// Takes four shots per season (game, desktop, garden crops and fruit trees), written as
        /// season_&lt;name&gt;_&lt;viewpoint&gt;.png. Any failure quits with 2, and a full pass
        /// quits with 0.
        /// </summary>
        IEnumerator CaptureSeasons()
        {
            capturing = true;
            string output;
            try
            {
                output = Path.GetFullPath(options.CaptureDirectory);
                Directory.CreateDirectory(output);
            }
            catch (Exception error)
            {
                Debug.LogError("Season capture directory: " + error);
                Application.Quit(2);
                yield break;
            }
            foreach (Season season in Enum.GetValues(typeof(Season)))
            {
                Seasons.Override(season);
                ApplySeason();
                for (var frame = 0; frame < 4; frame++)
                {
                    SetView(frame == 1 ? FarmViewMode.Desktop : FarmViewMode.Game, true);
                    if (frame == 2) CameraRig.SnapGarden(SeasonGardenBounds(false));
                    if (frame == 3) CameraRig.SnapGarden(SeasonGardenBounds(true));
                    // Holds the camera on the snapped bounds for the two garden shots only.
                    gardenCapture = frame >= 2;
                    yield return new WaitForEndOfFrame();
                    Texture2D image = null;
                    var failed = false;
                    try
                    {
                        image = ScreenCapture.CaptureScreenshotAsTexture();
                        var viewpoint = frame == 0 ? "game" : frame == 1 ? "desktop"
                            : frame == 2 ? "garden" : "trees";
                        File.WriteAllBytes(Path.Combine(output, "season_" + FarmSeasons.Name(season) + "_" + viewpoint + ".png"), image.EncodeToPNG());
                    }
                    catch (Exception error)
                    {
                        Debug.LogError("Season capture: " + error);
                        failed = true;
                    }
                    finally
                    {
                        if (image != null) Destroy(image);
                    }
                    if (failed)
                    {
                        Application.Quit(2);
                        yield break;
                    }
                }
                gardenCapture = false;
            }
            Application.Quit();
        }
        bool perfShot;

        IEnumerator PerfShot()
        {
            yield return new WaitForEndOfFrame();
            var image = ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                Directory.CreateDirectory(options.CaptureDirectory);
                File.WriteAllBytes(Path.Combine(options.CaptureDirectory, "perf_" + (View == FarmViewMode.Desktop ? "desktop" : "game") + ".png"), image.EncodeToPNG());
            }
            catch (Exception error) { Debug.LogError("Perf shot: " + error); }
            finally { Destroy(image); }
            // One close-up per colony, from what the islet holds: a sparse islet still yields a readable shot.
            if (options.PerfIslets && view.Migration != null)
            {
                SetView(FarmViewMode.Game, true);
                if (options.PerfIslets && view.Migration != null)
                    foreach (var colony in Simulation.State.Colonies)
                        if (view.Migration.TryIsletBounds(colony.Islet, out var bounds))
                        {
                            gardenCapture = true;
                            CameraRig.SnapGarden(bounds);
                            // One frame for the camera to land, then one for it to render, so the screenshot
                            // is not of whatever the camera happened to pass through.
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            var zoomed = ScreenCapture.CaptureScreenshotAsTexture();
                            try { File.WriteAllBytes(Path.Combine(options.CaptureDirectory, "perf_islet_" + colony.Islet + ".png"), zoomed.EncodeToPNG()); }
                            catch (Exception error) { Debug.LogError("Perf islet shot: " + error); }
                            finally { Destroy(zoomed); }
                        }
            }
            Application.Quit();
        }

        /// <summary>
        /// Returns the showcase crop cells as one box, from the ground to 1.3 cells high. The first
        /// flag keeps the default box at the origin out of the union; with no crops the result is
        /// that zero-size default.
        /// </summary>
        Bounds SeasonGardenBounds(bool trees)
        {
            if (trees) return view.FruitTreeBounds;
            var bounds = default(Bounds);
            var first = true;
            void Add(Vector3 min, Vector3 max)
            {
                if (first) { bounds = new(min, Vector3.zero); first = false; }
                else bounds.Encapsulate(min);
                bounds.Encapsulate(max);
            }
            foreach (var candidate in SeasonShowcase.Crops(rules))
                Add(GridPresentation.AtHeight(rules.Grid.ToWorld(candidate.X - .5f, candidate.Y - .5f), 0),
                    GridPresentation.AtHeight(rules.Grid.ToWorld(candidate.X + .5f, candidate.Y + .5f), 1.3f * rules.Grid.CellSize));
            return bounds;
        }

        /// <summary>
        /// Shoots game then desktop, and always returns to the view it started in, also when a shot
        /// fails.
        /// </summary>
        IEnumerator CaptureFrame()
        {
            capturing = true;
            var original = View;
            foreach (var mode in new[] { FarmViewMode.Game, FarmViewMode.Desktop })
            {
                SetView(mode, true);
                yield return new WaitForEndOfFrame();
                Texture2D image = null;
                var failed = false;
                try
                {
                    image = ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(demo.CapturePath(mode), image.EncodeToPNG());
                }
                catch (Exception error)
                {
                    Debug.LogError("No se pudo capturar la demostración: " + error);
                    demo.Fail();
                    failed = true;
                }
                finally { if (image != null) Destroy(image); }
                if (failed) { SetView(original, true); capturing = false; yield break; }
            }
            demo.CaptureFinished(view.Islands.DesktopCellCount, CameraRig.Distance);
            SetView(original, true);
            capturing = false;
        }

        public void SetView(FarmViewMode mode, bool snap = false)
        {
            // Only an actual change ends gestures, closes panels and stops camera follow. The rest
            // is reapplied even for the same mode.
            if (mode != View) { Input?.EndGesture(); Hud?.Panels.Close(); CameraRig.StopFollow(); }
            View = mode;
            view.SetView(mode);
            CameraRig.SetView(mode, snap);
            UpdateFraming(0, snap);
        }

        void UpdateFraming(float dt, bool snap = false)
        {
            // During garden captures only snapped framing passes.
            if (gardenCapture && !snap) return;
            var desktop = View == FarmViewMode.Desktop;
            var framed = view.Islands.FullBounds;
            // Desktop view frames the current desktop bounds; game view uses the recent desktop
            // bounds instead.
            var framedDesktop = desktop ? view.Islands.DesktopBounds : view.Islands.RecentDesktopBounds;
            // The house point, 3.4 high, is always inside both boxes.
            var house = GridPresentation.AtHeight(rules.Grid.ToWorld(rules.Places.House.ToVec2()), 3.4f);
            framed.Encapsulate(house);
            framedDesktop.Encapsulate(house);
            CameraRig.SetBounds(framed, framedDesktop);
            var desktopPoints = desktop ? view.Islands.DesktopFramePoints : view.Islands.RecentDesktopFramePoints;
            // Each extension below calls SetBounds again, so the rig always gets the widest boxes.
            if (colony != null && colony.HasIslet)
            {
                framedDesktop.Encapsulate(colony.Bounds);
                CameraRig.SetBounds(framed, framedDesktop);
                desktopPoints = colony.Merge(desktopPoints);
            }
            var fullPoints = view.Islands.FullFramePoints;
            if (view.Migration?.HasIslets == true)
            {
                framed.Encapsulate(view.Migration.Bounds);
                framedDesktop.Encapsulate(view.Migration.Bounds);
                CameraRig.SetBounds(framed, framedDesktop);
                fullPoints = view.Migration.Merge(fullPoints, false);
                desktopPoints = view.Migration.Merge(desktopPoints, true);
            }
            CameraRig.SetFramePoints(fullPoints, desktopPoints, house);
            CameraRig.SetGround(view.Islands.FullOutline, (desktop ? view.Islands.DesktopBounds : view.Islands.RecentDesktopBounds).center);
            CameraRig.SetHudFreeArea(Hud != null ? Hud.FreeAreaScreenFraction() : new(.5f, .5f));
            CameraRig.Frame(dt, snap);
        }

        void StageBrawl(float dt)
        {
            var state = Simulation.State;
            // Wait for the brawl to finish (the held request ends with it), then cool off before the next.
            if (state.Fight != null) { followBrawl = 6; nextBrawl = state.SimTime + 40; return; }
            // When the follow time runs out, the camera leaves the cat and swaps to the 0.45
            // showcase.
            if (followBrawl > 0 && (followBrawl -= dt) <= 0) { CameraRig.StopFollow(); CameraRig.Showcase(0, .45f); }
            if (state.SimTime < nextBrawl) return;
            nextBrawl = state.SimTime + 40;
            var cats = Simulation.StageBrawl();
            if (cats.Count > 0) { CameraRig.Follow(Simulation.Helper(cats[0])); CameraRig.Showcase(0, .2f); }
        }

        /// <summary>
        /// Only game view culls to the visible ground, with a margin of six cells.
        /// </summary>
        Bounds? VisibleGround() => View != FarmViewMode.Game ? null : new Bounds?(CameraRig.VisibleGround(6 * rules.Grid.CellSize));

        void LateUpdate()
        {
            if (!initialized || RenderSuspended) return;
            FarmPerf.Begin();
            view.Draw(CameraRig.Camera, Time.unscaledTime, CameraRig.Distance, VisibleGround());
            // Migration animates at Speed only while a one-second probe through the pause state
            // would advance the simulation.
            view.Migration?.Draw(CameraRig.Camera, Time.unscaledDeltaTime,
                Pause.SimulationSeconds(1, Speed) > 0 ? (float)Speed : 0);
            FarmPerf.End(4);
        }

        void OnGUI()
        {
            // Clean captures leave out the HUD entirely.
            if (!initialized || CleanCapture || RenderSuspended) return;
            FarmPerf.Begin();
            Hud.Draw(view);
            FarmPerf.End(5);
        }

        /// <summary>
        /// Writes to a temporary file and then replaces the save, so a failed write leaves the last
        /// good save. Isolated runs and failed starts never save. Only IO and access errors are
        /// caught and reported.
        /// </summary>
        public bool Save()
        {
            if (!initialized || Isolated) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                var temp = savePath + ".tmp";
                // Stamped before serializing so the next load can apply time away.
                Simulation.State.SavedAtUtcTicks = DateTime.UtcNow.Ticks;
                File.WriteAllText(temp, FarmSaveIO.ToJson(Simulation.State), new UTF8Encoding(false));
                // The backup copy is taken before the replace, once after a fresh start.
                if (backupPending && File.Exists(savePath)) File.Copy(savePath, savePath + ".bak", true);
                // File.Replace needs an existing destination, so the first save moves the file
                // instead.
                if (File.Exists(savePath)) File.Replace(temp, savePath, null);
                else File.Move(temp, savePath);
                backupPending = false;
                Hud.MessageText("message.saved");
                return true;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            { Debug.LogWarning("No se pudo guardar la partida: " + error.Message); Hud.MessageText("message.save_failed"); return false; }
        }

        public void SetPause(bool open)
        {
            // The panel sound plays only on an actual change.
            if (Pause.IsOpen != open) FarmAudio.Panel(open);
            if (!open) PauseMenu.CancelHotkeyRecording();
            Pause.SetOpen(open);
            if (!open) return;
            Hud.Panels.Close();
            Input.EndGesture();
            Input.Tool = FarmTool.None;
        }
        public void TogglePause() => SetPause(!Pause.IsOpen);

        public void ReturnToTitle()
        {
            if (!Application.CanStreamedLevelBeLoaded("CatCreator")) { Hud.MessageText("message.creator_missing"); return; }
            // Leaves only after a successful save, so isolated runs, where Save returns false,
            // stay on the farm.
            if (!Save()) return;
            FarmStartScreen.EditOnLoad = false;
            FarmStartScreen.ResumeOnLoad = false;
            UnityEngine.SceneManagement.SceneManager.LoadScene("CatCreator");
        }

        public void NewGame()
        {
            // Isolated runs cannot start a new game.
            if (Isolated) return;
            Input.EndGesture(); Hud.ClosePlotMenu(); Hud.Panels.Close(); CameraRig.StopFollow();
            view.Dispose();
            Simulation = new FarmSimulation(rules, NewState());
            Simulation.MigrationEnabled = options.RealMigration;
            Simulation.State.WeatherOverride = options.Weather;
            if (options.HiringOpen && Isolated) Simulation.SetHiring(true);
            wind = CreateWind();
            Cats = new FarmCats(Simulation.State, Isolated);
            view = new FarmView(rules, transform, Cats, IsShowcase);
            view.ConfigureGround(Simulation);
            // This rebuild is only reachable from play, so warming the farming icons here costs nothing at
            // launch and removes the one-time hitch.
            view.CropIcons.RenderModels();
            Input = new FarmInput(this);
            Seasons.Refresh(Simulation.State.SimTime, false);
            view.SetSeason(Seasons.Current);
            Seasons.PublishSnow();
            view.Refresh(Simulation.State, 1, Time.unscaledTime, (float)Speed);
            view.SetView(View);
            CameraRig.Reset();
            UpdateFraming(0, true);
            // The farm being replaced is kept as ".bak" on the next save.
            backupPending = File.Exists(savePath);
            autosaveTimer = 0;
            Hud.MessageText("message.new_game");
        }

        /// <summary>
        /// Isolated runs always pass 1234, so they repeat; other runs draw a random number seeded
        /// from the clock ticks.
        /// </summary>
        FarmState NewState() => FarmState.Create(rules, Isolated ? 1234 : new System.Random((int)DateTime.UtcNow.Ticks).Next(), !Isolated || options.PerfRun && options.LoadSave == null);

        void OnApplicationQuit()
        {
            Wallpaper?.Shutdown();
            // Closing the game saves if autosave is on.
            if (initialized && !Isolated && FarmUiSettings.Autosave) Save();
        }
        void OnDestroy()
        {
            // Clears the shared watercolour camera only if it is still this farm's.
            if (CameraRig != null && FarmWatercolorFeature.TargetCamera == CameraRig.Camera)
                FarmWatercolorFeature.TargetCamera = null;
            Wallpaper?.Shutdown();
            Seasons?.Dispose();
            // Globals are cleared only if this farm published wind.
            if (wind != null) FarmWindGlobals.Clear();
            view?.Dispose();
            Hud?.Dispose();
            pointer.Reset();
        }
    }
}
