using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MeltaVo.Audio;

// Jingle/sweeper: çalarken yayına karışır; dosya bitince kendiliğinden durur.
public sealed class JinglePlayer : ISampleProvider
{
    private readonly object _kilit = new();
    private AudioFileReader? _reader;
    private ISampleProvider? _kaynak;

    /// <summary>
    /// Reports the deck format, so the conversion below must keep producing 44.1 kHz stereo.
    /// </summary>
    public WaveFormat WaveFormat => Deck.Format;
    public bool Caliyor { get; private set; }
    public float Volume { get; set; } = 1f;
    public event Action? Bitti;

    public void Cal(string yol)
    {
        lock (_kilit)
        {
            // A new jingle replaces the one playing; jingles never overlap. It is opened first, so
            // one that cannot be read leaves the playing jingle as it was.
            var yeni = new AudioFileReader(yol);
            _reader?.Dispose();
            _reader = yeni;
            ISampleProvider s = _reader;
            if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
            // Converted to Deck.Format's rate, or the mixer will reject the input.
            if (s.WaveFormat.SampleRate != Deck.Format.SampleRate)
                s = new WdlResamplingSampleProvider(s, Deck.Format.SampleRate);
            _kaynak = s;
            Caliyor = true;
        }
    }

    public void Dur()
    {
        lock (_kilit)
        {
            Caliyor = false;
            _reader?.Dispose();
            _reader = null;
            _kaynak = null;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_kilit)
        {
            if (!Caliyor || _kaynak is null)
            {
                Array.Clear(buffer, offset, count);
                return count;
            }
            var n = _kaynak.Read(buffer, offset, count);
            if (n < count)
            {
                Array.Clear(buffer, offset + n, count - n);
                Caliyor = false;
                // The reader is released as soon as the file ends, so the next Cal starts clean.
                _reader?.Dispose();
                _reader = null;
                _kaynak = null;
                // Bitti fires inside the lock on the audio thread.
                Bitti?.Invoke();
            }
            if (Volume != 1f)
            {
                for (var i = 0; i < count; i++)
                    buffer[offset + i] *= Volume;
            }
            return count;
        }
    }
}
