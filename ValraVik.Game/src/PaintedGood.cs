using Newtonsoft.Json;
using UnityEngine;

namespace ValraVik.Game
{
    // One painted good from the manifest's "goods".
    public sealed class PaintedGood
    {
        public string Texture { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float PivotX { get; set; }
        public float PivotY { get; set; }

        [JsonIgnore]
        public Sprite Sprite { get; internal set; }
    }

    // One evenly paced effect strip from the manifest's "effects".
    public sealed class PaintedEffectStrip
    {
        public int Frames { get; set; }
        public double Fps { get; set; }
        public bool Loop { get; set; }
        public int CellWidth { get; set; }
        public int CellHeight { get; set; }
        public float PivotX { get; set; }
        public float PivotY { get; set; }
        // Width in cats, for strips sized against a cat.
        public float WidthCats { get; set; }

        // Width as a fraction of another sprite's width.
        public string WidthOf { get; set; }
        public float WidthFraction { get; set; }
        public string Anchor { get; set; }
        public float PixelsPerUnit { get; set; }

        /// <summary>
        /// Double division, e.g. 12 frames at 8 fps gives 1.5 s. An Fps of 0 gives infinity or NaN
        /// rather than throwing.
        /// </summary>
        [JsonIgnore]
        public double Duration => Frames / Fps;

        /// <summary>
        /// Not read from JSON; ShowFrame indexes it by frame.
        /// </summary>
        [JsonIgnore]
        public Sprite[] Sprites { get; internal set; }
    }

    // The effects manifest's "scuffs": the frames of the damaged-soil marks.
    public sealed class WeatherPuddles
    {
        public float PixelsPerUnit { get; set; }
        public WeatherSprite[] Frames { get; set; }
    }

    public sealed class WeatherSprite
    {
        public string Texture { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
