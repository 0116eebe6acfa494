using System;
using System.Globalization;
using ValraVik.Core;

namespace ValraVik.Game;

/// <summary>The command-line contract shared by the desktop farm and its renderers.</summary>
public sealed class FarmLaunchOptions
{
    public bool Demo, FreshStart, SkipCreator, CleanCapture, SeasonShowcase, ShowcaseFarm;
    public bool Tour, Parade, Wallpaper, WallpaperDiag, NoWallpaper, PerfLog, PerfRun, PerfDesktop;
    public bool HiringOpen;
    public bool Isolated => Demo || SeasonShowcase || ShowcaseFarm || Tour || Parade ||
                            ColonyDemo || BrawlDemo || FenceDemo || MigrationDemo || AnimalsDemo ||
                            PerfRun;
    public bool ColonyDemo, BrawlDemo, FenceDemo, MigrationDemo, AnimalsDemo;
    /// <summary>Normal play always migrates; isolated reviews only in the migration demo or the islet perf run.</summary>
    public bool RealMigration => !Isolated || (MigrationDemo && !ColonyDemo) || PerfIslets;
    public bool PerfIslets;
    public double PerfSeconds = 60;
    public bool Watercolor = true;
    public int Fps = 60;
    public double Speed = 1.0, DemoSeconds = 3600.0, CaptureEvery = 60.0;
    public Season? Season;
    public WeatherKind? Weather;
    public string? CaptureDirectory, ReleaseReview, LoadSave;
    public double WallpaperSelfTest;

    /// <summary>Parses the fixed command-line contract.</summary>
    public static FarmLaunchOptions Parse(string[] args) =>
        Parse(args, FarmRelease.IsRelease, FarmRelease.DevelopmentFlags);

    public static FarmLaunchOptions Parse(string[] args, bool release, bool developmentFlags)
    {
        var options = new FarmLaunchOptions();
        // Every argument is tested against each flag, so order and repeats do not matter. The
        // brawl, fence, animals and migration demos also turn on ShowcaseFarm. Development-only
        // flags are ignored unless developmentFlags is set.
        foreach (var argument in args)
        {
            if (argument == "-seasonShowcase") options.SeasonShowcase = true;
            if (argument == "-farmDemo") options.Demo = true;
            if (argument == "-showcaseFarm") options.ShowcaseFarm = true;
            if (argument == "-autoTour") options.Tour = true;
            if (argument == "-animationParade") options.Parade = true;
            if (argument == "-colonyDemo") options.ColonyDemo = true;
            if (argument == "-brawlDemo") { options.BrawlDemo = true; options.ShowcaseFarm = true; }
            if (argument == "-fenceDemo") { options.FenceDemo = true; options.ShowcaseFarm = true; }
            if (argument == "-animalsDemo") { options.AnimalsDemo = true; options.ShowcaseFarm = true; }
            if (argument == "-migrationDemo") { options.MigrationDemo = true; options.ShowcaseFarm = true; }
            if (argument == "-freshStart") options.FreshStart = true;
            if (argument == "-skipCreator") options.SkipCreator = true;
            if (argument == "-hiringOpen") options.HiringOpen = true;
            if (argument == "-wallpaper") options.Wallpaper = true;
            if (developmentFlags && argument == "-wallpaperDiag") options.WallpaperDiag = true;
            if (argument == "-noWallpaper") options.NoWallpaper = true;
            if (argument == "-perfLog") options.PerfLog = true;
            if (argument == "-perfRun") { options.PerfRun = true; options.PerfLog = true; }
            if (developmentFlags && argument == "-perfDesktop") options.PerfDesktop = true;
            if (developmentFlags && argument == "-perfIslets") options.PerfIslets = true;
            if (argument == "-cleanCapture") options.CleanCapture = true;
        }

        // Set before value parsing so an explicit -speed overrides the 32× demo default.
        options.Speed = options.Demo ? 32.0 : 1.0;
        // Stops one short of the end so every option has a value to read. A trailing option with
        // no value is ignored, and a matched option skips its value.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "-season" && FarmSeasons.IsName(args[i + 1]))
            { options.Season = FarmSeasons.Parse(args[i + 1]); i++; continue; }
            // Only these four lowercase names pass. Parsing ignores case to map them onto the
            // enum.
            if (args[i] == "-weather" && args[i + 1] is "rain" or "storm" or "snow" or "clear")
            {
                options.Weather = (WeatherKind)Enum.Parse(typeof(WeatherKind), args[i + 1], true); i++; continue;
            }
            // These two take the next argument unconditionally, even if it is another flag.
            if (args[i] == "-captureDir") { options.CaptureDirectory = args[++i]; continue; }
            if (args[i] == "-loadSave") { options.LoadSave = args[++i]; continue; }
            if (developmentFlags && args[i] == "-patch391Review" &&
                args[i + 1] is "goals" or "birds" or "tutorial" or "merchant")
            { options.ReleaseReview = args[i + 1]; i++; continue; }
            if (args[i] == "-watercolor" && args[i + 1] is "0" or "1")
            { options.Watercolor = args[i + 1] == "1"; i++; continue; }
            // An invalid or non-positive fps falls through, matches nothing below and leaves 60.
            if (args[i] == "-fps" && int.TryParse(args[i + 1], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var fps) && fps > 0) { options.Fps = fps; i++; continue; }
            // Numeric options accept only positive finite values, and NaN fails the positive test.
            // A rejected value leaves the default, and the value is then read as the next option.
            if (double.TryParse(args[i + 1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value) && value > 0.0 &&
                !double.IsInfinity(value))
            {
                if (args[i] == "-speed") { options.Speed = value; i++; }
                else if (args[i] == "-demoSeconds") { options.DemoSeconds = value; i++; }
                else if (args[i] == "-captureEvery") { options.CaptureEvery = value; i++; }
                else if (developmentFlags && args[i] == "-wallpaperSelfTest")
                { options.WallpaperSelfTest = value; i++; }
                else if (args[i] == "-perfSeconds") { options.PerfSeconds = value; i++; }
            }
        }

        // Checked after parsing so the two flags may come in either order.
        if (options.SeasonShowcase && string.IsNullOrWhiteSpace(options.CaptureDirectory))
            throw new ArgumentException("-seasonShowcase requires -captureDir.");
        // Applied last so it sees the parsed speed and the final Isolated state.
        options.Speed = FarmRelease.RunSpeed(release, options.Isolated, options.Speed);
        // The review option survives only in a perf run.
        if (!options.PerfRun) options.ReleaseReview = null;
        return options;
    }
}
