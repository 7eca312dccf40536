namespace Selbevex.Core.Editing;

/// <summary>Several edits as one undo step; if one cannot apply, those before it are reverted.</summary>
public class CompositeEdit(string description, List<IEdit> edits) : IEdit
{
    /// <summary>The parts, in apply order.</summary>
    public IEnumerable<IEdit> Edits => edits;

    /// <inheritdoc/>
    public string Description => description;

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        for (int i = 0; i < edits.Count; i++)
        {
            if (edits[i].Apply(song) is not { } refusal) continue;
            for (int j = i - 1; j >= 0; j--) edits[j].Revert(song);
            return refusal;
        }
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        for (int i = edits.Count - 1; i >= 0; i--) edits[i].Revert(song);
    }
}

/// <summary>Swaps a device's whole graph for a restructured draft (made by <see cref="DeviceRestructure"/>).</summary>
public class ReplaceDeviceGraphEdit : IEdit
{
    private readonly Guid channelId;
    private readonly DeviceState after;
    private DeviceState before;

    internal ReplaceDeviceGraphEdit(Guid channelId, ChainDevice draft, string description)
    {
        this.channelId = channelId;
        DeviceId = draft.Id;
        after = DeviceState.Of(draft);
        Description = description;
    }

    /// <summary>The device whose graph is swapped.</summary>
    public Guid DeviceId { get; }

    /// <inheritdoc/>
    public string Description { get; }

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var device = EditTargets.Device(song, channelId, DeviceId);
        if (device is null) return EditTargets.Gone(this, "device");
        before = DeviceState.Of(device);
        after.Into(device);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Device(song, channelId, DeviceId) is { } device) before.Into(device);
    }
}

/// <summary>Swaps the graphs of the devices along a nested path (each level a snapshot) in one step.</summary>
public class ReplaceNestedGraphEdit(Guid channelId, List<DeviceGraphLevel> before, List<DeviceGraphLevel> after, string description) : IEdit
{
    /// <inheritdoc/>
    public string Description => description;

    /// <inheritdoc/>
    public string? Apply(Song song) => Put(song, after);

    /// <inheritdoc/>
    public void Revert(Song song) => Put(song, before);

    private string? Put(Song song, List<DeviceGraphLevel> levels)
    {
        var chain = song.Channels.Find(c => c.Id == channelId)?.Chain;
        // Checked before any change, so a missing level leaves the song as it was.
        if (!levels.TrueForAll(l => ChainMath.DeviceById(chain, l.DeviceId) is not null)) return EditTargets.Gone(this, "device");
        // Outermost first: a level's copy keeps the nested devices the next level then updates.
        foreach (var level in levels) level.ApplyTo(ChainMath.DeviceById(chain, level.DeviceId)!);
        return null;
    }
}

/// <summary>Restructures a device on a draft copy and records the result as one undoable edit.</summary>
public static class DeviceRestructure
{
    /// <summary>
    /// Runs <paramref name="operation"/> on a copy of <paramref name="device"/>; when it succeeds, the
    /// copy replaces the device's graph through <paramref name="history"/>, together with the edit
    /// <paramref name="followUp"/> makes from the copy (null for none). False when the operation
    /// failed or the edit was refused; the song is then unchanged.
    /// </summary>
    public static bool Apply(Channel channel, ChainDevice device, EditHistory history, string description,
        Func<ChainDevice, bool> operation, Func<ChainDevice, IEdit>? followUp)
    {
        var draft = SongSerializer.Copy(device);
        if (!operation(draft)) return false;
        IEdit edit = new ReplaceDeviceGraphEdit(channel.Id, draft, description);
        if (followUp?.Invoke(draft) is { } next) edit = new CompositeEdit(description, new List<IEdit> { edit, next });
        return history.TryDo(edit);
    }
}
