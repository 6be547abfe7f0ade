/*
 * The JSON shape of a scenario's configuration: one integer per channel, named channel1 and
 * channel2.
 */
using Newtonsoft.Json;

// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	public class ScenarioConfiguration
	{
		[JsonProperty("channel1")]
		public int Channel1 { get; set; }

		[JsonProperty("channel2")]
		public int Channel2 { get; set; }
	}
}
