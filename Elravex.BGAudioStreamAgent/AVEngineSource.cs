/*
 * Adapts an engine audio stream to the media pipeline's pull model as a seekable source with one
 * audio stream. OpenMediaAsync opens the file named at construction, describes the stream with the
 * engine's codec data and starts playback. Each GetSampleAsync then pulls one buffer from the
 * engine and reports it, with times scaled from the engine's microseconds to 100-nanosecond ticks.
 * Seeks are passed to the engine and reported complete only when the engine raises its completion
 * event, using the position kept in _seekToTime. CloseMedia releases the engine and raises
 * StreamComplete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;

namespace Elravex.BGAudioStreamAgent
{
    public class AVEngineSource : MediaStreamSource
    {
        string _audioFile;
        long _seekToTime;
        Elravex.AVEngine.AudioStream _audioStream = null;
        MediaStreamDescription _audioDesc;
        /// <summary>
        /// One empty attribute set, passed with every reported sample, including the empty ones
        /// that end the stream.
        /// </summary>
        Dictionary<MediaSampleAttributeKeys, string> _emptySampleDict = new Dictionary<MediaSampleAttributeKeys, string>();
        /// <summary>
        /// Raised at the end of CloseMedia, after the engine has been closed and released.
        /// </summary>
        public event EventHandler StreamComplete;

        /// <summary>
        /// Only creates the engine and subscribes to its events; the file itself is opened later,
        /// in OpenMediaAsync.
        /// </summary>
        public AVEngineSource(string file)
        {
            if (_audioStream == null)
            {
                _audioStream = new Elravex.AVEngine.AudioStream();
                _audioStream.AudioEvent += OnAudioEvent;
            }
            _audioFile = file;
        }
        ~AVEngineSource()
        {
        }

        protected override void CloseMedia()
        {
            if (_audioStream != null)
            {
                if (_audioStream.IsOpen() == true)
                {
                    _audioStream.Close();
                }
                _audioStream.AudioEvent -= OnAudioEvent;
                _audioStream = null;
            }
            if (StreamComplete != null)
            {
                StreamComplete(this, new EventArgs());
            }
        }

        protected override void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind)
        {
        }

        protected override void OpenMediaAsync()
        {
            // On failure ErrorOccurred is reported and ReportOpenMediaCompleted is never called,
            // so no stream description is set for later samples.
            if (!_audioStream.Open(_audioFile))
            {
                ErrorOccurred("Can't open: " + _audioFile);
                return;
            }
            Dictionary<MediaStreamAttributeKeys, string> aattr = new Dictionary<MediaStreamAttributeKeys, string>();
            Dictionary<MediaSourceAttributesKeys, string> sattr = new Dictionary<MediaSourceAttributesKeys, string>();
            List<MediaStreamDescription> availableMediaStreams = new List<MediaStreamDescription>();

            aattr[MediaStreamAttributeKeys.CodecPrivateData] = _audioStream.AudioCodecPrivateData();
            MediaStreamDescription mediaStreamDescription = new MediaStreamDescription(MediaStreamType.Audio, aattr);
            _audioDesc = mediaStreamDescription;
            availableMediaStreams.Add(_audioDesc);
            // Engine microseconds times 10 gives ticks, e.g. 3,000,000 (3 s) becomes 30,000,000.
            long duration = _audioStream.GetDuration() * 10;
            sattr[MediaSourceAttributesKeys.Duration] = duration.ToString();
            sattr[MediaSourceAttributesKeys.CanSeek] = "1";

            ReportOpenMediaCompleted(sattr, availableMediaStreams);
            // Playback starts only after the pipeline has been given the stream description.
            _audioStream.Play();
        }

        protected override void GetSampleAsync(MediaStreamType mediaStreamType)
        {
            if (mediaStreamType == MediaStreamType.Audio)
            {
                GetAudioSample();
                return;
            }
        }
        private void GetAudioSample()
        {
            try
            {
                long timestamp;
                // The timestamp comes back in microseconds and is multiplied by 10 below, as the
                // duration is.
                byte[] samples = _audioStream.GetAudioSample(out timestamp);
                if (samples != null)
                {
                    if (samples.Length == 1 && samples[0] == 0xfd)
                    {
                        // End of Media - report 0 length sample buffer with zero timestamp
                        ReportGetSampleCompleted(new MediaStreamSample(_audioDesc, null, 0, 0, 0, _emptySampleDict));
                        return;
                    }
                    using (MemoryStream stream = new MemoryStream(samples))
                    {
                        MediaStreamSample audioSample = new MediaStreamSample(_audioDesc, stream, 0, samples.Length, timestamp * 10, _emptySampleDict);
                        ReportGetSampleCompleted(audioSample);
                    }
                }
            }
            catch (System.AccessViolationException)
            {
                // An access violation from the engine is answered with the same empty sample as
                // end of media, so playback ends and the request still gets an answer.
                ReportGetSampleCompleted(new MediaStreamSample(_audioDesc, null, 0, 0, 0, _emptySampleDict));
            }
        }

        protected override void SeekAsync(long seekToTime)
        {
            // Kept because the engine event carries only a code and no position. The engine
            // takes microseconds, a tenth of the pipeline's 100-nanosecond ticks.
            _seekToTime = seekToTime;
            // For example, a seek to 50,000,000 ticks (5 s) asks the engine for 5,000,000.
            _audioStream.Seek(seekToTime / 10);
        }

        protected override void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription)
        {
        }

        void OnAudioEvent(int evtcode)
        {
            // Code 310 completes the pending seek with the position saved in SeekAsync; 304 and
            // any other code change nothing.
            switch (evtcode)
            {
                case 310:
                    {
                        ReportSeekCompleted(_seekToTime);
                        break;
                    }
                case 304:
                    {
                        break;
                    }
            }
        }

    }
}
