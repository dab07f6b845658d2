/*
 * Contract for an ordered list of IMediaSource items with a settable cursor (CurrentPos) and a
 * PlayListStyle. Items are reached by index or through next and previous lookups, including ones
 * named for music and video. The list is edited with Add, Remove and Clear.
 */
using System.Collections.Generic;

namespace Elravex.MediaEngine.Interface
{
    public interface IPlayListProvider
    {
        PlayListStyle CurrentStyle { get; set; }

        int GetPlayCount();

        int CurrentPos { get; set; }

        IMediaSource CurrentItem { get; }

        IMediaSource GetNext();

        IMediaSource GetNextMusic();

        IMediaSource GetNextVideo();

        IMediaSource GetPreview();

        IMediaSource GetPreviewMusic();

        IMediaSource GetPreviewVideo();

        IMediaSource GetItem(int pos);

        IMediaSource GetListNext();

        IMediaSource GetListPrevious();

        IMediaSource NextItem { get; }

        IMediaSource PrivewItem { get; }

        List<string> SubTitles { get; set; }

        List<string> GetSubTitles(string fullPath);

        void Add(IMediaSource item);

        void Remove(IMediaSource item);

        void Clear();

    }
}
