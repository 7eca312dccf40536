using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>The registry identity of files dropped on the window (see <see cref="DroppedFileWaveSource"/>); it imports
/// dropped project files as songs.</summary>
public sealed class DroppedFileService : ServiceBase, ISongImporter
{
    /// <inheritdoc/>
    public override string Id => "dropped-file";

    /// <inheritdoc/>
    public override string Name => "Dropped files";

    /// <inheritdoc/>
    public override string Description => "Audio files dragged onto the window from this machine.";

    /// <inheritdoc/>
    public override ServiceCapabilities Capabilities => ServiceCapabilities.WaveSource;

    /// <summary>Project files open as songs.</summary>
    public IEnumerable<string> ImportExtensions => new[] { AtomicFile.ProjectExtension };

    /// <summary>Local files need no connection.</summary>
    public override Task ConnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
