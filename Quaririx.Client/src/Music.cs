/*
 * Plays one audio file at a time in an endless loop through NAudio, with an on/off switch and a
 * volume clamped to 0..1. Configure updates settings and stops playback when disabled; Play opens
 * a reader, wraps it in a looping stream and starts an output device. Both routes release
 * resources through StopPlayback, which resets the reader and output to null. The remembered path
 * lets a repeat request for the track already playing be ignored.
 */
using NAudio.Wave;

namespace Quaririx.Client;

/// <summary>Looping map music played through NAudio.</summary>
internal sealed class Music : IDisposable
{
    private string _path = "";
    private AudioFileReader? _reader;
    private WaveOutEvent? _output;
    private bool _enabled = true;
    private float _volume = 0.7f;

    /// <summary>Apply the enabled flag and volume; stops playback when disabled.</summary>
    public void Configure(bool enabled, float volume)
    {
        _enabled = enabled;
        // A volume of 1.5 becomes 1 and -0.2 becomes 0 before it reaches the reader.
        _volume = Math.Clamp(volume, 0f, 1f);
        if (_reader != null)
        {
            _reader.Volume = _volume;
        }

        if (!_enabled)
        {
            // Enabling again does not restart music; a later Play call is needed to open the
            // track.
            StopPlayback();
        }
    }

    /// <summary>Play a file path in a loop; skips empty or missing paths and a track already playing, only remembers the path when disabled.</summary>
    public void Play(string path)
    {
        if (path.Length == 0 || !File.Exists(path))
        {
            return;
        }

        if (!_enabled)
        {
            // Remember the requested track.
            if (_path != path)
            {
                _path = path;
            }

            StopPlayback();
            return;
        }

        // When disabled earlier, the path was remembered but the output is null, so this check
        // fails and the same track starts fresh after re-enabling.
        if (_path == path && _output?.PlaybackState == PlaybackState.Playing)
        {
            return;
        }

        StopPlayback();
        try
        {
            _reader = new AudioFileReader(path) { Volume = _volume };
            _output = new WaveOutEvent();
            _output.Init(new LoopStream(_reader));
            _output.Play();
            // The path is stored only after a successful start, so a failed open leaves the
            // previous path in place.
            _path = path;
        }
        catch
        {
            // Any failure opening or starting the file tears down partial objects and leaves music
            // silent instead of throwing.
            StopPlayback();
        }
    }

    public void Dispose() => StopPlayback();

    private void StopPlayback()
    {
        // The output is stopped and disposed before the reader it pulls from; null-conditionals
        // let this run when nothing is playing.
        _output?.Stop();
        _output?.Dispose();
        _output = null;
        _reader?.Dispose();
        _reader = null;
    }

    /// <summary>Loop the same AudioFileReader without reopening the file.</summary>
    private sealed class LoopStream : WaveStream
    {
        private readonly WaveStream _source;

        public LoopStream(WaveStream source) => _source = source;
        public override WaveFormat WaveFormat => _source.WaveFormat;
        /// <summary>
        /// Reporting the maximum length keeps the player from ever reaching an end of stream.
        /// </summary>
        public override long Length => long.MaxValue;
        public override long Position
        {
            get => _source.Position;
            set => _source.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = 0;
            while (read < count)
            {
                // If 1000 bytes remain and 4096 are asked for, this reads 1000, the next call
                // returns 0, the source rewinds, and the loop fills the other 3096 from the start.
                int chunk = _source.Read(buffer, offset + read, count - read);
                if (chunk > 0)
                {
                    read += chunk;
                    continue;
                }

                // A zero read at position 0 or from an empty source means rewinding cannot yield
                // data, so the loop stops rather than spinning forever.
                if (_source.Position == 0 || _source.Length == 0)
                {
                    break;
                }

                _source.Position = 0;
            }

            return read;
        }
    }
}
