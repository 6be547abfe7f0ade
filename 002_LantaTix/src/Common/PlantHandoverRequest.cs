/*
 * JSON request for handing a plant over to a recipient, carrying the client application and build,
 * the plant handle, the PIN flag with salt and hash, and the recipient's email and names.
 */
using Newtonsoft.Json;

namespace LantaTix.Common
{
    public class PlantHandoverRequest : IApiRequest
    {
        [JsonProperty("clientApplication")]
        public string ClientApplication { get; set; }

        [JsonProperty("clientBuild")]
        public int ClientBuild { get; set; }
        
        [JsonProperty("plantHandle")]
        public string PlantHandle { get; set; }

        [JsonProperty("hasPin")]
        public bool HasPin { get; set; }

        [JsonProperty("pinSalt")]
        public string PinSalt { get; set; }

        [JsonProperty("pinHash")]
        public string PinHash { get; set; }

        [JsonProperty("recipientEmail")]
        public string RecipientEmail { get; set; }

        [JsonProperty("recipientGivenName")]
        public string RecipientGivenName { get; set; }

        [JsonProperty("recipientLastName")]
        public string RecipientLastName { get; set; }

        /// <summary>
        /// Copies only the PIN flag and recipient fields from info, which must not be null; the
        /// client fields, PlantHandle, PinSalt and PinHash keep their values and must be set
        /// separately.
        /// </summary>
        public void CopyFrom(PlantShareInfo info)
        {
            HasPin = info.HasPin;
            RecipientEmail = info.RecipientEmail;
            RecipientGivenName = info.RecipientGivenName;
            RecipientLastName = info.RecipientLastName;
        }
    }
}
