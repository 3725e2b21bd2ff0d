/*
 * Plain data types for a track and for the queue and history entries that refer to one, with
 * formatted text for display.
 */
namespace MeltaVo;

public class Parca
{
    public string Yol { get; set; } = "";
    public string Baslik { get; set; } = "";
    public string Sanatci { get; set; } = "";
    public TimeSpan Sure { get; set; }
    public string Anahtar { get; set; } = "";
    public int Bpm { get; set; }

    public string Gosterim => string.IsNullOrEmpty(Sanatci) ? Baslik : $"{Baslik} — {Sanatci}";
    /// <summary>
    /// The minutes are the truncated total, so 1 h 3 min 5 s shows as "63:05".
    /// </summary>
    public string SureMetin => $"{(int)Sure.TotalMinutes}:{Sure.Seconds:00}";
}

public class KuyrukOgesi : System.ComponentModel.INotifyPropertyChanged
{
    public Parca Parca { get; set; } = new();
    private int _sira;
    public int Sira
    {
        get => _sira;
        // PropertyChanged is raised on every set, even when the value does not change.
        set { _sira = value; PropertyChanged?.Invoke(this, new(nameof(Sira))); }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

public class GecmisOgesi
{
    public Parca Parca { get; set; } = new();
    public DateTime Saat { get; set; }
    public string SaatMetin => Saat.ToString("HH:mm");
}
