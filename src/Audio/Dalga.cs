/*
 * Reads a whole audio file once and returns n peaks, the largest absolute sample in each of n
 * equal slices, scaled so the loudest slice is 1. Any failure, including an n of zero or less,
 * yields an empty array.
 */
using NAudio.Wave;

namespace MeltaVo.Audio;

// Parçayı n dilime bölüp her dilimin tepe genliğini (0..1 normalize) verir.
public static class Dalga
{
    public static float[] Hesapla(string yol, int n = 110)
    {
        try
        {
            using var r = new AudioFileReader(yol);
            var ornekSayisi = Math.Max(1L, r.Length / sizeof(float)); // AudioFileReader float veriyor
            // Length is in bytes and samples are interleaved. A stereo file with 1,100,000 samples
            // and n = 110 gives 10,000 samples per slice, and any leftovers fall into the last
            // slice through the clamp below.
            var parcaBasi = Math.Max(1L, ornekSayisi / n);
            var tepeler = new float[n];
            const int BATCH = 16384;
            var tampon = new float[BATCH];
            long sira = 0;
            int oku;
            while ((oku = r.Read(tampon, 0, BATCH)) > 0)
            {
                for (var i = 0; i < oku; i++)
                {
                    var idx = (int)(sira / parcaBasi);
                    if (idx >= n) idx = n - 1;
                    var peak = Math.Abs(tampon[i]);
                    if (peak > tepeler[idx]) tepeler[idx] = peak;
                    sira++;
                }
            }
            var maks = 0f;
            foreach (var p in tepeler)
                if (p > maks) maks = p;
            if (maks > 0f)
            {
                for (var i = 0; i < n; i++)
                    tepeler[i] /= maks;
            }
            return tepeler;
        }
        catch { return Array.Empty<float>(); }
    }
}
