/*
 * Keeps a per-bin dB peak that jumps to any louder live value and otherwise falls linearly at
 * decayDbPerSecond. Values exposes the internal array, which is changed in place.
 */
namespace PelvaVio.V3.Core;

public sealed class PeakHold
{
    private readonly float[] hold;
    private readonly double decayDbPerSecond;
    private double lastUpdateSeconds;
    public PeakHold(int binCount, double decayDbPerSecond = 6.0)
    {
        hold = new float[binCount];
        for (var i = 0; i < binCount; i++) hold[i] = -200f;
        this.decayDbPerSecond = decayDbPerSecond;
    }
    public float[] Values => hold;
    public void Update(float[] live, double nowSeconds)
    {
        // A stored time of zero means no earlier update, so no decay applies. At 6 dB/s, half a
        // second later a held -20 falls to -23 unless live is higher.
        var dt = lastUpdateSeconds == 0 ? 0 : nowSeconds - lastUpdateSeconds;
        lastUpdateSeconds = nowSeconds;
        var decay = (float)(decayDbPerSecond * dt);
        for (var i = 0; i < hold.Length; i++)
        {
            var decayed = hold[i] - decay;
            var liveSample = live[i];
            hold[i] = liveSample > decayed ? liveSample : decayed;
        }
    }
    public void Reset()
    {
        for (var i = 0; i < hold.Length; i++) hold[i] = -200f;
        lastUpdateSeconds = 0;
    }
}
