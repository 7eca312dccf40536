namespace Selbevex.Core;

/// <summary>A clip placed on the arrangement: a pattern, or a loop from a sound pack.</summary>
public class LoopClip
{
    /// <summary>Stable identity.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The pattern this clip plays; null for a pack loop.</summary>
    public Guid? PatternId { get; set; }

    /// <summary>First bar.</summary>
    public int Bar { get; set; }

    /// <summary>Length in bars.</summary>
    public int LengthBars { get; set; } = 1;

    /// <summary>Slice of the loop that plays.</summary>
    public int Slice { get; set; }

    /// <summary>Archive-unique id of the pack loop.</summary>
    public Guid? BetterLoopId { get; set; }

    /// <summary>Legacy id of the pack loop (may be shared by several loops).</summary>
    public Guid? LoopId { get; set; }

    /// <summary>The pack the loop came from.</summary>
    public Guid? PackId { get; set; }

    /// <summary>Trigger effects per bar quarter; entries may be null.</summary>
    public List<TriggerFx>?[] QuarterTriggerFx { get; set; } = new List<TriggerFx>?[4];
}

/// <summary>One trigger effect on a clip quarter.</summary>
public class TriggerFx
{
    /// <summary>Which effect.</summary>
    public int EffectId { get; set; }

    /// <summary>The effect's parameter.</summary>
    public int Param { get; set; }
}
