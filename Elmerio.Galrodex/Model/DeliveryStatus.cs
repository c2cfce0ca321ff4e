/*
 * Lookup row whose only column, Name, is also its primary key, so each name can appear once.
 */
using SQLite;

namespace Elmerio.Galrodex.Model
{
    public class DeliveryStatus
    {
        [PrimaryKey]
        public string Name { get; set; }
    }
}
