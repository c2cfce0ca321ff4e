/*
 * Stores one e-mail header as a key and value row, tied to its message through the indexed EMailId
 * column.
 */
using SQLite;

namespace Elmerio.Galrodex.Model
{
    public class EMailHeader
    {
        [AutoIncrement]
        [PrimaryKey]
        public int Id { get; set; }

        [Indexed]
        public int EMailId { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }
    }
}
