using System;

namespace LantaTix.Common {
    /// <summary>
    /// Account data as known on the server. Unlike the table models here, it has no column
    /// attributes and no local auto-increment Id.
    /// </summary>
    public class User {
        /// <summary>
        /// Unique ID of the user on server.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// User name on the server, typically the e-mail.
        /// </summary>
        public string Username { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Code used to share plants with PlantManager.
        /// </summary>
        public string SharingCode { get; set; }

        public string MobileToken { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Country { get; set; }

        public string Language { get; set; }

        public string Market { get; set; }

        public DateTime LastUpdate { get; set; }
    }
}
