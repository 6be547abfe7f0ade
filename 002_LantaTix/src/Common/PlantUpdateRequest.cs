/*
 * JSON request carrying a plant's handle, version, name, data and status plus client
 * identification. Data travels as a string here, while ApiPlant returns it as a structured
 * ApiPlantData, and the three flags are nullable so a request can leave them unset.
 */
using Newtonsoft.Json;

namespace LantaTix.Common
{
    public class PlantUpdateRequest : IApiRequest
    {
        [JsonProperty("clientApplication")]
        public string ClientApplication { get; set; }

        [JsonProperty("clientBuild")]
        public int ClientBuild { get; set; }
        
        [JsonProperty("handle")]
        public string Handle { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("showInHome")]
        public bool? ShowInHome { get; set; }

        [JsonProperty("isTech")]
        public bool? IsTech { get; set; }

        [JsonProperty("isOwner")]
        public bool? IsOwner { get; set; }
    }
}
