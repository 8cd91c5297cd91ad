namespace PelvaVio.V3.Core.Audio;

/// <summary>PC-side channel numbering: the board's wire channel 0/1 shown as KS1/KS2.</summary>
public enum PcChannelId
{
    Ks1 = 1,
    Ks2 = 2,
}
