/*
 * Converts .NET Guids to Java UUIDs through their string form, and compares a Guid with a Java
 * UUID, throwing on a null UUID.
 */
using System;

namespace LantaTix
{
    public static class JavaExtensions
    {
        public static Java.Util.UUID ToUUID(this Guid uuid)
        {
            return Java.Util.UUID.FromString(uuid.ToString());
        }

        public static bool MatchesUUID(this Guid uuid, Java.Util.UUID other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            return (uuid == Guid.Parse(other.ToString()));
        }
    }
}
