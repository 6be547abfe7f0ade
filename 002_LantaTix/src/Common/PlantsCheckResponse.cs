/*
 * Reply holding plants; Plants has no JsonProperty, so its JSON name follows the property.
 */
namespace LantaTix.Common
{
    public class PlantsCheckResponse
    {
        public ApiPlant[] Plants { get; set; }
    }
}
