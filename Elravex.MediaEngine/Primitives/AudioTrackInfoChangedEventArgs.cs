/*
 * Event data carrying the AudioTrackInfo of a changed audio track; the parameterless constructor
 * leaves TrackInfo null.
 */
using System.Windows;

namespace Elravex.MediaEngine.Primitives
{
	public class AudioTrackInfoChangedEventArgs : RoutedEventArgs
	{
		public AudioTrackInfo TrackInfo { get;  internal set; }

		public AudioTrackInfoChangedEventArgs(AudioTrackInfo info)
		{
			TrackInfo = info;
		}

		public AudioTrackInfoChangedEventArgs()
		{
		}
	}
}
