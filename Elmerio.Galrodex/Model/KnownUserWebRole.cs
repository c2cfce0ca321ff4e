/*
 * Links a known user to a named web role; a user with several roles has several rows.
 */
using SQLite;

namespace Elmerio.Galrodex.Model
{
    public class KnownUserWebRole
    {
        /// <summary>
        /// Not marked AutoIncrement, unlike the other tables' keys, so the caller supplies Id.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }

        [Indexed]
        public int KnownUserId { get; set; }

        [Indexed]
        public string WebRoleName { get; set; }
    }
}
