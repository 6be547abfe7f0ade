/*
 * JSON reply listing plant shares as ApiPlantShared records.
 */
using Newtonsoft.Json;

namespace LantaTix.Common
{
    public class PlantsSharedCheckResponse
    {
        [JsonProperty("plantsShared")]
        public ApiPlantShared[] PlantsShared { get; set; }
    }
}
