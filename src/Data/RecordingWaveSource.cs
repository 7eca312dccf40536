namespace RalriTor.Data;

using System.Threading;
using System.Threading.Tasks;
using Selbevex.Services;

/// <summary>
/// The loop's built-in source of <i>recorded</i> audio — a microphone, an instrument, anything feeding this machine's
/// own audio input. A <see cref="IWaveSource"/> like the Mixer and like Splice, nothing more bespoke than that: a
/// recording is not special-cased anywhere, it is one more place waves come from.
/// </summary>
/// <remarks>
/// Declares no content hash. A live input has no usable fingerprint up front; provenance for this source is instead the
/// licence on what <i>gets</i> keyed (<see cref="RecordingWaveSource.Licence"/>): the claim that the user made it, which
/// is the only thing that is knowable up front.
/// </remarks>
public sealed class RecordingService : ServiceBase
{
    /// <summary>
    /// The registry identity of this service; changing it orphans anything keyed to "recording".
    /// </summary>
    public const string ServiceId = "recording";

    public override string Id => ServiceId;

    public override string Name => "Recording";

    public override string Description => "Audio recorded through this machine's own input.";

    public override string? Website => null;

    /// <summary>
    /// Declares only the wave-source capability, so the registry offers it nowhere else.
    /// </summary>
    public override ServiceCapabilities Capabilities => ServiceCapabilities.WaveSource;

    /// <summary>
    /// There is nothing to connect to, so connecting always succeeds at once.
    /// </summary>
    public override Task ConnectAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}

/// <summary>
/// The single live recording source: a service in the loop built in, the way the wave sources under it are.
/// </summary>
/// <remarks>
/// Exists for every build from the moment the window does, because the <i>wiring</i> is what is in the binary;
/// capturing nothing yet is the later work this reservation deliberately defers.
/// </remarks>
public static class RecordingWaveSource
{
    /// <summary>
    /// One shared instance for the process, built when this class is first touched.
    /// </summary>
    public static readonly RecordingService Service = new();

    /// <summary>
    /// You made this. The user has asserted they hold the rights to what they record, so it is a user-provided
    /// <i>tier</i>: a recording made by the occupant of the room is the clearest licence there is.
    /// </summary>
    public static readonly WaveLicence Licence = new()
    {
        Tier = LicenceTier.UserProvided,
        Name = "Your own recording",
        Details = "Recorded by the user through ralritor's own audio input. selbevex claims no rights in it and places no restriction on its use.",
    };
}
