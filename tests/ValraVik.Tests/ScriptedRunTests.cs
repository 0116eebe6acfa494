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
        var (code, log) = Run("-animalsDemo", "-hostFrames", "5");
        Assert.True(code == 0, log);
        Assert.DoesNotContain("No se pudo iniciar la granja", log);
    }
}
