using System;
using System.IO;
using Xunit;

namespace ValraVik.Tests;

// Scripted runs started as a person starts them: the built Player with the run's flags.
[Collection("Player host")]
public sealed class ScriptedRunTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("valravik-scripted-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    (int code, string log) Run(params string[] args) => PlayerProcess.Run(folder, Path.Combine(folder, "data"), args);

    [Fact]
    public void TheSeasonShowcaseWritesFourShotsPerSeason()
    {
        var capture = Path.Combine(folder, "capture");
        var (code, log) = Run("-seasonShowcase", "-captureDir", capture, "-screen-width", "320", "-screen-height", "180", "-hostFrames", "200");
        Assert.True(code == 0, log);
        Assert.Equal(16, Directory.GetFiles(capture, "season_*.png").Length);
    }

    [Fact]
    public void TheAnimalsDemoPlacesItsPensAndStarts()
    {
        // About 33 s of farm time: enough for the rancher's first beats, the eggs among them.
        var capture = Path.Combine(folder, "capture");
        var (code, log) = Run("-animalsDemo", "-captureDir", capture, "-screen-width", "320", "-screen-height", "180", "-hostFrames", "2000");
        Assert.True(code == 0, log);
        Assert.DoesNotContain("No se pudo iniciar la granja", log);
        Assert.Single(Directory.GetFiles(capture, "animals_*_collecting_eggs.png"));
    }
}
