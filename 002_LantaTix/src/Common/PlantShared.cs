/*
 * The SQLite table mapping for one share of a plant with a recipient. Rows are keyed locally by an
 * auto-increment _id and matched to server items by Handle when PlantSharedUpdater syncs them.
 */
using System;
using SQLite;

namespace LantaTix.Common
{
	[Table("plants_shared")]
	public class PlantShared
	{
		[PrimaryKey, AutoIncrement]
		[Column("_id")]
		public int Id { get; set; }

		[Column("user_id")]
		public int? UserId { get; set; }

		[Column("handle")]
		public string Handle { get; set; }

		[Column("plant_handle")]
		public string PlantHandle { get; set; }

		[Column("plant_name")]
		public string PlantName { get; set; }

		[Column("recipient_given_name")]
		public string RecipientGivenName { get; set; }

		[Column("recipient_last_name")]
		public string RecipientLastName { get; set; }

		[Column("recipient_email")]
		public string RecipientEmail { get; set; }

		[Column("has_pin")]
		public bool HasPin { get; set; }

		[Column("shared_on")]
		public DateTime? SharedOn { get; set; }

		[Column("accepted_on")]
		public DateTime? AcceptedOn { get; set; }

		[Column("rejected_on")]
		public DateTime? RejectedOn { get; set; }

		[Column("Status")]
		public string Status { get; set; }

		/// <summary>
		/// The time of the latest event: rejection wins over acceptance, which wins over sharing.
		/// It is null when none of the three is set.
		/// </summary>
		public DateTime? LastUpdate => RejectedOn ?? AcceptedOn ?? SharedOn;
	}
}
