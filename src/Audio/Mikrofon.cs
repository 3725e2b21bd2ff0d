/*
 * Captures microphone audio as 48 kHz 16-bit mono, processes it, and serves it as float stereo at
 * Deck.Format's rate. Each captured block is converted to floats with gain and clipping, then
 * optionally denoised by RNNoise and run through a noise gate and the SesIsleyici chain. The
 * result is written back to 16-bit PCM in a buffered provider. Read pulls from that buffer through
 * a resampler and mono-to-stereo step, then applies Volume. Ac, Kapat, Read and the denoiser call
 * share _kilit, so teardown cannot run while those steps use the device, buffer or denoiser.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MeltaVo.Audio;

public sealed class Mikrofon : ISampleProvider
{
    WaveInEvent? _giris;
    BufferedWaveProvider? _tampon;
    ISampleProvider? _cikis;
    /// <summary>
    /// Built for the capture rate rather than the output rate, because processing runs before
    /// resampling.
    /// </summary>
    public SesIsleyici Isleyici { get; } = new(GirisFormat.SampleRate);
    public WaveFormat WaveFormat => Deck.Format;
    public float Seviye { get; private set; }
    public bool Acik { get; private set; }

    public bool SesIsleme
    {
        get => Isleyici.Aktif;
        set => Isleyici.Aktif = value;
    }

    /// <summary>
    /// Handlers get the capture buffer and the recorded byte count before gain or any processing,
    /// on the capture callback.
    /// </summary>
    public event Action<byte[], int>? HamPcm; // (pcm, byteSayısı) — işlenmemiş ham giriş

    public static readonly WaveFormat GirisFormat = new(48000, 16, 1);
    readonly object _kilit = new();
    float[] _fl = Array.Empty<float>();
    byte[] _pcm = Array.Empty<byte>();
    RNNoise.NET.Denoiser? _rnn;
    /// <summary>
    /// _kapiGain is the gate's current gain, between 0 and 1, and _zarf is its envelope follower;
    /// both carry across blocks and are reset by Ac.
    /// </summary>
    float _kapiGain, _zarf;

    public float Volume { get; set; } = 1f;
    public float GirisKazanci { get; set; } = 4f; // dB değil, çarpan

    /// <summary>Nöral gürültü bastırma (RNNoise).</summary>
    public bool Rnnoise { get; set; } = true;
    /// <summary>Gürültü kapısı — konuşma yokken alt bant gürültüsünü sustur.</summary>
    public bool Kapi { get; set; } = true;
    /// <summary>Kapı eşiği — konuşacağın yerin tepki gürültüsü üstü, konuşma altı. Ses kesiliyorsa yüksek değeri düşür.</summary>
    public float KapiEsik { get; set; } = 0.010f;

    public void Ac(int aygitNo = 0)
    {
        lock (_kilit)
        {
            // Any previous device is closed first, so calling Ac again replaces the capture
            // instead of stacking a second one.
            KapatIc();
            _kapiGain = 0f; _zarf = 0f;
            // If the denoiser cannot be created, denoising is switched off instead of failing Ac.
            try { _rnn = new RNNoise.NET.Denoiser(); } catch { _rnn = null; Rnnoise = false; }
            _giris = new WaveInEvent { DeviceNumber = aygitNo, WaveFormat = GirisFormat, BufferMilliseconds = 10 };
            // About 2 seconds are held at most; if Read stops consuming, newer data is dropped
            // once the buffer fills.
            _tampon = new BufferedWaveProvider(GirisFormat) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(2) };
            _giris.DataAvailable += VeriGeldi;
            _cikis = new WdlResamplingSampleProvider(_tampon.ToSampleProvider(), Deck.Format.SampleRate)
                       .ToStereo();
            _giris.StartRecording();
            Acik = true;
        }
    }

    void VeriGeldi(object? s, WaveInEventArgs e)
    {
        // Two bytes per mono sample; a 10 ms block at 48 kHz is 960 bytes, which gives 480
        // samples.
        int adet = e.BytesRecorded / 2;
        if (adet <= 0) return;
        HamPcm?.Invoke(e.Buffer, e.BytesRecorded);
        // The scratch arrays only grow and are reused across blocks.
        if (_fl.Length < adet) _fl = new float[adet];
        if (_pcm.Length < adet * 2) _pcm = new byte[adet * 2];
        float gain = GirisKazanci;
        for (int i = 0; i < adet; i++)
        {
            // Assembles a little-endian 16-bit sample, scales it to -1..1 and multiplies by the
            // gain; raw 16384 gives 0.5 × 4 = 2, which is clipped to 1.
            float v = (short)(e.Buffer[i * 2] | (e.Buffer[i * 2 + 1] << 8)) / 32768f * gain;
            _fl[i] = v > 1f ? 1f : v < -1f ? -1f : v;
        }
        int n = adet;
        if (Rnnoise && _rnn != null)
        {
            // The denoiser may return fewer samples than it was given; on error the input passes
            // through unchanged. It runs under the lock, so Ac and Kapat cannot dispose it mid-call;
            // once it is gone, the input passes through too.
            try { lock (_kilit) n = _rnn?.Denoise(_fl.AsSpan(0, adet)) ?? adet; }
            catch { n = adet; }
            // When the denoiser yields no samples the whole block is dropped: nothing is buffered
            // and Seviye is not updated.
            if (n <= 0) return;
        }
        if (Kapi)
        {
            // Hysteresis: the gate opens at envelope ≥ esik and closes below half of it; in
            // between it keeps its current target. With the default, it opens at 0.010 and closes
            // below 0.005.
            float esik = KapiEsik, birak = esik * 0.5f;
            for (int i = 0; i < n; i++)
            {
                float v = _fl[i];
                float a = v < 0 ? -v : v;
                // The envelope jumps up instantly and decays by 0.05% of the gap each sample.
                _zarf = a > _zarf ? a : _zarf + (a - _zarf) * 0.0005f;
                float hedef = _zarf >= esik ? 1f : _zarf < birak ? 0f : _kapiGain;
                // Gain moves 2% of the gap per sample while opening and 0.06% while closing,
                // giving a fast open and a slow fade.
                _kapiGain += (hedef - _kapiGain) * (hedef > _kapiGain ? 0.02f : 0.0006f);
                _fl[i] = v * _kapiGain;
            }
        }
        Isleyici.Isle(_fl, n);
        float pk = 0f;
        for (int i = 0; i < n; i++)
        {
            float v = _fl[i]; float av = v < 0 ? -v : v;
            if (av > pk) pk = av;
            // The peak is taken before clipping, so Seviye can exceed 1 when the chain drives
            // samples past full scale.
            if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
            short sh = (short)(v * 32767f);
            _pcm[i * 2] = (byte)(sh & 0xFF); _pcm[i * 2 + 1] = (byte)((sh >> 8) & 0xFF);
        }
        // Seviye keeps the block peak or decays to 60% of the previous value, whichever is larger.
        Seviye = Math.Max(pk, Seviye * 0.6f);
        // Only the n samples left after denoising are buffered, which may be fewer than were
        // captured.
        _tampon?.AddSamples(_pcm, 0, n * 2);
    }

    public void Kapat() { lock (_kilit) KapatIc(); }
    /// <summary>
    /// Callers must hold _kilit. Each step is guarded so a failing one does not skip the rest, and
    /// clearing every reference makes Read return silence.
    /// </summary>
    void KapatIc()
    {
        try { if (_giris != null) _giris.DataAvailable -= VeriGeldi; } catch { }
        try { _giris?.StopRecording(); } catch { }
        _giris?.Dispose();
        try { _rnn?.Dispose(); } catch { }
        _giris = null; _tampon = null; _cikis = null; _rnn = null; Acik = false;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_kilit)
        {
            // When closed it fills silence, lets the level meter decay and still reports count, so
            // the consumer never sees the stream end.
            if (!Acik || _cikis == null) { Array.Clear(buffer, offset, count); Seviye *= .6f; return count; }
            int b = _cikis.Read(buffer, offset, count);
            // Buffer underruns are zero-filled so that a full count is always returned.
            if (b < count) Array.Clear(buffer, offset + b, count - b);
            float v = Volume;
            if (v != 1f) for (int i = 0; i < count; i++) buffer[offset + i] *= v;
            return count;
        }
    }

    public static (int No, string Ad)[] GirisAygitlari()
    {
        var d = new List<(int, string)>();
        for (int i = 0; i < WaveInEvent.DeviceCount; i++) d.Add((i, WaveInEvent.GetCapabilities(i).ProductName));
        // When no devices exist, a placeholder entry with number 0 is returned.
        if (d.Count == 0) d.Add((0, "Mikrofon yok"));
        return d.ToArray();
    }
}
