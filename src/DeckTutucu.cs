using MeltaVo.Audio;

namespace MeltaVo;

// Görsel kartı bir deck'e ve o deck'teki parçaya bağlar.
public class DeckTutucu
{
    public Deck Deck { get; }
    public Parca? Parca { get; set; }
    /// <summary>
    /// Empty until a waveform is computed; normalized peaks in 0..1 when filled.
    /// </summary>
    public float[] Peaks { get; set; } = Array.Empty<float>(); // waveform
    /// <summary>
    /// Fixed at 64 bands; callers fill it in place rather than replacing the array.
    /// </summary>
    public float[] Spec { get; } = new float[64];
    public DeckTutucu(Deck d) => Deck = d;
}
