using System;

namespace Selbevex.Audio;

/// <summary>How a <see cref="PcmBuffer"/> holds its samples.</summary>
public enum PcmStore
{
    /// <summary>16-bit samples, two bytes a sample and channel.</summary>
    Compact,
}

/// <summary>Rendered stereo PCM of a pattern body, kept for playback and counted against the render cache.</summary>
public sealed class PcmBuffer
{
    PcmBuffer(short[] left, short[] right)
    {
        Left = left;
        Right = right;
    }

    /// <summary>Left channel samples.</summary>
    public short[] Left { get; }

    /// <summary>Right channel samples.</summary>
    public short[] Right { get; }

    /// <summary>Frames held: the shorter channel's length.</summary>
    public int Frames => Math.Min(Left.Length, Right.Length);

    /// <summary>Memory the samples take, in bytes.</summary>
    public long Bytes => (Left.LongLength + Right.LongLength) * sizeof(short);

    /// <summary>Wraps rendered channels; the arrays are kept, not copied. <see cref="PcmStore.Compact"/> is the
    ///  one form, so <paramref name="store"/> selects nothing else yet.</summary>
    public static PcmBuffer Create(short[] left, short[] right, PcmStore store)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        return new PcmBuffer(left, right);
    }
}
