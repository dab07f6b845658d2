/*
 * Converts history entries into media sources for binding. Entries that are not media sources are
 * left out of the list or come back as null.
 */
using Elravex.MediaEngine.Interface;
using Elravex.Model;
using Elravex.Model.Base;
using System.Collections.ObjectModel;

namespace Elravex.LanreLin.Extensions
{
    static class VideoFileExtensions
    {

        public static ObservableCollection<IMediaSource> ToIMediaSourceList(this HistoryList historyList)
        {
            ObservableCollection<IMediaSource> mediaSourceList = new ObservableCollection<IMediaSource>();

            // Entries that are not media sources are skipped, and the rest keep the list's order.
            foreach (var history in historyList)
            {
                if (history is IMediaSource)
                {
                    mediaSourceList.Add(history as IMediaSource);
                }
            }
            return mediaSourceList;
        }

        public static IMediaSource toIMediaSource(this IHistory history)
        {
            // Returns null when the history entry is not a media source.
            return history as IMediaSource;
        }
    }
}
