/*
 * Checks waveform peaks, tag reading and MP3 recording on WAV files made by Yardim.Wav in a fresh
 * temp folder per test; Dispose deletes the folder.
 */
using MeltaVo.Audio;
using NLayer;
using static MeltaVo.Tests.Yardim;

namespace MeltaVo.Tests;

// Dalga biçimi, etiketler ve MP3 kaydı.
public class DosyaTestleri : IDisposable
{
    readonly string _dir = Klasor();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Dalga_TepelerSesliVeSessizKisimlariIzler()
    {
        var p = Dalga.Hesapla(Wav(Path.Combine(_dir, "d.wav"), 200, 1, t => t < 0.5 ? 0.8 : 0.2));
        // A one-second file yields 110 peaks, normalised so the loudest is exactly 1.
        Assert.Equal(110, p.Length);
        Assert.Equal(1f, p.Max());
        // The first 50 peaks cover the 0.8 half. From peak 60 on, the 0.2 half sits near 0.2 / 0.8
        // = 0.25; peaks 50–59 straddle the change and are not checked.
        Assert.All(p[..50], x => Assert.InRange(x, 0.95f, 1f));
        Assert.All(p[60..], x => Assert.InRange(x, 0.2f, 0.3f));

        // A silent file gives all-zero peaks.
        Assert.All(Dalga.Hesapla(Wav(Path.Combine(_dir, "s.wav"), 200, 1, _ => 0)), x => Assert.Equal(0f, x));

        var bozuk = Path.Combine(_dir, "bozuk.wav");
        File.WriteAllText(bozuk, "ses degil");
        // A file that is not audio yields an empty array instead of an exception.
        Assert.Empty(Dalga.Hesapla(bozuk));
    }

    [Fact]
    public void Track_EtiketleriOkurYoksaDosyaAdinaDuser()
    {
        var yol = Wav(Path.Combine(_dir, "etiketli.wav"), 440, 1);
        // The using block makes sure the tags are saved and the file closed before Track.Oku reads
        // it.
        using (var f = TagLib.File.Create(yol))
        {
            f.Tag.Title = "Gece Yarısı";
            f.Tag.Performers = new[] { "Ada" };
            f.Save();
        }
        var t = Track.Oku(yol);
        Assert.Equal("Gece Yarısı", t.Ad);
        Assert.Equal("Ada", t.Sanatci);
        Assert.InRange(t.Sure.TotalSeconds, 0.99, 1.01);

        // Without tags the title is the file name without its extension, and the artist is an
        // empty string.
        var yalin = Track.Oku(Wav(Path.Combine(_dir, "yalin parca.wav"), 440, 0.1));
        Assert.Equal("yalin parca", yalin.Ad);
        Assert.Equal("", yalin.Sanatci);
    }

    [Fact]
    public void Kayit_YayinMiksiniCalinanTonaCozulenMp3eYazar()
    {
        using var eng = new AudioEngine();
        eng.DeckA.Yukle(Wav(Path.Combine(_dir, "a.wav"), 440, 2));
        eng.DeckA.Cal();
        var dosya = eng.KayitBaslat(_dir);
        // İkinci başlatma aynı dosyayı verir ve blokları iki kez yazmaz.
        Assert.Equal(dosya, eng.KayitBaslat(_dir));
        // Pulling one second of the broadcast mix, as the output device would, is what feeds the
        // recorder.
        Cek(eng.Yayin, 1);
        Assert.Equal(dosya, eng.KayitDurdur());

        using var mp3 = new MpegFile(dosya);
        Assert.Equal(44100, mp3.SampleRate);
        Assert.Equal(2, mp3.Channels);
        var b = new float[44100 * 2 * 2];
        var n = mp3.ReadSamples(b, 0, b.Length);
        // LAME başa ve sona birkaç kare dolgu ekler.
        Assert.InRange(n / 2 / 44100.0, 0.98, 1.1);
        // 4410 samples (50 ms of stereo) are dropped at each end to step past the padding.
        var ses = b[4410..(n - 4410)];
        Assert.InRange(Frekans(ses), 435, 445);
        // The source tone was written at amplitude 0.5.
        Assert.InRange(Tepe(ses), 0.4f, 0.6f);
    }
}
