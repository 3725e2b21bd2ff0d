using NAudio.Wave;

namespace MeltaVo.Tests;

// Testlerin kendi girdileri: 16 bit PCM WAV dosyaları ve çekilen miksin ölçümü.
static class Yardim
{
    public static string Klasor()
    {
        var d = Path.Combine(Path.GetTempPath(), "meltavo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Writes a sine tone; genlik gives the amplitude at each second of the file.</summary>
    public static string Wav(string yol, double hz, double saniye, Func<double, double>? genlik = null,
                             int oran = 44100, int kanal = 2)
    {
        using var w = new WaveFileWriter(yol, new WaveFormat(oran, 16, kanal));
        for (var i = 0; i < (int)(saniye * oran); i++)
        {
            var t = (double)i / oran;
            var v = (float)((genlik?.Invoke(t) ?? 0.5) * Math.Sin(2 * Math.PI * hz * t));
            for (var k = 0; k < kanal; k++) w.WriteSample(v);
        }
        return yol;
    }

    /// <summary>Pulls stereo 44.1 kHz samples in 10 ms blocks, as the output device would.</summary>
    public static float[] Cek(ISampleProvider p, double saniye)
    {
        var b = new float[(int)(saniye * 100) * 882];
        for (var o = 0; o < b.Length; o += 882) p.Read(b, o, 882);
        return b;
    }

    public static float Tepe(float[] b) => b.Length == 0 ? 0f : b.Max(Math.Abs);

    public static double Rms(float[] b, int bas = 0) =>
        Math.Sqrt(b.Skip(bas).Average(x => (double)x * x));

    /// <summary>Tone frequency of the left channel, from its upward zero crossings.</summary>
    public static double Frekans(float[] b, int kanal = 2, int oran = 44100)
    {
        var gecis = 0;
        for (var i = kanal; i < b.Length; i += kanal)
            if (b[i - kanal] < 0 && b[i] >= 0) gecis++;
        return gecis / (b.Length / kanal / (double)oran);
    }
}
