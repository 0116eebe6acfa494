using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValraVik.Game
{
    public sealed class PaintedBuildingState
    {
        public string State { get; set; }
        public string Texture { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float PivotX { get; set; }
        public float PivotY { get; set; }
        [JsonIgnore]
        public float WorldWidth { get; internal set; }

        [JsonIgnore]
        public float WorldHeight => WorldWidth * Height / Width;

        [JsonIgnore]
        public Sprite Sprite { get; internal set; }
    }

    // Alternate roof and door layers of a painted house.
    public sealed class PaintedHouseLayers
    {
        // State -> texture basename of the alternate layers (PaintedBuilding).
        public System.Collections.Generic.Dictionary<
            string, string> Roof;
        public System.Collections.Generic.Dictionary<
            string, string> Door;
        public System.Collections.Generic.Dictionary<
            string, string> DoorOpen;
        public string[] Roofs, Doors;
        public string Weathered;
    }

    public sealed class PaintedBuilding
    {
        public string Camera { get; set; }

        /// <summary>
        /// Only the exact lowercase "front" counts.
        /// </summary>
        [JsonIgnore]
        public bool Front => Camera == "front";
        public float Width { get; set; }
        public PaintedBuildingState[] States { get; set; }

        /// <summary>
        /// Not read from JSON and empty by default, never null unless set so.
        /// </summary>
        [JsonIgnore]
        public float[][] Slots { get; internal set; } =
            System.Array.Empty<float[]>();

        [JsonIgnore]
        public float[][] Plates { get; internal set; } =
            System.Array.Empty<float[]>();

        /// <summary>
        /// Raw JSON values. The typed Anchors below is not read from JSON.
        /// </summary>
        [JsonProperty("anchors")]
        public System.Collections.Generic.Dictionary<
            string, JToken> AnchorData { get; set; }

        [JsonIgnore]
        public System.Collections.Generic.Dictionary<
            string, float[]> Anchors { get; } =
                new System.Collections.Generic.Dictionary<string,
                    float[]>();

        public float[] TextPanel { get; set; }
        public float Overlap { get; set; }
        public PaintedHouseLayers Paint { get; set; }

        [JsonIgnore]
        public float[][] Seats { get; internal set; } =
            System.Array.Empty<float[]>();
    }
}
