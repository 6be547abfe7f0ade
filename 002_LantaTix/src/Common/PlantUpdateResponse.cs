/*
 * JSON reply to a plant update, holding the returned ApiPlant.
 */
using Newtonsoft.Json;

namespace LantaTix.Common
{
    public class PlantUpdateResponse
    {
        [JsonProperty("plant")]
        public ApiPlant Plant { get; set; }
    }
}
