/*
 * Builds one AudioEngine plus a separate preview Deck, wraps the engine's two decks in Kart
 * panels, and binds the queue, history and streaming-log collections to list controls. A 50 ms
 * DispatcherTimer calls Tik, which refreshes each Kart's time, level and spectrum together with
 * the microphone level, recording time and streaming state. Engine events raised on the audio
 * thread reach controls only through Dispatcher.BeginInvoke. File and device actions run through
 * Dene, so a thrown exception becomes a warning dialog. At most one Yayinci lives in _yayinci; its
 * OrnekGonder is attached to the engine's Yayin tap only after a successful connect, and
 * YayinKapat detaches it before stopping.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MeltaVo.Audio;
using Microsoft.Win32;

namespace MeltaVo;

// Ana pencere: motoru kurar, her parçasını ekrandaki denetimlere bağlar.
public partial class MainWindow : Window
{
    readonly AudioEngine _eng = new();
    readonly Deck _cue = new();   // ön dinleme: yalnız hoparlöre, yayına ve kayda gitmez
    readonly YayinAyari _ayar = new();
    readonly ObservableCollection<KuyrukOgesi> _kuyruk = new();
    readonly ObservableCollection<GecmisOgesi> _gecmis = new();
    readonly ObservableCollection<string> _yayinLog = new();
    /// <summary>
    /// 50 ms gives 20 screen refreshes per second for the meters, spectra and clocks.
    /// </summary>
    readonly DispatcherTimer _zaman = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// CikisAygit's SelectedIndex indexes this array directly, so the combo box must be filled from
    /// it in the same order.
    /// </summary>
    readonly (int no, string ad)[] _cikislar = AudioEngine.CikisAygitlari();
    /// <summary>
    /// MikAygit is filled from this array in order, and its SelectedIndex is used as a direct index
    /// into it.
    /// </summary>
    readonly (int No, string Ad)[] _girisler = Mikrofon.GirisAygitlari();
    readonly Kart _a, _b;
    /// <summary>
    /// Null while not streaming; it is set before connecting so a stop that arrives during the
    /// connect can be detected.
    /// </summary>
    Yayinci? _yayinci;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _eng;
        // The streaming panel binds to _ayar; only the password is copied by hand, in
        // YayinBaslat_Click.
        YayinPanel.DataContext = _ayar;
        // Cue_Click only loads, plays and ejects _cue; it is fed into the cue bus here, once.
        _eng.CueBus.AddMixerInput(_cue);
        // The assignment inside the expression keeps the Kart in _a and places its root panel in
        // the KartA border.
        KartA.Child = (_a = new Kart(this, _eng.DeckA)).Kok;
        KartB.Child = (_b = new Kart(this, _eng.DeckB)).Kok;
        Kuyruk.ItemsSource = _kuyruk;
        Gecmis.ItemsSource = _gecmis;
        YayinLog.ItemsSource = _yayinLog;
        MikAygit.ItemsSource = _girisler.Select(a => a.Ad).ToList();
        // MikAc_Click also clamps a missing selection to 0, so the first input is used by default.
        MikAygit.SelectedIndex = 0;
        // Bitti ses iş parçacığında, kilit içinde gelir: yalnızca Dispatcher'a iletilir.
        _eng.Jingle.Bitti += () => Dispatcher.BeginInvoke(() => JingleDurum.Text = "Durdu");
        CikisAygit.ItemsSource = _cikislar.Select(a => a.ad).ToList();
        // İlk öğe varsayılan aygıttır (-1): seçmek çıkışı Baslat(-1) ile açar.
        CikisAygit.SelectedIndex = 0;
        _zaman.Tick += Tik;
        // Started last, after every control has its source, because Tik reads all of them.
        _zaman.Start();
    }

    protected override void OnClosed(EventArgs e)
    {
        _zaman.Stop();
        // Streaming is closed before the engine is disposed, so OrnekGonder is unhooked from Yayin
        // first.
        YayinKapat();
        _eng.Dispose();   // kaydı da bitirir
        _cue.Dispose();
        base.OnClosed(e);
    }

    void Tik(object? s, EventArgs e)
    {
        _a.Tik();
        _b.Tik();
        MikSeviye.Value = _eng.Mik.Seviye;
        // Backslashes escape the colons in the custom TimeSpan format, e.g. 1 h 2 min 5 s shows as
        // 01:02:05.
        KayitSure.Text = _eng.Kayit.Sure.ToString(@"hh\:mm\:ss");
        // Comparing with true makes a null _yayinci count as not streaming.
        YayinDurum.Text = _yayinci?.Yayinda == true ? "Yayında" : "Kapalı";
    }

    /// <summary>Runs a file or device action; a failure is shown instead of ending the program.</summary>
    static bool Dene(Action a)
    {
        // Returns true only when the action finished without throwing; callers use the result to
        // decide the next step, such as playing only after a load worked.
        try { a(); return true; }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "MeltaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    static string[] DosyaSec(bool coklu = false)
    {
        var d = new OpenFileDialog
        {
            Filter = "Ses dosyaları|*.mp3;*.wav;*.aiff;*.wma;*.m4a;*.flac|Tüm dosyalar|*.*",
            Multiselect = coklu
        };
        // A cancelled dialog gives an empty array, so the callers' foreach loops simply do
        // nothing.
        return d.ShowDialog() == true ? d.FileNames : Array.Empty<string>();
    }

    static Parca ParcaOku(string yol)
    {
        var t = Track.Oku(yol);
        // Title and artist come from the file's tags; without tags the title falls back to the
        // file name.
        return new Parca { Yol = yol, Baslik = t.Ad, Sanatci = t.Sanatci, Sure = t.Sure };
    }

    /// <summary>
    /// Inserting at index 0 keeps the newest played track at the top of the history list.
    /// </summary>
    void GecmiseEkle(Parca p) => _gecmis.Insert(0, new GecmisOgesi { Parca = p, Saat = DateTime.Now });

    // ── Crossfade
    void GecisAB_Click(object s, RoutedEventArgs e) => Gecis(_a, _b);
    void GecisBA_Click(object s, RoutedEventArgs e) => Gecis(_b, _a);

    async void Gecis(Kart nereden, Kart nereye)
    {
        // Hedef, Crossfade'in ilk adımında çalmaya başlar.
        if (nereye.T.Deck.Dolu && !nereye.T.Deck.Caliyor) nereye.Basladi();
        // When the fade ends, the source deck is paused rather than rewound, and both decks are
        // back at full volume.
        await _eng.Crossfade(nereden.T.Deck, nereye.T.Deck);
        nereden.Durum("Duraklatıldı");
    }

    // ── Kuyruk
    void Numarala()
    {
        // Positions are 1-based and recomputed after every change, e.g. removing the 2nd of three
        // items turns the old 3rd into 2.
        for (var i = 0; i < _kuyruk.Count; i++) _kuyruk[i].Sira = i + 1;
    }

    void KuyrukEkle_Click(object s, RoutedEventArgs e)
    {
        foreach (var f in DosyaSec(true)) _kuyruk.Add(new KuyrukOgesi { Parca = ParcaOku(f) });
        Numarala();
    }

    void KuyrukCikar_Click(object s, RoutedEventArgs e)
    {
        // With nothing selected nothing is removed, and renumbering leaves the numbers as they
        // were.
        if (Kuyruk.SelectedItem is KuyrukOgesi o) _kuyruk.Remove(o);
        Numarala();
    }

    void KuyruktanA_Click(object s, RoutedEventArgs e) => KuyruktanYukle(_a);
    void KuyruktanB_Click(object s, RoutedEventArgs e) => KuyruktanYukle(_b);

    void KuyruktanYukle(Kart k)
    {
        // The item leaves the queue only if the card loaded it; a failed load leaves it in place
        // for another try.
        if (Kuyruk.SelectedItem is not KuyrukOgesi o || !k.Yukle(o.Parca)) return;
        _kuyruk.Remove(o);
        Numarala();
    }

    void Cue_Click(object s, RoutedEventArgs e)
    {
        // The button toggles: while the preview is playing, any press ejects it.
        if (_cue.Caliyor) { _cue.Cikar(); return; }
        // Plays only when a queue item is selected and its file opened without an exception.
        if (Kuyruk.SelectedItem is KuyrukOgesi o && Dene(() => _cue.Yukle(o.Parca.Yol))) _cue.Cal();
    }

    // ── Jingle
    void JingleSec_Click(object s, RoutedEventArgs e)
    {
        // DosyaSec is single-select here, so the loop runs at most once.
        foreach (var f in DosyaSec())
            if (Dene(() => _eng.Jingle.Cal(f))) JingleDurum.Text = "Çalıyor: " + System.IO.Path.GetFileName(f);
    }

    void JingleDur_Click(object s, RoutedEventArgs e)
    {
        _eng.Jingle.Dur();
        JingleDurum.Text = "Durdu";
    }

    // ── Master
    void MasterEq_Changed(object s, RoutedPropertyChangedEventArgs<double> e) =>
        _eng.MasterEq.Ayarla((float)MasterBas.Value, (float)MasterOrta.Value, (float)MasterTiz.Value);

    void CikisAygit_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the selection is cleared; the guard keeps it from indexing
        // _cikislar.
        if (CikisAygit.SelectedIndex >= 0) Dene(() => _eng.Baslat(_cikislar[CikisAygit.SelectedIndex].no));
    }

    // ── Mikrofon
    void MikAc_Click(object s, RoutedEventArgs e)
    {
        // The button toggles the microphone: close it if open, otherwise open the chosen input.
        if (_eng.Mik.Acik) _eng.Mik.Kapat();
        else Dene(() => _eng.Mik.Ac(_girisler[Math.Max(0, MikAygit.SelectedIndex)].No));
        // The toggle is set from the real state, so a failed open leaves it unchecked.
        MikAc.IsChecked = _eng.Mik.Acik;
    }

    // ── Kayıt
    void Kaydet_Click(object s, RoutedEventArgs e)
    {
        // Recordings go to a MeltaVo folder under the user's Music folder.
        var klasor = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "MeltaVo");
        // KayitBaslat returns the recording's full path; only the file name is shown.
        Dene(() => KayitDosya.Text = System.IO.Path.GetFileName(_eng.KayitBaslat(klasor)));
    }

    void KayitDur_Click(object s, RoutedEventArgs e) => _eng.KayitDurdur();

    // ── Yayın
    async void YayinBaslat_Click(object s, RoutedEventArgs e)
    {
        // A second click while a Yayinci exists, connecting or live, is ignored.
        if (_yayinci != null) return;
        // A PasswordBox cannot be data-bound, so its text is copied into the settings before
        // connecting.
        _ayar.Sifre = YayinSifre.Password;
        // Her başlatmada yeni bir Yayinci kurulur: bağlanırken durdurulan eskisi aşağıda kapanır.
        var y = _yayinci = new Yayinci(_ayar);
        y.Log += m => Dispatcher.BeginInvoke(() => _yayinLog.Add(m));
        // Baslat bağlanırken bekler: UI iş parçacığının dışında çalışır.
        var tamam = await Task.Run(y.Baslat);
        if (_yayinci != y) { y.Dispose(); return; }   // bağlanırken durduruldu
        // Samples are fed only after a successful connect; on failure _yayinci is cleared so the
        // next click can retry.
        if (tamam) _eng.Yayin.YayinOrnekleri += y.OrnekGonder;
        else _yayinci = null;
    }

    void YayinDurdur_Click(object s, RoutedEventArgs e) => YayinKapat();

    void YayinKapat()
    {
        if (_yayinci is null) return;
        // The handler is removed before Durdur, so the tap stops delivering samples to this
        // Yayinci before it shuts down.
        _eng.Yayin.YayinOrnekleri -= _yayinci.OrnekGonder;
        _yayinci.Durdur();
        _yayinci = null;
    }

    // Bir deck kartı: DeckTutucu ile dalga biçimi, spektrum, süre, seviye, düğmeler ve EQ.
    sealed class Kart
    {
        /// <summary>
        /// Holds the deck together with its loaded Parca, waveform peaks and the spectrum buffer
        /// read by Tik.
        /// </summary>
        public DeckTutucu T { get; }
        public StackPanel Kok { get; } = new();
        readonly MainWindow _w;
        readonly TextBlock _parca = new() { FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
        readonly TextBlock _durum = new() { Text = "Boş" }, _sure = new() { FontSize = 20 };
        readonly Canvas _dalga = new() { Height = 70, Background = Brushes.Black, ClipToBounds = true };
        readonly Canvas _spek = new() { Height = 50, Background = Brushes.Black, ClipToBounds = true };
        readonly ProgressBar _seviye = new() { Height = 8, Maximum = 1 };
        /// <summary>
        /// One rectangle per spectrum band; the count comes from the length of T.Spec.
        /// </summary>
        readonly Rectangle[] _bar;
        readonly Slider[] _eq;

        public Kart(MainWindow w, Deck d)
        {
            _w = w;
            T = new DeckTutucu(d);
            // Bars are built from T.Spec so Tik can fill them index by index from the same buffer.
            _bar = T.Spec.Select(_ => new Rectangle { Fill = Brushes.LimeGreen }).ToArray();
            foreach (var r in _bar) _spek.Children.Add(r);
            // Line positions use ActualWidth, so the waveform is redrawn whenever the canvas is
            // resized.
            _dalga.SizeChanged += (_, _) => DalgaCiz();
            // Tıklanan yere atlar: genişlik oranı kadar Sure.
            _dalga.MouseLeftButtonDown += (_, e) => d.Atla(d.Sure * (e.GetPosition(_dalga).X / _dalga.ActualWidth));
            // Bitti arrives on the audio thread, so the status label is changed through the
            // Dispatcher.
            d.Bitti += () => _w.Dispatcher.BeginInvoke(() => Durum("Bitti"));

            var dugmeler = new WrapPanel();
            // Each pair is a button label and the action it runs; the Duraklat and Durdur lambdas
            // also set the status text.
            foreach (var (yazi, is_) in new (string, Action)[]
                     {
                         ("Yükle", YukleSec), ("Çal", Cal), ("Duraklat", () => { d.Duraklat(); Durum("Duraklatıldı"); }),
                         ("Durdur", () => { d.Durdur(); Durum("Durdu"); }), ("Çıkar", Cikar)
                     })
            {
                var b = new Button { Content = yazi };
                b.Click += (_, _) => is_();
                dugmeler.Children.Add(b);
            }
            var eq = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
            _eq = new[] { "Bas", "Orta", "Tiz" }.Select(ad =>
            {
                var sl = new Slider { ToolTip = ad + " (dB)" };
                // Every slider's handler rereads all three sliders through _eq and sends the full
                // bass/mid/treble triple; it relies on _eq being set by the time any value
                // changes.
                sl.ValueChanged += (_, _) => d.EqAyarla((float)_eq![0].Value, (float)_eq[1].Value, (float)_eq[2].Value);
                eq.Children.Add(new StackPanel { Children = { new TextBlock { Text = ad }, sl } });
                return sl;
            }).ToArray();
            foreach (var c in new UIElement[] { _parca, _durum, _dalga, _sure, _seviye, _spek, dugmeler, eq })
                Kok.Children.Add(c);
        }

        public void Durum(string s) => _durum.Text = s;

        // Çalmaya başlayan parça geçmişe yazılır.
        public void Basladi()
        {
            // Only a card with a loaded Parca adds a history entry; the status is set in either
            // case.
            if (T.Parca != null) _w.GecmiseEkle(T.Parca);
            Durum("Çalıyor");
        }

        void YukleSec()
        {
            foreach (var f in DosyaSec()) Yukle(ParcaOku(f));
        }

        public bool Yukle(Parca p)
        {
            // On failure the card is fully ejected and false tells KuyruktanYukle to keep the
            // queue item.
            if (!Dene(() => T.Deck.Yukle(p.Yol))) { Cikar(); return false; }
            T.Parca = p;
            // The old waveform is cleared at once; the new one arrives later from DalgaHesapla.
            T.Peaks = Array.Empty<float>();
            DalgaCiz();
            _parca.Text = $"{p.Gosterim}  ·  {p.SureMetin}";
            Durum("Hazır");
            // Not awaited: the waveform is computed in the background while the card is already
            // usable.
            DalgaHesapla(p);
            return true;
        }

        async void DalgaHesapla(Parca p)
        {
            // Runs on a worker thread; an unreadable file yields an empty array, which draws
            // nothing.
            var tepeler = await Task.Run(() => Dalga.Hesapla(p.Yol));
            // Bu sırada başka bir parça yüklendiyse eski dalga atılır.
            if (T.Parca != p) return;
            T.Peaks = tepeler;
            DalgaCiz();
        }

        void Cal()
        {
            // Ignores empty or already playing decks, so a repeated press adds no second history
            // entry.
            if (!T.Deck.Dolu || T.Deck.Caliyor) return;
            T.Deck.Cal();
            Basladi();
        }

        void Cikar()
        {
            T.Deck.Cikar();
            T.Parca = null;
            T.Peaks = Array.Empty<float>();
            DalgaCiz();
            _parca.Text = "";
            Durum("Boş");
        }

        void DalgaCiz()
        {
            _dalga.Children.Clear();
            var p = T.Peaks;
            // g is the width per peak and y the half height, e.g. 110 peaks on 330 px give g = 3,
            // lines at x = 1.5, 4.5, ..., 2 px thick. A peak of 0.5 on a 70 px canvas spans 17.5
            // to 52.5. Max(1, …) avoids dividing by zero when there are no peaks.
            double g = _dalga.ActualWidth / Math.Max(1, p.Length), y = _dalga.ActualHeight / 2;
            for (var i = 0; i < p.Length; i++)
                _dalga.Children.Add(new Line
                {
                    X1 = (i + 0.5) * g, X2 = (i + 0.5) * g, Y1 = y - p[i] * y, Y2 = y + p[i] * y,
                    Stroke = Brushes.DeepSkyBlue, StrokeThickness = Math.Max(1, g - 1)
                });
        }

        public void Tik()
        {
            var d = T.Deck;
            _sure.Text = $@"{d.Konum:mm\:ss} / {d.Sure:mm\:ss}";
            _seviye.Value = d.Seviye;
            // The deck's spectrum is copied into the shared Spec buffer that the bars are drawn
            // from.
            d.Spektrum(T.Spec.Length).CopyTo(T.Spec, 0);
            double g = _spek.ActualWidth / _bar.Length, h = _spek.ActualHeight;
            for (var i = 0; i < _bar.Length; i++)
            {
                // dB ölçeği, -80 dB taban.
                var v = Math.Clamp((20 * Math.Log10(T.Spec[i] + 1e-9) + 80) / 80, 0, 1) * h;
                _bar[i].Width = Math.Max(1, g - 1);
                _bar[i].Height = v;
                Canvas.SetLeft(_bar[i], i * g);
                // The top is set to h − v so each bar grows upward from the bottom edge.
                Canvas.SetTop(_bar[i], h - v);
            }
        }
    }
}
