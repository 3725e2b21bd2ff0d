/*
 * Filters a source through three biquad bands per channel: low shelf, peaking and high shelf.
 * Ayarla only stores the gains and raises a flag. The next Read rebuilds every filter under the
 * same lock, so new settings take effect at a block boundary. The first Read also builds the
 * filters, because the constructor raises the flag.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace MeltaVo.Audio;

// Üç bantlı EQ: bas (100 Hz low shelf), orta (900 Hz peaking), tiz (6 kHz high shelf).
// Ayar değişince filtreler bir sonraki Read'de yeniden kurulur.
public sealed class Equalizer : ISampleProvider
{
    private readonly ISampleProvider _kaynak;
    private readonly object _kilit = new();
    private readonly int _kanal;
    /// <summary>
    /// Each channel has its own set of filters, because each biquad keeps a history of past
    /// samples.
    /// </summary>
    private readonly BiQuadFilter[,] _filtre;    // [kanal, bant]
    private float _bas, _orta, _tiz;
    private bool _guncelle = true;

    public WaveFormat WaveFormat => _kaynak.WaveFormat;

    public Equalizer(ISampleProvider kaynak)
    {
        _kaynak = kaynak;
        _kanal = kaynak.WaveFormat.Channels;
        _filtre = new BiQuadFilter[_kanal, 3];
        Ayarla(0, 0, 0);
    }

    public void Ayarla(float bas, float orta, float tiz)
    {
        lock (_kilit)
        {
            _bas = bas; _orta = orta; _tiz = tiz;
            _guncelle = true;
        }
    }

    private void FiltreKur()
    {
        var sr = WaveFormat.SampleRate;
        for (var i = 0; i < _kanal; i++)
        {
            _filtre[i, 0] = BiQuadFilter.LowShelf(sr, 100f, 0.9f, _bas);
            _filtre[i, 1] = BiQuadFilter.PeakingEQ(sr, 900f, 1.0f, _orta);
            _filtre[i, 2] = BiQuadFilter.HighShelf(sr, 6000f, 0.9f, _tiz);
        }
        _guncelle = false;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var n = _kaynak.Read(buffer, offset, count);
        lock (_kilit)
        {
            if (_guncelle) FiltreKur();
            for (var i = 0; i < n; i++)
            {
                // The channel is taken from i, which assumes each block starts at the first
                // channel of a frame.
                var ch = i % _kanal;
                var ornek = buffer[offset + i];
                ornek = _filtre[ch, 0].Transform(ornek);
                ornek = _filtre[ch, 1].Transform(ornek);
                ornek = _filtre[ch, 2].Transform(ornek);
                buffer[offset + i] = ornek;
            }
        }
        return n;
    }
}
