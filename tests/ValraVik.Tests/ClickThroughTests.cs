using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValraVik.Core;
using ValraVik.Game;
using Xunit;

namespace ValraVik.Tests;

// A new player clicks through the game under the Player host, from an input script, as a person
// would. The screen is 1920x1080, so the layouts' design pixels are screen pixels: the points come
// from the layouts in Resources/UI, and the farm's own desktop HUD (drawn while the HUD art pack
// is missing) at scale 1.2.
[Collection("Player host")]
public sealed class ClickThroughTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("valravik-click-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    static MockupLayout Layout(string path) => MockupLayout.Parse(Resources.Load<TextAsset>("UI/" + path + "/layout").text);

    static string At(string path, string button)
    {
        var hit = Layout(path).Button(button).Rect;
        return (int)hit.center.x + " " + (int)hit.center.y;
    }

    static string Click(int frame, string path, string button) => frame + " click " + At(path, button) + "\n";

    // The splash takes any click; the title's Start opens the creator.
    static readonly string ToTitle = "5 click 960 540\n";
    // Start, then Play with the default cat, then the welcome's Start (the tutorial goes on).
    static readonly string NewFarm = ToTitle + Click(10, "V02/Title", "start") + Click(15, "V02/Creator", "play") + Click(25, "Tutorial/Welcome", "start");

    [Fact]
    public void ANewPlayerRecoloursAndNamesTheCatAndReachesANewFarm()
    {
        var creator = Layout("V02/Creator");
        var swatch = creator.Swatches.First(s => s.Group == "fur" && s.Index == 3);
        var field = MockupLayout.RectOf(creator.NameField);
        var (log, data) = Play(ToTitle + Click(10, "V02/Title", "start") + $"15 click {swatch.Cx} {swatch.Cy}\n"
            + $"17 click {field.center.x} {field.center.y}\n" + string.Concat(Enumerable.Range(19, 7).Select(f => f + " key Backspace\n"))
            + "27 type Michi\n" + Click(30, "V02/Creator", "play"), 40);
        Assert.Contains("in scene Farm: FarmGame (FarmGame)", log);
        var cat = JObject.Parse(File.ReadAllText(Path.Combine(data, "valravik-cat.json")));
        Assert.Equal("Michi", (string)cat["name"]);
        Assert.Equal(PaintedCatPalette.Fur[3].Id, (string)cat["colors"]["fur"]);
        Assert.NotNull(FarmSaveIO.LoadFile(Path.Combine(data, "valravik-save.json"), Rules()));
    }

    [Fact]
    public void ChoosingALanguageOnTheTitleChangesWhatItShows()
    {
        // The stand-in's system language is English; the dropdown lists the others, Spanish first.
        var list = Layout("V02/Title");
        var row = list.LanguageList.Row(list.Piece("language").Rect, 0).center;
        var (_, data) = Play(ToTitle + Click(10, "V02/Title", "language") + $"15 click {row.x} {row.y}\n", 20);
        Assert.Equal("es-419", (string)Prefs(data)["farm.ui.language"]);
    }

    [Fact]
    public void TheSplashsLanguageDropdownOpensAndKeepsTheChoice()
    {
        var splash = Layout("V02/Splash");
        var row = splash.LanguageList.Row(splash.Piece("language").Rect, 0).center;
        var (_, data) = Play(Click(5, "V02/Splash", "language") + $"10 click {row.x} {row.y}\n", 15);
        Assert.Equal("es-419", (string)Prefs(data)["farm.ui.language"]);
    }

    [Fact]
    public void FromTheHudAToolIsPickedAndAnOrderGivenOnTheGround()
    {
        // The plow is the toolbar's third tool: (390 + 2 * 94 + 42, 804 + 39) design units.
        // The ground is clicked once the camera has settled on the tutorial's first step.
        var (_, data) = Play(NewFarm + "30 click 744 1011\n90 click 1400 700\n", 95);
        var state = FarmSaveIO.LoadFile(Path.Combine(data, "valravik-save.json"), Rules());
        Assert.Contains(state.AvatarOrders, o => o.Kind == AvatarOrderKind.Plow && o.CellIndex >= 0);
    }

    [Fact]
    public void AClickOnASowZonesSignPicksAnotherCropForTheZone()
    {
        // A resumed farm with wheat unlocked and a carrot zone at (23, 25), whose sign stands at
        // (960, 377) under the camera's home. Its menu lists carrot and wheat; wheat's tile is
        // picked, then the plant button below.
        var rules = Rules();
        var state = FarmState.Create(rules, 1);
        state.UnlockedCrops.Add("wheat");
        var zone = new FarmSimulation(rules, state).CreateZone(ZoneKind.Sow, "carrot", 23, 25, 2, 2);
        var saved = Resume(state, "90 click 960 377\n110 click 949 226\n115 click 960 324\n", 120);
        Assert.Equal("wheat", saved.Zones.Single(z => z.Id == zone.Id).CropId);
    }

    [Fact]
    public void AtTheWoodStepTheCameraTurnsToATreeThatTheFellToolOrdersFelled()
    {
        // A farm saved at the Wood step with no wood; once loaded, the camera centres the tree the
        // step points at, and the fell tool, the toolbar's second (390 + 94 + 42 design units), clicks it.
        var state = FarmState.Create(Rules(), 1, true);
        state.Tutorial.Step = (int)FarmTutorial.Step.Wood;
        state.Inventory["wood"] = 0;
        var saved = Resume(state, "30 click 631 1011\n90 click 960 540\n", 95);
        Assert.Contains(saved.AvatarOrders, o => o.Kind == AvatarOrderKind.Fell && saved.Cells[o.CellIndex].Resource?.Kind == ResourceKind.Tree);
    }

    [Fact]
    public void ThePauseMenuChangesASettingSavesAndGoesBackToTheTitle()
    {
        // The HUD's settings button (12, 826, 64, 62) opens the menu; the game tab's autosave
        // goes off, so the save on the way out is the Save button's alone.
        var pause = Layout("V02/Pause");
        var tab = pause.Tabs.First(t => t.Id == "game");
        float toggle = PauseMenuModel.RowCenter(pause, "game", Array.FindIndex(PauseMenuModel.Rows("game"), r => r.Id == "autosave"));
        var (_, data) = Play(NewFarm + "30 click 52 1028\n" + $"33 click {tab.Cx} {tab.Cy}\n36 click {pause.Rows.Toggle.LabelLeft + 20} {toggle}\n"
            + Click(39, "V02/Pause", "save"), 45);
        Assert.Equal(0, (int)Prefs(data)["farm.ui.autosave"]);
        Assert.NotNull(FarmSaveIO.LoadFile(Path.Combine(data, "valravik-save.json"), Rules()));
        // Next start: Continue, Load, and from the farm's menu back to the title.
        var (log, _) = Play(ToTitle + Click(10, "V02/Title", "continue") + Click(15, "V02/Load", "load") + "30 click 52 1028\n"
            + Click(33, "V02/Pause", "to_title"), 40);
        Assert.Contains("in scene CatCreator: CatCreatorScreen (CatCreatorScreen off, FarmStartScreen)", log);
    }

    [Fact]
    public void ASaveSlotIsContinuedAndAnotherDeletedWithItsConfirm()
    {
        var rules = Rules();
        var data = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
        foreach (var slot in new[] { 1, 2 })
        {
            var state = FarmState.Create(rules, slot, true);
            state.Coins = 4000 + slot;
            File.WriteAllText(Path.Combine(data, FarmSaveSlots.SaveFile(slot)), FarmSaveIO.ToJson(state));
            File.WriteAllText(Path.Combine(data, FarmSaveSlots.CatFile(slot)), "{}");
        }
        // Title Continue opens the slots with the active one (1) chosen; the second row is picked,
        // deleted through its confirm, and the first loaded.
        var load = Layout("V02/Load");
        var second = load.Piece("row").Rect.center + new Vector2(0, (load.Piece("row_last").Y - load.Piece("row").Y) / 4);
        var (log, _) = Play(ToTitle + Click(10, "V02/Title", "continue") + $"15 click {second.x} {second.y}\n" + Click(20, "V02/Load", "delete")
            + Click(25, "V02/Load", "confirm_delete") + Click(30, "V02/Load", "load"), 40);
        Assert.False(File.Exists(Path.Combine(data, FarmSaveSlots.SaveFile(2))) || File.Exists(Path.Combine(data, FarmSaveSlots.CatFile(2))));
        Assert.Contains("in scene Farm: FarmGame (FarmGame)", log);
        // The farm of slot 1 ran, and was saved again on the way out.
        var resumed = FarmSaveIO.LoadFile(Path.Combine(data, FarmSaveSlots.SaveFile(1)), rules);
        Assert.Equal(4001, resumed.Coins);
        Assert.True(resumed.SavedAtUtcTicks > 0);
    }

    // Saves the farm in slot 1 (with an empty cat file), resumes it through the title's Continue
    // and Load, plays the script from there and returns the farm saved on the way out.
    FarmState Resume(FarmState state, string script, int frames)
    {
        var data = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
        File.WriteAllText(Path.Combine(data, FarmSaveSlots.SaveFile(1)), FarmSaveIO.ToJson(state));
        File.WriteAllText(Path.Combine(data, FarmSaveSlots.CatFile(1)), "{}");
        Play(ToTitle + Click(10, "V02/Title", "continue") + Click(15, "V02/Load", "load") + script, frames);
        return FarmSaveIO.LoadFile(Path.Combine(data, FarmSaveSlots.SaveFile(1)), Rules());
    }

    static FarmRules Rules() => FarmRules.FromJson(Resources.Load<TextAsset>("Rules/rules").text);

    static JObject Prefs(string data) => JObject.Parse(File.ReadAllText(Path.Combine(data, "PlayerPrefs.json")));

    // Runs the built Player (as StartTests does) at 1920x1080 with the input script for the given
    // frames, saves and settings in the test's folder; returns its log and that data folder.
    (string log, string data) Play(string script, int frames)
    {
        var data = Path.Combine(folder, "data");
        var input = Path.Combine(folder, "input.txt");
        File.WriteAllText(input, script);
        var (code, log) = PlayerProcess.Run(folder, data, new[] { "-screen-width", "1920", "-screen-height", "1080", "-hostFrames", frames.ToString(), "-hostInput", input });
        Assert.True(code == 0, log);
        return (log, data);
    }
}
