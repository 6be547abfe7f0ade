/*
 * JSON reply to a handover, holding the resulting ApiPlantShared record.
 */
using Newtonsoft.Json;

namespace LantaTix.Common
{
    public class PlantHandoverResponse
    {
        [JsonProperty("plantShared")]
        public ApiPlantShared PlantShared { get; set; }
    }
}
