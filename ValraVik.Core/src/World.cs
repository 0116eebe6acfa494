using Newtonsoft.Json;

namespace ValraVik.Core
{
    public sealed class FarmEvent
    {
        public long Coins;
        public string Kind, CropId, Text;
        /// <summary>
        /// -1 means the event involves no helper.
        /// </summary>
        public int Count, HelperId = -1;
    }

    public sealed class CropStats
    {
        /// <summary>
        /// All five counters must be present when loading.
        /// </summary>
        [JsonProperty(Required = Required.Always)] public long Harvested, Stored, Eaten, Sold, Delivered;
    }
}
