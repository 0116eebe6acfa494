using System;
using System.IO;
using ValraVik.Character;
using ValraVik.Core;
using ValraVik.Game;
using UnityEngine;
using Xunit;

namespace ValraVik.Tests;

public class GameCameraCatsTests
{
    static FarmRules Rules() => FarmRules.FromJson(Resources.Load<TextAsset>("Rules/rules").text);

    [Fact]
    public void AScreenPointPicksTheGroundPointUnderIt()
    {
        PlayerLoopHost.SetScreenSize(1280, 720);
        var rules = Rules();
        var grid = rules.Grid;
        // Framed as FarmGame.UpdateFraming does, with the whole grid standing in for the island.
        var min = GridPresentation.AtHeight(grid.ToWorld(-1, -1), 0);
        var max = GridPresentation.AtHeight(grid.ToWorld(grid.Width, grid.Height), .6f);
        var island = new Bounds((min + max) * .5f, max - min);
        var house = GridPresentation.AtHeight(grid.ToWorld(rules.Places.House.ToVec2()), 3.4f);
        var outline = new[] { new Vector2(min.x, min.z), new Vector2(max.x, min.z), new Vector2(max.x, max.z), new Vector2(min.x, max.z), new Vector2(min.x, min.z) };
        var rig = new FarmCameraRig(rules);
        rig.SetView(FarmViewMode.Game, true);
        rig.SetBounds(island, island);
        rig.SetFramePoints(new[] { min, max }, new[] { min, max }, house);
        rig.SetGround(outline, island.center);
        rig.SetHudFreeArea(new Vector2(.5f, .5f));
        rig.Frame(0, true);

        // The focus, the house on the ground, sits under the screen centre.
        Assert.True(rig.GroundPoint(new Vector2(640, 360), out var centre));
        Assert.Equal(house.x, centre.x, 2);
        Assert.Equal(0f, centre.y, 3);
        Assert.Equal(house.z, centre.z, 2);

        // A click on a cell's screen point picks that cell, as FarmInput turns it into an order.
        var cell = rules.Places.House.ToVec2() + new Vec2(3, 2);
        var screen = rig.Camera.WorldToScreenPoint(GridPresentation.AtHeight(grid.ToWorld(cell), 0));
        Assert.True(rig.GroundPoint(screen, out var ground));
        Assert.Equal(cell.X, grid.ToCell(GridPresentation.Ground(ground)).X);
        Assert.Equal(cell.Y, grid.ToCell(GridPresentation.Ground(ground)).Y);

        // Far above the screen the ray looks over the horizon and there is no ground to pick.
        Assert.False(rig.GroundPoint(new Vector2(640, 720 * 40), out _));
    }

    [Fact]
    public void FarmCatsGiveThePlayersSavedCatAndStableHelpers()
    {
        var folder = Path.Combine(Path.GetTempPath(), "valravik-cats-" + Guid.NewGuid().ToString("N"));
        var previous = PlayerLoopHost.PersistentDataPath;
        PlayerLoopHost.PersistentDataPath = folder;
        try
        {
            var rules = Rules();
            var saved = CatAppearanceFactory.Random(42, CatCatalogDefaults.Create());
            saved.Name = "Mostaza";
            var path = FarmSaveSlots.CatPath(FarmSaveSlots.Active);
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, CatAppearanceIO.ToJson(saved));

            var state = FarmState.Create(rules, 1234, false);
            var cats = new FarmCats(state, false);
            Assert.Equal(CatAppearanceIO.ToJson(saved), CatAppearanceIO.ToJson(cats.Appearance(0)));
            // Isolated runs keep the default foreman, whatever the player saved.
            Assert.NotEqual("Mostaza", new FarmCats(state, true).Appearance(0).Name);

            // The same farm seed gives every helper the same look in a second roster.
            var again = new FarmCats(FarmState.Create(rules, 1234, false), false);
            cats.EnsureHelpers(state);
            for (var id = 1; id <= 6; id++)
            {
                Assert.Equal(cats.SeedFor(id), again.SeedFor(id));
                Assert.Equal(CatAppearanceIO.ToJson(cats.Appearance(id)), CatAppearanceIO.ToJson(again.Appearance(id)));
            }
            Assert.NotEqual(CatAppearanceIO.ToJson(cats.Appearance(1)), CatAppearanceIO.ToJson(cats.Appearance(2)));
        }
        finally
        {
            PlayerLoopHost.PersistentDataPath = previous;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
