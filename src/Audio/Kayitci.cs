/*
 * Encodes interleaved float samples to an MP3 file. Baslat creates a file with a timestamp in its
 * name and an encoder for 44.1 kHz 16-bit stereo, Yaz converts and feeds each block, and Durdur
 * closes both. A lock keeps Yaz on the reading thread from overlapping a caller's Baslat or
 * Durdur.
 */
using System.IO;
using NAudio.Lame;
using NAudio.Wave;

namespace MeltaVo.Audio;

// Yayın çıkışını diske MP3 (LAME) olarak yazar.
public sealed class Kayitci : IDisposable
{
    private readonly object _kilit = new();
    private LameMP3FileWriter? _mp3;
    private FileStream? _dosya;

    public bool Kaydediyor { get; private set; }
    public string? DosyaYolu { get; private set; }
    public DateTime Baslangic { get; private set; }

    /// <summary>
    /// Measured by the wall clock from Baslat, not from the samples written.
    /// </summary>
    public TimeSpan Sure => Kaydediyor ? DateTime.Now - Baslangic : TimeSpan.Zero;

    public string Baslat(string klasor, int bitrate = 192)
    {
        lock (_kilit)
        {
            // A second call while recording keeps the current file and returns its path.
            if (Kaydediyor) return DosyaYolu!;
            Directory.CreateDirectory(klasor);
            var ad = "MeltaVo_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".mp3";
            DosyaYolu = Path.Combine(klasor, ad);
            _dosya = new FileStream(DosyaYolu, FileMode.Create, FileAccess.Write);
            _mp3 = new LameMP3FileWriter(_dosya, new WaveFormat(44100, 16, 2), bitrate);
            Baslangic = DateTime.Now;
            Kaydediyor = true;
            return DosyaYolu;
        }
    }

    // Float örnekleri 16 bit PCM'e çevirip kodlayıcıya verir.
    public void Yaz(float[] f, int adet)
    {
        lock (_kilit)
        {
            if (!Kaydediyor || _mp3 is null) return;
            var b = new byte[adet * 2];
            for (var i = 0; i < adet; i++)
            {
                var x = f[i];
                if (x > 1f) x = 1f; else if (x < -1f) x = -1f;
                // The scaling truncates toward zero: 0.5 gives 16383, which is written
                // little-endian as 0xFF then 0x3F.
                var s = (short)(x * 32767f);
                b[i * 2] = (byte)(s & 0xFF);
                b[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            // A failed write (a full disk) ends the recording here instead of interrupting the
            // audio thread; the file is closed and a later Durdur returns null.
            try { _mp3.Write(b, 0, b.Length); } catch { Durdur(); }
        }
    }

    public string? Durdur()
    {
        lock (_kilit)
        {
            if (!Kaydediyor) return null;
            Kaydediyor = false;
            // The encoder is disposed before the stream, so its last frames reach the file while
            // it is still open. Errors while closing are ignored so that the state always resets.
            try { _mp3?.Dispose(); } catch { }
            try { _dosya?.Dispose(); } catch { }
            _mp3 = null; _dosya = null;
            return DosyaYolu;
        }
    }

    public void Dispose() => Durdur();
}
