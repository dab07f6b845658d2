// Part of the media stand-ins: the position of something that "plays", moved by the wall clock
// while it runs, at its rate.
using System;
using System.Diagnostics;

namespace Platform
{
    internal sealed class PlaybackClock
    {
        readonly Stopwatch _watch = new Stopwatch();
        TimeSpan _offset;
        double _rate = 1.0;

        public bool IsRunning { get { return _watch.IsRunning; } }

        public TimeSpan Position
        {
            get { return _offset + TimeSpan.FromTicks((long)(_watch.Elapsed.Ticks * _rate)); }
        }

        public double Rate
        {
            get { return _rate; }
            set
            {
                Seek(Position);
                _rate = value;
            }
        }

        public void Start()
        {
            _watch.Start();
        }

        public void Pause()
        {
            _offset = Position;
            _watch.Reset();
        }

        public void Seek(TimeSpan position)
        {
            _offset = position;
            if (_watch.IsRunning)
                _watch.Restart();
            else
                _watch.Reset();
        }
    }
}
