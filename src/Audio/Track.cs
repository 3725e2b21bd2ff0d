/*
 * Builds a Track from a file path. The file name without extension is the fallback title, and
 * TagLib tags replace it when readable; any read failure leaves the fallbacks and a zero duration.
 */
using System.IO;
using TagLib;

namespace MeltaVo.Audio;

public sealed class Track
{
    public string Yol { get; init; } = "";
    public string Sanatci { get; set; } = "";
    public string Ad { get; set; } = "";
    public TimeSpan Sure { get; set; }
    public string Gosterim => !string.IsNullOrWhiteSpace(Sanatci) ? $"{Sanatci} - {Ad}" : Ad;
    /// <summary>
    /// For example, 185 seconds shows as 3:05 and 3723 seconds as 1:02:03.
    /// </summary>
    public string SureMetin => Sure.TotalHours >= 1 ? Sure.ToString(@"h\:mm\:ss") : Sure.ToString(@"m\:ss");

    public static Track Oku(string yol)
    {
        var t = new Track { Yol = yol, Ad = Path.GetFileNameWithoutExtension(yol) };
        try
        {
            using var f = TagLib.File.Create(yol);
            if (!string.IsNullOrWhiteSpace(f.Tag.Title)) t.Ad = f.Tag.Title;
            // Uses the first performer, then the first album artist, then an empty string.
            t.Sanatci = f.Tag.FirstPerformer ?? f.Tag.FirstAlbumArtist ?? "";
            t.Sure = f.Properties?.Duration ?? TimeSpan.Zero;
        }
        catch { }
        return t;
    }
}
