/*
 * Drives the engine by pulling from its broadcast source, the way an output device would, and
 * checks deck playback, format conversion, EQ, spectrum, crossfade and jingle. Each test gets its
 * own AudioEngine and temp folder, and both are released in Dispose.
 */
using MeltaVo.Audio;
using static MeltaVo.Tests.Yardim;

namespace MeltaVo.Tests;

// Deck, EQ, spektrum, crossfade ve jingle: AudioEngine'in yayın kaynağından çekilerek.
public class MotorTestleri : IDisposable
{
    readonly string _dir = Klasor();
    readonly AudioEngine _eng = new();

    public void Dispose() { _eng.Dispose(); Directory.Delete(_dir, true); }

    [Fact]
    public void Deck_CalarSonundaDurarDurdurBasaAlirCikarBosaltir()
    {
        var d = _eng.DeckA;
        var bitti = 0;
        // Counts Bitti raises so the test can check it fires exactly once at the end.
        d.Bitti += () => bitti++;
        d.Yukle(Wav(Path.Combine(_dir, "a.wav"), 440, 0.5));
        // Loading alone must leave the mix silent.
        Assert.Equal(0f, Tepe(Cek(_eng.Yayin, 0.1)));   // yüklemek çalmaz

        d.Cal();
        var b = Cek(_eng.Yayin, 0.2);
        Assert.InRange(Tepe(b), 0.45f, 0.55f);
        Assert.InRange(Frekans(b), 430, 450);
        // Pulling 0.2 s advances the playback position by the same 0.2 s.
        Assert.InRange(d.Konum.TotalSeconds, 0.19, 0.21);
        // Açılamayan dosya çalan parçayı bozmaz: deck sonuna kadar çalar.
        Assert.Throws<FileNotFoundException>(() => d.Yukle(Path.Combine(_dir, "yok.wav")));

        // 0.2 s + 0.4 s runs past the 0.5 s file, so the deck must stop by itself.
        Cek(_eng.Yayin, 0.4);
        Assert.False(d.Caliyor);
        Assert.Equal(1, bitti);
        Assert.Equal(0f, Tepe(Cek(_eng.Yayin, 0.1)));

        d.Durdur();
        // Durdur rewinds to the start, unlike pausing.
        Assert.Equal(TimeSpan.Zero, d.Konum);
        d.Cikar();
        Assert.False(d.Dolu);
        Assert.Null(d.DosyaYolu);
    }

    [Fact]
    public void Deck_MonoVeBaskaHizdakiDosyayiStereo44100eCevirir()
    {
        _eng.DeckB.Yukle(Wav(Path.Combine(_dir, "m.wav"), 300, 1, oran: 22050, kanal: 1));
        _eng.DeckB.Cal();
        var b = Cek(_eng.Yayin, 0.5);
        Assert.InRange(Frekans(b), 290, 310);
        // b[20000] and b[20001] are the left and right samples of one frame; a mono source must
        // give the same value on both.
        Assert.InRange(b[20000] - b[20001], -0.01f, 0.01f);   // iki kanal aynı
    }

    [Fact]
    public void Eq_BasKesmesiAlcakTonuDusururTizeDokunmaz()
    {
        // Ayar yüklemeden önce verilir: yeni parça deck'in o anki EQ'suyla başlar.
        _eng.DeckA.EqAyarla(-12, 0, 0);
        _eng.DeckA.Yukle(Wav(Path.Combine(_dir, "bas.wav"), 40, 1));
        _eng.DeckA.Cal();
        // 8820 skips the first 0.1 s of stereo samples. 0.5 / √2 is the RMS of a 0.5 sine, and the
        // bass cut must bring a 40 Hz tone below 40 % of that.
        Assert.InRange(Rms(Cek(_eng.Yayin, 0.5), 8820), 0, 0.5 / Math.Sqrt(2) * 0.4);

        _eng.DeckA.Yukle(Wav(Path.Combine(_dir, "tiz.wav"), 3000, 1));
        _eng.DeckA.Cal();
        // With the same EQ still set, a 3 kHz tone keeps its level within ±10 %.
        Assert.InRange(Rms(Cek(_eng.Yayin, 0.5), 8820), 0.5 / Math.Sqrt(2) * 0.9, 0.5 / Math.Sqrt(2) * 1.1);
    }

    [Fact]
    public void Spektrum_TonunBandindaTepeYaparDurmusDeckSifirVerir()
    {
        _eng.DeckA.Yukle(Wav(Path.Combine(_dir, "s.wav"), 1000, 1));
        _eng.DeckA.Cal();
        Cek(_eng.Yayin, 0.1);
        var s = _eng.DeckA.Spektrum(64);
        // 1000 Hz, FFT kutusu 23'e düşer; karesel ölçekte 13. bant 21..23 kutularını tutar.
        Assert.Equal(13, Array.IndexOf(s, s.Max()));

        _eng.DeckA.Duraklat();
        // A paused deck reports an all-zero spectrum.
        Assert.All(_eng.DeckA.Spektrum(64), x => Assert.Equal(0f, x));
    }

    [Fact]
    public async Task Crossfade_KaynakDuraklarHedefCalarIkisiTamSeste()
    {
        _eng.DeckA.Yukle(Wav(Path.Combine(_dir, "a.wav"), 440, 1));
        _eng.DeckB.Yukle(Wav(Path.Combine(_dir, "b.wav"), 660, 1));
        _eng.DeckA.Cal();
        Cek(_eng.Yayin, 0.2);

        // A 200 ms crossfade, awaited until it completes.
        await _eng.Crossfade(_eng.DeckA, _eng.DeckB, 200);

        Assert.False(_eng.DeckA.Caliyor);
        Assert.True(_eng.DeckB.Caliyor);
        Assert.True(_eng.DeckA.Konum > TimeSpan.Zero);   // duraklatıldı, başa alınmadı
        Assert.Equal(1f, _eng.DeckA.Volume);
        Assert.Equal(1f, _eng.DeckB.Volume);
        // After the fade only the 660 Hz tone of deck B is heard.
        Assert.InRange(Frekans(Cek(_eng.Yayin, 0.2)), 650, 670);
    }

    [Fact]
    public void Jingle_YayinaKarisirSonundaKendiDurur()
    {
        var bitti = 0;
        _eng.Jingle.Bitti += () => bitti++;
        _eng.Jingle.Cal(Wav(Path.Combine(_dir, "j.wav"), 880, 0.2));
        Assert.InRange(Frekans(Cek(_eng.Yayin, 0.1)), 870, 890);
        // A missing file throws, and the jingle that is already playing keeps going.
        Assert.Throws<FileNotFoundException>(() => _eng.Jingle.Cal(Path.Combine(_dir, "yok.wav")));

        Cek(_eng.Yayin, 0.2);
        Assert.False(_eng.Jingle.Caliyor);
        // 0.1 s + 0.2 s runs past the 0.2 s jingle, so it has stopped and raised Bitti exactly
        // once.
        Assert.Equal(1, bitti);
        Assert.Equal(0f, Tepe(Cek(_eng.Yayin, 0.1)));
    }
}
