/*
 * Holds the data for sharing a plant handle with one recipient, optionally protected by a PIN.
 */
namespace LantaTix.Common
{
	public class PlantShareInfo
	{
		public string PlantHandle { get; set; }
		public bool HasPin { get; set; }
		public string Pin { get; set; }
		public string RecipientEmail { get; set; }
		public string RecipientGivenName { get; set; }
		public string RecipientLastName { get; set; }
	}
}
