/*
 * JSON request listing handle and version pairs for plants, with the client application and build.
 */
using Newtonsoft.Json;

namespace LantaTix.Common
{
    public class PlantsCheckRequest : IApiRequest
    {
        [JsonProperty("clientApplication")]
        public string ClientApplication { get; set; }

        [JsonProperty("clientBuild")]
        public int ClientBuild { get; set; }

        [JsonProperty("plants")]
        public ApiPlantVersion[] Plants { get; set; }
    }
}
