namespace Selbevex.Core;

/// <summary>A 64-bit FNV-1a hash combiner whose result is the same on every run and platform (unlike <see cref="HashCode"/>).</summary>
public struct DeterministicHash
{
    private const ulong OffsetBasis = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;
    private ulong state;

    /// <summary>A fresh hash.</summary>
    public static DeterministicHash Create() => new() { state = OffsetBasis };

    /// <summary>Mixes in the eight bytes of <paramref name="value"/>, low byte first.</summary>
    public void Add(long value)
    {
        ulong v = (ulong)value;
        for (int i = 0; i < 8; i++)
        {
            state ^= (v >> (i * 8)) & 0xFF;
            state *= Prime;
        }
    }

    /// <summary>The hash of everything added so far.</summary>
    public readonly long ToHash() => (long)state;
}
