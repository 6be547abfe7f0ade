/*
 * Defines plain data shapes for plant records. It holds a plant type constant, a check payload
 * that lists updated and shared plant items under explicit JSON names, and a shared-plant result
 * that lists share entries. The types hold no logic, and Newtonsoft.Json maps them to and from
 * JSON.
 */
using System;


using Flurl;

using SQLite;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using NullValueHandling = Newtonsoft.Json.NullValueHandling;
using Flurl.Http;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;


namespace LantaTix.Common
{
	public static class PlantType
	{
		public static readonly string Home = "HOME";
	}

	public class PlantCheck
	{
		/// <summary>
		/// Ignoring nulls leaves this key out when serializing, so a null array is omitted while an
		/// empty array is written as [].
		/// </summary>
		[JsonProperty ("updated", NullValueHandling = NullValueHandling.Ignore)]
		public PlantCheckItem[] Updated { get; set; }

		[JsonProperty ("shared", NullValueHandling = NullValueHandling.Ignore)]
		public PlantCheckItem[] Shared { get; set; }
	}

	public class PlantCheckItem
	{
		[JsonProperty ("handle", NullValueHandling = NullValueHandling.Ignore)]
		public string Handle { get; set; }

		[JsonProperty ("name", NullValueHandling = NullValueHandling.Ignore)]
		public string Name { get; set; }

		[JsonProperty ("clientId", NullValueHandling = NullValueHandling.Ignore)]
		public string ClientId { get; set; }

		[JsonProperty ("clientModel", NullValueHandling = NullValueHandling.Ignore)]
		public string ClientModel { get; set; }

		/// <summary>
		/// This key has no null handling and is a non-nullable DateTime, so it is always written.
		/// When it is absent on reading, it stays DateTime.MinValue.
		/// </summary>
		[JsonProperty ("lastUpdate")]
		public DateTime LastUpdate { get; set; }
}
		
	public class ApiPlantSharedResult
	{
		/// <summary>
		/// These properties have no JsonProperty names, so Newtonsoft matches JSON keys to the
		/// property names, case-insensitively when reading.
		/// </summary>
		public ApiPlantSharedResultItem[] Items { get; set; }
	}

	public class ApiPlantSharedResultItem
	{
		public string Handle { get; set; }
		public string PlantHandle { get; set; }
		public string PlantName { get; set; }
		public string RecipientGivenName { get; set; }
		public string RecipientLastName { get; set; }
		public string RecipientEmail { get; set; }
		public bool HasPin { get; set; }
		public bool ShowInHome { get; set; }
		/// <summary>
		/// This timestamp is nullable, so a missing or null JSON value reads as null rather than as
		/// DateTime.MinValue.
		/// </summary>
		public DateTime? SharedOn { get; set; }
		public DateTime? AcceptedOn { get; set; }
		public DateTime? RejectedOn { get; set; }
		public string Status { get; set; }
	}
}
