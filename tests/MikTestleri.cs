/*
 * Tests the microphone processor's limiting and bypass, and how BroadcastTap mixes the microphone
 * into the broadcast copy and the monitor output.
 */
using MeltaVo.Audio;
using NAudio.Wave;

namespace MeltaVo.Tests;

// Mikrofon zinciri: ses işleyici ve yayın kopyasına / monitöre karışım.
public class MikTestleri
{
    /// <summary>
    /// Fills every requested sample with one constant value, in the deck's output format.
    /// </summary>
    sealed class Sabit(float deger) : ISampleProvider
    {
        public WaveFormat WaveFormat => Deck.Format;
        public int Read(float[] b, int o, int c) { Array.Fill(b, deger, o, c); return c; }
    }

    /// <summary>
    /// One second of a 1 kHz sine at 48 kHz.
    /// </summary>
    static float[] Ton(float genlik) =>
        Enumerable.Range(0, 48000).Select(i => genlik * MathF.Sin(2 * MathF.PI * 1000 * i / 48000f)).ToArray();

    [Fact]
    public void SesIsleyici_TavaniAsmazKapaliykenDokunmaz()
    {
        var isl = new SesIsleyici(48000);
        var b = Ton(1f);
        isl.Isle(b, b.Length);
        Assert.InRange(b.Max(MathF.Abs), 0.5f, 0.9501f);   // 0.95 tavanı, float yuvarlamasıyla

        isl.Aktif = false;
        var ham = Ton(0.3f);
        var c = (float[])ham.Clone();
        isl.Isle(c, c.Length);
        // When inactive, the processor leaves the samples exactly as they were.
        Assert.Equal(ham, c);
    }

    [Fact]
    public void BroadcastTap_YayinKopyasiMiksArtiMikMonitorSadeceOzMonitorle()
    {
        // The first source gives 0.25 and the second 0.5. The broadcast copy gets both (0.75),
        // while the output buffer holds only the first (0.25).
        var tap = new BroadcastTap(new Sabit(0.25f), new Sabit(0.5f));
        float[]? yayin = null;
        tap.YayinOrnekleri += (f, n) => yayin = f[..n];
        var b = new float[100];

        tap.Read(b, 0, b.Length);
        Assert.All(yayin!, x => Assert.Equal(0.75f, x));
        Assert.All(b, x => Assert.Equal(0.25f, x));

        tap.OzMonitor = 0.5f;
        tap.Read(b, 0, b.Length);
        Assert.All(yayin!, x => Assert.Equal(0.75f, x));
        // With OzMonitor = 0.5 the monitor adds half of the second source: 0.25 + 0.5 × 0.5 = 0.5.
        // The broadcast copy is unchanged.
        Assert.All(b, x => Assert.Equal(0.5f, x));
    }
}
