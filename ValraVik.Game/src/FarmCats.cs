using System;
using System.Collections.Generic;
using System.IO;
using ValraVik.Character;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// The looks of the farm's cats. Cat 0, the foreman, is the player's own cat from the active
    /// slot's cat file, or the tour's chosen cat; every other id gets a random look drawn from its
    /// own seed, so the same farm always shows the same helpers.
    /// </summary>
    public sealed class FarmCats
    {
        readonly Dictionary<int, CatAppearance> looks = new();
        readonly CatAppearance player;
        FarmState state;
        int seed;

        public CatPartCatalog Catalog { get; } = CatCatalogDefaults.Create();

        public FarmCats(FarmState state, bool isolated)
        {
            this.state = state;
            seed = state.AppearanceSeed;
            // A tour's creator hands its chosen cat to the farm for the session, with no file.
            if (FarmStartScreen.SessionForeman != null) { player = FarmStartScreen.SessionForeman; return; }
            player = CatAppearance.Default();
            player.Name = "Capataz";
            // Isolated runs never read the player's file, so they repeat on every machine.
            var path = FarmSaveSlots.CatPath(FarmSaveSlots.Active);
            if (isolated || !File.Exists(path)) return;
            try { player = CatAppearanceIO.FromJson(File.ReadAllText(path)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException)
            { Debug.LogWarning("No se pudo leer el gato: " + error.Message); }
        }

        /// <summary>
        /// Same farm seed and id, same seed: the look and the painted colours never drift.
        /// </summary>
        public int SeedFor(int id) => (int)ForestStartLayout.CellSeed(state.AppearanceSeed, id);

        public CatAppearance Appearance(int id)
        {
            if (id == 0) return player;
            // A new appearance seed is a new roster, so every helper is drawn again.
            if (seed != state.AppearanceSeed) { looks.Clear(); seed = state.AppearanceSeed; }
            if (looks.TryGetValue(id, out var look)) return look;
            look = CatAppearanceFactory.Random(SeedFor(id), Catalog);
            look.Name = FarmPanelModel.Name(id);
            looks.Add(id, look);
            return look;
        }

        public string Label(int id) => Appearance(id).Name + " #" + id;

        /// <summary>Draws the look of every helper not seen before.</summary>
        public void EnsureHelpers(FarmState farm)
        {
            state = farm;
            foreach (HelperState helper in farm.Helpers) Appearance(helper.Id);
        }
    }
}
