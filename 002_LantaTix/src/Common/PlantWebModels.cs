/*
 * JSON models for plants: ApiPlant with its metadata and access window, ApiPlantData holding keys,
 * devices, buttons and scenarios, and ApiPlantVersion pairing a handle with a version.
 */
using System;
using Newtonsoft.Json;

namespace LantaTix.Common
{
    public class ApiPlant
    {
        [JsonProperty("handle")]
        public string Handle { get; set; }
        
        [JsonProperty("version")]
        public int Version { get; set; }
        
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("data")]
        public ApiPlantData Data { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Non-nullable, unlike PlantUpdateRequest.ShowInHome, so a missing JSON value reads as
        /// false.
        /// </summary>
        [JsonProperty("showInHome")]
        public bool ShowInHome { get; set; }
        
        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("accessPolicy")]
        public string AccessPolicy { get; set; }

        [JsonProperty("accessFrom")]
        public DateTime? AccessFrom { get; set; }

        [JsonProperty("accessTo")]
        public DateTime? AccessTo { get; set; }

        [JsonProperty("hasOwner")]
        public bool HasOwner { get; set; }

        /// <summary>
        /// Non-nullable, so an absent value reads as DateTime.MinValue.
        /// </summary>
        [JsonProperty("lastSave")]
        public DateTime LastSave { get; set; }
    }

    public class ApiPlantData
    {
        /// <summary>
        /// Arrays start empty; with NullValueHandling.Ignore, a JSON null or a missing field leaves
        /// them empty rather than null, and arrays set to null in code are left out when
        /// serializing.
        /// </summary>
        public ApiPlantData()
        {
            this.Keys = new Key[0];
            this.Devices = new Device[0];
            this.DeviceButtons = new DeviceButton[0];
            this.VirtualButtons = new VirtualButton[0];
            this.Scenarios = new Scenario[0];
        }
        
        [JsonProperty("keys", NullValueHandling = NullValueHandling.Ignore)]
        public Key[] Keys { get; set; }
        
        [JsonProperty("devices", NullValueHandling = NullValueHandling.Ignore)]
        public Device[] Devices { get; set; }
        
        [JsonProperty("deviceButtons", NullValueHandling = NullValueHandling.Ignore)]
        public DeviceButton[] DeviceButtons { get; set; }
        
        [JsonProperty("virtualButtons", NullValueHandling = NullValueHandling.Ignore)]
        public VirtualButton[] VirtualButtons { get; set; }
        
        [JsonProperty("scenarios", NullValueHandling = NullValueHandling.Ignore)]
        public Scenario[] Scenarios { get; set; }
    }

    /// <summary>
    /// Element type of PlantsCheckRequest.Plants.
    /// </summary>
    public class ApiPlantVersion
    {
        [JsonProperty("handle")]
        public string Handle { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }
    }
}
