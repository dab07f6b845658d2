// Stand-in for the native Elravex.AVEngine.MediaInfo (the media-info parser and thumbnailer) and
// AudioStream (the decoder behind the background audio streaming agent). Neither decodes: MediaInfo
// reports what the container headers tell and a plain mid-grey thumbnail; AudioStream gives
// silence of the file's length, 16-bit PCM, then the 0xFD end-of-stream marker.
using System;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elravex.AVEngine
{
    public sealed class MediaInfo
    {
        const int MaxThumbnailSide = 640;

        readonly string _path;
        MediaProbe _media;

        public MediaInfo(string path)
        {
            _path = path;
        }

        /// <summary>
        /// False when the file is missing or can't be read.
        /// </summary>
        public bool Open()
        {
            try
            {
                _media = MediaProbe.Read(_path, null);
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("AVEngine: can't open {0}: {1}", _path, e.Message);
                return false;
            }
        }

        /// <summary>
        /// A file still being downloaded: the headers there are so far.
        /// </summary>
        public bool OpenDownload()
        {
            return Open();
        }

        public void Close()
        {
            _media = null;
        }

        public void CloseDownload()
        {
            Close();
        }

        /// <summary>
        /// In milliseconds, as the media sources keep Duration; 0 when the headers don't tell.
        /// </summary>
        public double GetDuration()
        {
            return _media != null ? Math.Round(_media.Duration * 1000) : 0;
        }

        /// <summary>
        /// The video's size, scaled down to at most 640 on its longer side; 320 x 240 when the
        /// headers give no size.
        /// </summary>
        public int GetThumbnailWidth()
        {
            return ThumbnailSide(true);
        }

        public int GetThumbnailHeight()
        {
            return ThumbnailSide(false);
        }

        /// <summary>
        /// Mid-grey, opaque; BGRA, GetThumbnailWidth() x GetThumbnailHeight() x 4 bytes.
        /// </summary>
        public byte[] GetThumbnailBits()
        {
            if (_media == null)
                return null;
            return new AVCaptureInfo(GetThumbnailWidth(), GetThumbnailHeight(), 0xFF808080).GetBits();
        }

        /// <summary>
        /// &lt;root&gt; with what the headers told: format, size (bytes), duration (ms), video
        /// (width, height) and audio (sample rate, channels, bitrate in kbit/s) where known.
        /// </summary>
        public string GetMetaData()
        {
            var root = new XElement("root");
            if (_media == null)
                return root.ToString(SaveOptions.DisableFormatting);
            root.Add(new XElement("format", _media.Format), new XElement("filesize", _media.Size), new XElement("duration", GetDuration()));
            if (_media.HasVideo)
                root.Add(new XElement("video", _media.Width > 0 ? new[] { new XElement("width", _media.Width), new XElement("height", _media.Height) } : null));
            if (_media.HasAudio)
            {
                var audio = new XElement("audio");
                if (_media.SampleRate > 0)
                    audio.Add(new XElement("samplerate", _media.SampleRate), new XElement("channels", _media.Channels));
                if (_media.Bitrate > 0)
                    audio.Add(new XElement("bitrate", _media.Bitrate));
                root.Add(audio);
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        int ThumbnailSide(bool width)
        {
            if (_media == null)
                return 0;
            double w = _media.Width > 0 && _media.Height > 0 ? _media.Width : 320;
            double h = _media.Width > 0 && _media.Height > 0 ? _media.Height : 240;
            double scale = Math.Min(1, MaxThumbnailSide / Math.Max(w, h));
            return Math.Max(1, (int)Math.Round((width ? w : h) * scale));
        }
    }

    public delegate void AudioEventHandler(int evtCode);

    public sealed class AudioStream
    {
        const long ChunkMicroseconds = 100000;

        readonly object _gate = new object();
        MediaProbe _media;
        int _sampleRate;
        int _channels;
        long _duration;
        long _position;
        bool _endRaised;

        /// <summary>
        /// 310 when a seek is done, 304 at the end; on a pool thread.
        /// </summary>
        public event AudioEventHandler AudioEvent;

        public bool Open(string path)
        {
            try
            {
                var media = MediaProbe.Read(path, null);
                lock (_gate)
                {
                    _media = media;
                    _sampleRate = media.SampleRate > 0 ? media.SampleRate : 44100;
                    _channels = media.Channels > 0 ? Math.Min(media.Channels, 2) : 2;
                    _duration = (long)(media.Duration * 1000000);
                    _position = 0;
                    _endRaised = false;
                }
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("AVEngine: can't open {0}: {1}", path, e.Message);
                return false;
            }
        }

        public bool IsOpen()
        {
            return _media != null;
        }

        public void Close()
        {
            _media = null;
        }

        /// <summary>
        /// WAVEFORMATEX of the samples (PCM, 16 bits) as hex, little-endian, as MediaStreamSource
        /// takes CodecPrivateData.
        /// </summary>
        public string AudioCodecPrivateData()
        {
            int blockAlign = _channels * 2;
            byte[] format = new byte[18];
            BitConverter.GetBytes((short)1).CopyTo(format, 0);
            BitConverter.GetBytes((short)_channels).CopyTo(format, 2);
            BitConverter.GetBytes(_sampleRate).CopyTo(format, 4);
            BitConverter.GetBytes(_sampleRate * blockAlign).CopyTo(format, 8);
            BitConverter.GetBytes((short)blockAlign).CopyTo(format, 12);
            BitConverter.GetBytes((short)16).CopyTo(format, 14);
            return Convert.ToHexString(format);
        }

        /// <summary>
        /// In microseconds.
        /// </summary>
        public long GetDuration()
        {
            return _duration;
        }

        /// <summary>
        /// Decoding starts at the current position; samples are made when asked for.
        /// </summary>
        public void Play()
        {
        }

        /// <summary>
        /// The next 100 ms (less at the end) of silence, timestamp in microseconds; at the end, or
        /// when not open, the single byte 0xFD.
        /// </summary>
        public byte[] GetAudioSample(out long timestamp)
        {
            lock (_gate)
            {
                timestamp = _position;
                if (_media == null || _position >= _duration)
                {
                    if (_media != null && !_endRaised)
                    {
                        _endRaised = true;
                        Raise(304);
                    }
                    return new byte[] { 0xFD };
                }
                long length = Math.Min(ChunkMicroseconds, _duration - _position);
                long frames = Math.Max(1, length * _sampleRate / 1000000);
                _position += length;
                return new byte[frames * _channels * 2];
            }
        }

        /// <summary>
        /// To a position in microseconds; raises 310 when done.
        /// </summary>
        public void Seek(long position)
        {
            lock (_gate)
            {
                _position = Math.Clamp(position, 0, _duration);
                _endRaised = false;
            }
            Raise(310);
        }

        void Raise(int code)
        {
            Task.Run(() => AudioEvent?.Invoke(code));
        }
    }
}
