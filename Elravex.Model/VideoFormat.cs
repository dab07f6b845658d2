/*
 * An SQLite row for a known file extension, with an auto-increment id and a unique Ext.
 */
namespace Elravex.Model
{
    public class VideoFormat
    {
        [Elravex.SQLite.PrimaryKeyAttribute]
        [Elravex.SQLite.AutoIncrementAttribute]
        public int? Id { get; set; }
        [Elravex.SQLite.UniqueAttribute]
        public string Ext { get; set; }
    }
}
