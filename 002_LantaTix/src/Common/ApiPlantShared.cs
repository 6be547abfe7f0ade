/*
 * JSON model of one plant share: the plant's handle and name, the share's own handle, the
 * recipient's email and names, whether a PIN is set, a status string and the share, accept and
 * reject times. PlantHandoverResponse carries one record, PlantsSharedCheckResponse an array of
 * them.
 */
using System;
using Newtonsoft.Json;

namespace LantaTix.Common
{
    public class ApiPlantShared
    {
        [JsonProperty("plantHandle")]
        public string PlantHandle { get; set; }

        [JsonProperty("plantName")]
        public string PlantName { get; set; }

        [JsonProperty("handle")]
        public string Handle { get; set; }

        [JsonProperty("recipientEmail")]
        public string RecipientEmail { get; set; }

        [JsonProperty("recipientGivenName")]
        public string RecipientGivenName { get; set; }

        [JsonProperty("recipientLastName")]
        public string RecipientLastName { get; set; }

        [JsonProperty("hasPin")]
        public bool HasPin { get; set; }

        /// <summary>
        /// The three times are nullable, so a null or absent JSON value leaves them null rather
        /// than at DateTime.MinValue.
        /// </summary>
        [JsonProperty("sharedOn")]
        public DateTime? SharedOn { get; set; }

        [JsonProperty("acceptedOn")]
        public DateTime? AcceptedOn { get; set; }

        [JsonProperty("rejectedOn")]
        public DateTime? RejectedOn { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
