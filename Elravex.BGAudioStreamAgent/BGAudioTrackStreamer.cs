/*
 * A background audio agent that streams each track through an AVEngineSource built from the
 * track's Tag. It reports its work complete once that source closes and raises StreamComplete.
 */
using System;
using Microsoft.Phone.BackgroundAudio;

namespace Elravex.BGAudioStreamAgent
{
    public class BGAudioTrackStreamer : AudioStreamingAgent
    {
        protected override void OnBeginStreaming(AudioTrack track, AudioStreamer streamer)
        {
            AVEngineSource mss = new AVEngineSource(track.Tag);
            // NotifyComplete is reached only through this handler.
            mss.StreamComplete += new EventHandler(mss_StreamComplete);
            streamer.SetSource(mss);
        }

        void mss_StreamComplete(object sender, EventArgs e)
        {
            // Complete streaming track
            NotifyComplete();
        }

        protected override void OnCancel()
        {
            base.OnCancel();
        }

    }
}
