using System;
using SQLite;

namespace LantaTix.Common {
    [Table("plants")]
    public class Plant {
        [Column("_id"), PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Column("user_id")]
        public int? UserId { get; set; }

        [Column("handle")]
        public string Handle { get; set; }

        /// <summary>
        /// Still mapped, so the column stays in the table. Using it raises an obsolete warning.
        /// </summary>
        [Column("type"), Obsolete]
        public string Type { get; set; }

        [Column("name")]
        public string Name { get; set; }

        [Column("configuration")]
        public string Configuration { get; set; }

        [Column("last_save")]
        public DateTime LastSave { get; set; }

        [Column("is_cloud"), Obsolete]
        public bool IsCloud { get; set; }

        [Column("show_in_home")]
        public bool ShowInHome { get; set; }

        [Column("salt")]
        public byte[] Salt { get; set; }

        [Column("status")]
        public string Status { get; set; }

        /// <summary>
        /// The encrypted data of the plant as downloaded from the server.
        /// </summary>
        [Column("server_data")]
        public byte[] ServerData { get; set; }

        [Column("server_last_update")]
        public DateTime ServerLastSave { get; set; }

        /// <summary>
        /// The version of the data. 
        /// If there is a change in the structure of data, 
        /// in this way is possible to tell if the data is required to be rebuilt or not.
        /// </summary>
        [Column("version")]
        public int Version { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates that data needs to be serialized and saved to server.
        /// </summary>
        [Column("is_dirty")]
        public bool IsDirty { get; set; }

        /// <summary>
        /// Role of the user for this plant, we actually have three roles: USER, TECH, OWNER.
        /// </summary>
        [Column("role")]
        public string Role { get; set; }

        /// <summary>
        /// Gets or sets a string denoting the access policy, e.g. forever.
        /// </summary>
        [Column("access_policy")]
        public string AccessPolicy { get; set; }

        /// <summary>
        /// Gets or sets an optional DateTime for starting TECH access for the plant.
        /// The access should be granted if the actual time is within the [from, to] interval. 
        /// </summary>
        [Column("access_from")]
        public DateTime? AccessFrom { get; set; }

        /// <summary>
        /// Gets or sets an optional DateTime to stop TECH access for the plant.
        /// </summary>
        [Column("access_to")]
        public DateTime? AccessTo { get; set; }

        [Column("has_owner")]
        public bool HasOwner { get; set; }

        /// <summary>
        /// True only for role TECH with policy "forever", or with the current local time inside
        /// [AccessFrom, AccessTo], both ends inclusive. If either bound is null, the lifted
        /// comparison is false and access is refused. Role and policy match exactly and are
        /// case-sensitive.
        /// </summary>
        public bool IsValidTech {
            get {
                if(Role == "TECH") {
                    if(AccessPolicy == "forever") {
                        return true;
                    }
                    if(AccessFrom <= DateTime.Now && DateTime.Now <= AccessTo) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the role string.
        /// </summary>
        public bool IsOwner {
            get { return Role == "OWNER"; }
        }

        public bool IsUser {
            get { return Role == "USER"; }
        }

        /// <summary>
        /// Gets a value that indicates whether the plant can be shown in overview page 
        /// of the UI. A Plant can be shown to home overview only if the user is the owner or a valid TECH.
        /// </summary>
        public bool CanShowInHome {
            // Same condition as CanBecomeOwner.
            get { return IsValidTech || IsOwner; }
        }

        /// <summary>
        /// Gets a value that indicates whether the user can accept to become the new owner.
        /// </summary>
        public bool CanBecomeOwner {
            get { return IsOwner || IsValidTech; }
        }

        /// <summary>
        /// Gets a value that indicates whether an owner can handover or not.
        /// </summary>
        public bool CanHandover {
            // Only a valid TECH, and only while the plant has no owner.
            get { return IsValidTech && !HasOwner; }
        }

        /// <summary>
        /// Gets a value that indicates whether the plant data can be modified.
        /// </summary>
        public bool CanEdit {
            // Requires OWNER or a valid TECH.
            get { return (IsValidTech || IsOwner) && !IsUser; }
        }
    }
}
