using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace ValraVik.Game
{
    public sealed class PaintedPlantImage
    {
        public string Texture { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float PivotX { get; set; }
        public float PivotY { get; set; }
        /// <summary>
        /// This is not read from JSON and must be assigned after loading.
        /// </summary>
        [JsonIgnore] public Sprite Sprite { get; internal set; }
    }

    public sealed class PaintedCrop
    {
        public float ReadyHeight { get; set; }
        public PaintedPlantImage[] Stages { get; set; }
    }

    public sealed class PaintedTree
    {
        public float Height { get; set; }
        public Dictionary<string, PaintedPlantImage> Seasons { get; set; }
        /// <summary>
        /// Throws when the season's name has no entry in Seasons.
        /// </summary>
        public PaintedPlantImage For(Core.Season season) => Seasons[Core.FarmSeasons.Name(season)];
    }
}
