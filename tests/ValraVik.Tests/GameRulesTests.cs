using System.Collections.Generic;
using System.IO;
using UnityEngine;
using ValraVik.Core;
using ValraVik.Game;
using Xunit;

namespace ValraVik.Tests;

public class GameRulesTests
{
    [Fact]
    public void LaunchOptionsReadFlagsAndValuesAndKeepDefaultsForBadValues()
    {
        // -farmDemo makes the run isolated and lets -speed apply; fps 0 and demoSeconds -1 fall
        // back to 60 and 3600.
        var o = FarmLaunchOptions.Parse(new[] { "-farmDemo", "-speed", "4", "-season", "winter", "-weather", "rain",
            "-fps", "0", "-demoSeconds", "-1", "-captureDir", "out" }, true, false);
        Assert.True(o.Demo && o.Isolated);
        Assert.Equal(4, o.Speed);
        Assert.Equal(Season.Winter, o.Season);
        Assert.Equal(WeatherKind.Rain, o.Weather);
        Assert.Equal(60, o.Fps);
        Assert.Equal(3600, o.DemoSeconds);
        Assert.Equal("out", o.CaptureDirectory);
        // A release build keeps normal play at speed 1.
        Assert.Equal(1, FarmLaunchOptions.Parse(new[] { "-speed", "4" }, true, false).Speed);
    }

    [Fact]
    public void SaveSlotsKeepTheirFilesAndTheActiveSlotFollowsADeletion()
    {
        PlayerLoopHost.ResetWorld();
        // A fresh temporary directory keeps slot files from other runs out.
        PlayerLoopHost.PersistentDataPath = Directory.CreateTempSubdirectory().FullName;
        Assert.EndsWith("valravik-save.json", FarmSaveSlots.SavePath(1));
        Assert.EndsWith("valravik-cat-3.json", FarmSaveSlots.CatPath(3));
        FarmSaveSlots.Active = 9;
        // An Active value past the slot count is clamped to Count.
        Assert.Equal(FarmSaveSlots.Count, FarmSaveSlots.Active);
        File.WriteAllText(FarmSaveSlots.SavePath(2), "{}");
        File.WriteAllText(FarmSaveSlots.SavePath(5), "{}");
        Assert.Equal(1, FarmSaveSlots.FirstEmpty());
        FarmSaveSlots.Delete(5);
        Assert.False(FarmSaveSlots.Exists(5));
        // Deleting the active slot moves Active to the remaining saved slot, 2.
        Assert.Equal(2, FarmSaveSlots.Active);
    }

    sealed class Alpha : IPickAlpha
    {
        readonly float value;
        public Alpha(float value) { this.value = value; }
        public float Sample(float u, float v) => value;
    }

    [Fact]
    public void ThePickIsTheNearestCardOpaqueUnderThePoint()
    {
        var cards = new List<PickCandidate>
        {
            new(1, new Rect(0, 0, 100, 100), 9f, new Alpha(1)),
            new(2, new Rect(0, 0, 100, 100), 2f, new Alpha(0)),
            new(3, new Rect(0, 0, 100, 100), 5f, new Alpha(1)),
            new(4, new Rect(200, 0, 10, 10), 1f, new Alpha(1)),
        };
        // Lower depth is nearer. Card 4 is off the point and card 2 is transparent there, so card
        // 3 wins over card 1.
        Assert.Equal(3, PaintedCardPicking.Pick(cards, new Vector2(50, 50)));
        // No card covers x 150.
        Assert.Equal(-1, PaintedCardPicking.Pick(cards, new Vector2(150, 50)));
    }
}
