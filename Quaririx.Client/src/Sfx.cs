using NAudio.Wave;

namespace Quaririx.Client;

/// <summary>One-shot sound effects from the content folder's audio/sfx, played through NAudio.
/// Silent where no output device can be opened, as Music is.</summary>
internal sealed class Sfx : IDisposable
{
    private static readonly string[] Extensions = { ".wav", ".mp3", ".ogg" };
    private readonly string _dir;
    private readonly List<(WaveOutEvent Output, AudioFileReader Reader)> _voices = new();
    private bool _enabled = true;
    private float _volume = 0.8f;
    private bool _noOutput;

    public Sfx(string contentRoot) => _dir = Path.Combine(contentRoot, "audio", "sfx");

    public void Configure(bool enabled, float volume)
    {
        _enabled = enabled;
        _volume = Math.Clamp(volume, 0f, 1f);
        if (!_enabled) StopAll();
    }

    /// <summary>Plays the effect named id (audio/sfx/id.wav, .mp3 or .ogg) at the set volume times
    /// volume; unknown ids play nothing.</summary>
    public void Play(string id, float volume = 1f)
    {
        if (!_enabled || _noOutput || id.Length == 0) return;
        string path = Extensions.Select(e => Path.Combine(_dir, id + e)).FirstOrDefault(File.Exists);
        if (path == null) return;
        AudioFileReader reader = null;
        WaveOutEvent output = null;
        try
        {
            reader = new AudioFileReader(path) { Volume = Math.Clamp(_volume * volume, 0f, 1f) };
            output = new WaveOutEvent();
            output.Init(reader);
            output.Play();
            _voices.Add((output, reader));
        }
        catch (Exception)
        {
            // The file opened but no output device did: stay silent from now on.
            _noOutput = reader != null;
            output?.Dispose();
            reader?.Dispose();
        }
    }

    /// <summary>Releases effects that have finished playing.</summary>
    public void Tick(float dt)
    {
        for (int i = _voices.Count - 1; i >= 0; i--)
        {
            if (_voices[i].Output.PlaybackState != PlaybackState.Stopped) continue;
            _voices[i].Output.Dispose();
            _voices[i].Reader.Dispose();
            _voices.RemoveAt(i);
        }
    }

    public void Dispose() => StopAll();

    private void StopAll()
    {
        foreach (var (output, reader) in _voices)
        {
            output.Stop();
            output.Dispose();
            reader.Dispose();
        }
        _voices.Clear();
    }
}
