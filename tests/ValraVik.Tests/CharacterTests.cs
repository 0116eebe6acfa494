using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValraVik.Character;
using Xunit;

namespace ValraVik.Tests;

public class CharacterTests
{
    /// <summary>
    /// Seed 0 is tried without cosmetics and seed 7 with them; every slot must hold an id the
    /// catalog offers for it.
    /// </summary>
    [Theory]
    [InlineData(0, false)]
    [InlineData(7, true)]
    public void ARandomCatIsAValidAppearanceFromTheCatalog(int seed, bool cosmetics)
    {
        var catalog = CatCatalogDefaults.Create();
        var cat = CatAppearanceFactory.Random(seed, catalog, cosmetics);

        CatAppearanceIO.Validate(cat);
        foreach (var slot in CatSlots.Parts)
            Assert.Contains(cat.Parts[slot], catalog.ForSlot(slot).Select(o => o.Id));
        foreach (var slot in CatSlots.Cosmetics)
            Assert.Contains(cat.Cosmetics[slot], catalog.ForSlot(slot).Select(o => o.Id));
        if (cosmetics) Assert.Contains(cat.SkinSet, catalog.SkinSets.Select(s => s.Id));
        else Assert.Null(cat.SkinSet);
        // The same seed and catalog always give the same cat.
        Assert.Equal(CatAppearanceIO.ToJson(cat), CatAppearanceIO.ToJson(CatAppearanceFactory.Random(seed, catalog, cosmetics)));
    }

    [Fact]
    public void ASavedCatReadsBackWithItsValues()
    {
        var cat = CatAppearanceFactory.Random(42, CatCatalogDefaults.Create(), true);
        // A name with a non-ASCII letter and an edited color check that these values survive the
        // round trip.
        cat.Name = "Mimí";
        cat.Colors["eye"] = "amber";
        // A new name for each run keeps test runs from sharing a file. The finally block deletes
        // it even when an assertion fails.
        var file = Path.Combine(Path.GetTempPath(), "valravik-cat-" + Guid.NewGuid() + ".json");
        try
        {
            File.WriteAllText(file, CatAppearanceIO.ToJson(cat));
            var back = CatAppearanceIO.FromJson(File.ReadAllText(file));

            Assert.Equal(cat.Name, back.Name);
            Assert.Equal(cat.SkinSet, back.SkinSet);
            Assert.Equal(cat.Parts, back.Parts);
            Assert.Equal(cat.Colors, back.Colors);
            Assert.Equal(cat.Cosmetics, back.Cosmetics);
        }
        finally { File.Delete(file); }
    }

    /// <summary>
    /// Each input must fail with FormatException: blank text, cut-off JSON, version 2, a version
    /// given as a string, a repeated key and an array root.
    /// </summary>
    [Theory]
    [InlineData("   ")]
    [InlineData("{\"appearanceVersion\":1,\"name\":\"Rallefen\",\"parts\":{")]
    [InlineData("{\"appearanceVersion\":2,\"name\":\"Rallefen\"}")]
    [InlineData("{\"appearanceVersion\":\"1\",\"name\":\"Rallefen\"}")]
    [InlineData("{\"appearanceVersion\":1,\"name\":\"Rallefen\",\"name\":\"Otro\"}")]
    [InlineData("[1,2,3]")]
    public void ABrokenCatFileIsRefusedWithAFormatException(string json)
    {
        Assert.Throws<FormatException>(() => CatAppearanceIO.FromJson(json));
    }

    [Fact]
    public void ACatWithAMissingOrBlankSlotIsRefused()
    {
        var missing = JObject.Parse(CatAppearanceIO.ToJson(CatAppearance.Default()));
        ((JObject)missing["parts"]).Remove("tail");
        Assert.Throws<FormatException>(() => CatAppearanceIO.FromJson(missing.ToString()));
        var blank = JObject.Parse(CatAppearanceIO.ToJson(CatAppearance.Default()));
        blank["colors"]["fur"] = " ";
        Assert.Throws<FormatException>(() => CatAppearanceIO.FromJson(blank.ToString()));

        // ToJson also refuses a cat without a fur color, so incomplete cats are stopped on writing
        // as well as on reading.
        var incomplete = CatAppearance.Default();
        incomplete.Colors.Remove("fur");
        Assert.Throws<FormatException>(() => CatAppearanceIO.ToJson(incomplete));
    }
}
