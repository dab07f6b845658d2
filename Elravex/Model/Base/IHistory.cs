/*
 * Contract for a playback-history entry holding file name, title, position, duration, size and
 * extension, with SaveToDb returning a bool.
 */
namespace Elravex.Model.Base
{
    public interface IHistory
    {
        int Num { get; set; }
        int? Id { get; set; }
        string FullName { get; set; }
        string Title { get; set; }
        long PlayTime { get; set; }
        double PlayPosition { get; set; }
        double Duration { get; set; }
        long FileSize { get; set; }
        string Extension { get; set; }
        string Sample { get; set; }
        bool SaveToDb();
    }
}
