using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValraVik.Tests;

// Runs of the built Player (stubs/Player) cannot overlap: a normal start takes the game's
// one-copy lock, so a second one would stand aside as a second copy.
[CollectionDefinition("Player host", DisableParallelization = true)]
public class PlayerHostCollection { }

static class PlayerProcess
{
    // tests/ValraVik.Tests/bin/<configuration>/<tfm>/ -> stubs/Player/bin/<configuration>/<tfm>/Player.dll
    static string Dll()
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = bin.Parent.Parent.Parent.Parent.Parent.FullName;
        return Path.Combine(root, "stubs", "Player", "bin", bin.Parent.Name, bin.Name, "Player.dll");
    }

    // Starts the Player in folder with saves and settings in data, calls watch while it runs,
    // and returns its exit code and log.
    internal static (int code, string log) Run(string folder, string data, string[] args, Action<Process> watch = null)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Dll());
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["VALRAVIK_DATA_PATH"] = data;
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        watch?.Invoke(process);
        if (!process.WaitForExit(180_000)) process.Kill(true);
        process.WaitForExit();
        return (process.ExitCode, output.Result + error.Result);
    }
}

// The game started as a person starts it: `dotnet Player.dll [flags]` in a child process, with
// saves and settings in a temporary folder (VALRAVIK_DATA_PATH) and a frame limit (-hostFrames).
[Collection("Player host")]
public sealed class StartTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("valravik-start-").FullName;
    string Data => Path.Combine(folder, "data");
    string SavePath => Path.Combine(Data, "valravik-save.json");

    public void Dispose() => Directory.Delete(folder, true);

    (int code, string log) Run(string[] args, Action<Process> watch = null) => PlayerProcess.Run(folder, Data, args, watch);

    JObject Save() => JObject.Parse(File.ReadAllText(SavePath));

    [Fact]
    public void WithNoFlagsTheFarmHandsOverToTheTitleScreen()
    {
        var (code, log) = Run(new[] { "-hostFrames", "60" });
        Assert.True(code == 0, log);
        Assert.Contains("[Player] quit after frame 60 in scene CatCreator: CatCreatorScreen (CatCreatorScreen off, FarmStartScreen)", log);
    }

    [Fact]
    public void AnInputScriptLeavesTheSplashAndQuitsFromTheTitle()
    {
        // Any key leaves the splash; the title's Quit button (layout V02/Title) ends the run.
        var script = Path.Combine(folder, "quit.txt");
        File.WriteAllText(script, "10 key Space\n20 click 960 860\n");
        var (code, log) = Run(new[] { "-hostFrames", "300", "-hostInput", script });
        Assert.True(code == 0, log);
        Assert.Contains("[Player] quit after frame 21 in scene CatCreator", log);
    }

    [Fact]
    public void AFreshFarmIsBuiltRunsAutosavesAndSavesOnQuit()
    {
        // -fps 2: each frame is half a second, so the 30 s autosave comes at frame 60 and the run
        // ends at 200 s of farm time.
        double autosaved = -1;
        var (code, log) = Run(new[] { "-skipCreator", "-freshStart", "-fps", "2", "-hostFrames", "400" }, process =>
        {
            while (!process.HasExited && !File.Exists(SavePath)) Thread.Sleep(5);
            if (!process.HasExited) autosaved = (double)Save()["simTime"];
        });
        Assert.True(code == 0, log);
        Assert.Contains("in scene Farm: FarmGame (FarmGame)", log);
        Assert.InRange(autosaved, 29.5, 190);
        var save = Save();
        Assert.InRange((double)save["simTime"], 199.5, 200.5);
        // The helpers gathered something on their own.
        Assert.True(((JObject)save["stats"]).Properties().Sum(p => (int)p.Value["harvested"]) > 0, save["stats"].ToString());
    }

    [Fact]
    public void ASecondStartWithoutFreshStartResumesTheSave()
    {
        Assert.Equal(0, Run(new[] { "-skipCreator", "-freshStart", "-fps", "2", "-hostFrames", "40" }).code);
        var first = Save();
        var (code, log) = Run(new[] { "-skipCreator", "-fps", "2", "-hostFrames", "20" });
        Assert.True(code == 0, log);
        var second = Save();
        Assert.Equal((long)first["appearanceSeed"], (long)second["appearanceSeed"]);
        Assert.InRange((double)second["simTime"], (double)first["simTime"] + 9.5, (double)first["simTime"] + 60);
    }

    [Fact]
    public void OnTheDesktopTheTrayMenusQuitEndsTheGameAndSavesTheFarm()
    {
        // A saved farm starts as the wallpaper; a right click on the tray icon opens its menu, whose
        // second item quits. The farm runs 30 frames a second there, so the save made on quitting
        // holds some 200 frames of farm time, the one made on entering none.
        Assert.Equal(0, Run(new[] { "-skipCreator", "-freshStart", "-hostFrames", "10" }).code);
        var script = Path.Combine(folder, "tray.txt");
        File.WriteAllText(script, "200 tray right\n200 menu 2\n");
        var (code, log) = Run(new[] { "-wallpaper", "-hostFrames", "1000", "-hostInput", script });
        Assert.True(code == 0, log);
        Assert.Contains("[Wallpaper] on the desktop", log);
        Assert.Matches(@"quit after frame 2\d\d in scene Farm", log);
        Assert.InRange((double)Save()["simTime"], 5, 10);
    }

    [Fact]
    public void TheFarmDemoEndsByItselfCompleted()
    {
        // A small screen keeps the demo's screenshots small; -fps 2 makes each frame 16 s of demo.
        // One cat alone does not reach the last objective within the demo's hour.
        var capture = Path.Combine(folder, "capture");
        var (code, log) = Run(new[] { "-farmDemo", "-startCats", "2", "-captureDir", capture, "-screen-width", "320", "-screen-height", "180", "-fps", "2", "-hostFrames", "20000" });
        var summary = Path.Combine(capture, "demo-summary.json");
        Assert.True(code == 0 && File.Exists(summary), string.Join("\n", log.Split('\n').Where(l => !l.StartsWith("Warning: Missing UI text")).TakeLast(20))
            + (File.Exists(summary) ? "\nobjectiveIndex " + JObject.Parse(File.ReadAllText(summary))["objectiveIndex"] : ""));
        var result = JObject.Parse(File.ReadAllText(summary));
        Assert.True((bool)result["completed"]);
        // The last objective ends the run 3 s later, well before the demo's hour is up.
        Assert.True((double)result["simTime"] < 3599, "simTime " + result["simTime"]);
    }

    [Fact]
    public void TheSeasonShowcaseWithoutACaptureFolderExitsWithTwo()
    {
        var (code, log) = Run(new[] { "-seasonShowcase", "-hostFrames", "60" });
        Assert.Equal(2, code);
        Assert.Contains("-seasonShowcase requires -captureDir.", log);
    }
}
