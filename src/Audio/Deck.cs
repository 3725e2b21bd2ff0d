/*
 * Plays one loaded file as a sample provider that a mixer pulls. Yukle builds a chain of reader,
 * optional mono-to-stereo, resampler and equalizer. Read pulls from that chain, applies Volume,
 * tracks a decaying peak level and copies the left channel into a 1024-sample ring, which Spektrum
 * copies and transforms. The reader, the chain and the ring are only touched under one lock, so
 * calls such as Cal, Atla or Yukle never interleave with a block being read.
 */
using System.IO;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MeltaVo.Audio;

// Tek bir çalar: dosyayı 44.1 kHz stereo float'a çevirir, kendi EQ'sundan geçirir,
// ses seviyesini uygular ve spektrum için sol kanalı bir halka tampona yazar.
public sealed class Deck : ISampleProvider
{
    public static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    private readonly object _kilit = new();
    private AudioFileReader? _reader;
    private ISampleProvider? _kaynak;
    private Equalizer? _eq;
    /// <summary>
    /// Kept apart from _eq so that settings made before a file is loaded, or on an earlier file,
    /// apply to each newly built equalizer.
    /// </summary>
    private float _eqBas, _eqOrta, _eqTiz;   // parça değişince yeni EQ'ya aktarılır
    private readonly float[] _ring = new float[Fft];
    private int _ringPos;

    private const int Fft = 1024;

    public WaveFormat WaveFormat => Format;

    public event Action? Bitti;
    public float Seviye { get; private set; }   // tepe seviye göstergesi
    public bool Caliyor { get; private set; }
    public string? Baslik { get; private set; }
    public TimeSpan Konum { get { lock (_kilit) return _reader?.CurrentTime ?? TimeSpan.Zero; } }
    public TimeSpan Sure { get { lock (_kilit) return _reader?.TotalTime ?? TimeSpan.Zero; } }
    public string? DosyaYolu { get; private set; }
    public float Volume { get; set; } = 1f;

    public void Yukle(string yol)
    {
        lock (_kilit)
        {
            // The new file is opened first, so one that cannot be read leaves the deck as it was.
            var yeni = new AudioFileReader(yol);
            _reader?.Dispose();
            _reader = yeni;
            ISampleProvider s = _reader;
            if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
            // Resampling to 44.1 kHz keeps the deck's output in Format, which the mixer requires.
            if (s.WaveFormat.SampleRate != Format.SampleRate)
                s = new WdlResamplingSampleProvider(s, Format.SampleRate);
            _eq = new Equalizer(s);                 // parçanın KENDİ eq ayarları
            _eq.Ayarla(_eqBas, _eqOrta, _eqTiz);
            _kaynak = _eq;
            Caliyor = false;
            DosyaYolu = yol;
            Baslik = Path.GetFileNameWithoutExtension(yol);
        }
    }

    public void EqAyarla(float bas, float orta, float tiz)
    {
        lock (_kilit)
        {
            _eqBas = bas;
            _eqOrta = orta;
            _eqTiz = tiz;
            _eq?.Ayarla(bas, orta, tiz);
        }
    }

    public void Cal() { lock (_kilit) { if (_reader != null) Caliyor = true; } }
    public void Duraklat() { lock (_kilit) { Caliyor = false; } }
    public void Durdur()
    {
        lock (_kilit) { Caliyor = false; if (_reader != null) _reader.Position = 0; }
    }
    public void Cikar()
    {
        lock (_kilit)
        {
            Caliyor = false; _reader?.Dispose(); _reader = null;
            _kaynak = null;
            _eq = null;
            Baslik = null; DosyaYolu = null;
        }
    }
    public bool Dolu { get { lock (_kilit) return _reader != null; } }
    public void Atla(TimeSpan t) { lock (_kilit) if (_reader != null) _reader.CurrentTime = t; }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_kilit)
        {
            if (!Caliyor || _kaynak is null)
            {
                Array.Clear(buffer, offset, count);
                // A stopped or empty deck still returns a full block of silence and lets the meter
                // decay: a level of 0.8 falls to 0.48 and then 0.288 over the next blocks.
                Seviye *= 0.6f;
                return count;
            }
            var n = _kaynak.Read(buffer, offset, count);
            if (n < count)
            {
                Array.Clear(buffer, offset + n, count - n);
                Caliyor = false;
                // Bitti is raised on the reading thread while the lock is held, and the deck is
                // already marked as stopped when handlers run.
                Bitti?.Invoke();
            }

            var ses = Volume;
            var h = 0f;
            var ch = WaveFormat.Channels;
            for (var i = 0; i < count; i++)
            {
                if (ses != 1f) buffer[offset + i] *= ses;
                var a = Math.Abs(buffer[offset + i]);
                if (a > h) h = a;
            }
            // Stepping by the channel count keeps only the first sample of each interleaved frame,
            // so the ring holds left-channel samples only.
            for (var i = 0; i < count; i += ch)
            {
                _ring[_ringPos] = buffer[offset + i];
                _ringPos = (_ringPos + 1) % Fft;
            }
            // Peak hold with decay: the new block's peak replaces the level only when it is
            // greater than 60% of the previous level.
            Seviye = Math.Max(h, Seviye * 0.6f);
            return count;
        }
    }

    // Halka tampondaki son 1024 örneğin Hann pencereli FFT'si; bantlar kareli
    // ölçekle dağıtılır, her bant kendi aralığındaki tepe büyüklüğü alır.
    public float[] Spektrum(int bins)
    {
        var sonuc = new float[bins];
        if (!Caliyor) return sonuc;

        var karmasik = new Complex[Fft];
        lock (_kilit)
        {
            for (var i = 0; i < Fft; i++)
            {
                // Starting at _ringPos, the oldest sample, keeps the window in time order; w is
                // the Hann weight, which is zero at both ends.
                var j = (_ringPos + i) % Fft;
                var w = 0.5f * (1f - (float)Math.Cos(2.0 * Math.PI * i / (Fft - 1)));
                karmasik[i].X = _ring[j] * w;
                karmasik[i].Y = 0f;
            }
        }
        FastFourierTransform.FFT(true, (int)Math.Log2(Fft), karmasik);

        const int yari = Fft / 2;
        for (var k = 0; k < bins; k++)
        {
            // Band edges grow with the square of k, so low bands are narrow. With 64 bins, band 0
            // is forced to bin 0 alone and band 63 spans bins 496 to 511. Each bin is about 43 Hz
            // wide.
            var a = (int)(Math.Pow(k / (double)bins, 2) * yari);
            var b = (int)(Math.Pow((k + 1) / (double)bins, 2) * yari);
            if (b <= a) b = a + 1;
            if (b > yari) b = yari;
            var tepe = 0f;
            for (var i = a; i < b; i++)
            {
                var m = (float)Math.Sqrt(karmasik[i].X * karmasik[i].X + karmasik[i].Y * karmasik[i].Y);
                if (m > tepe) tepe = m;
            }
            sonuc[k] = tepe;
        }
        return sonuc;
    }

    public void Dispose()
    {
        lock (_kilit) { _reader?.Dispose(); _reader = null; }
    }
}
