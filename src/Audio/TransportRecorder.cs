namespace RalriTor.Audio;

/// <summary>The transport's recording state: set while a take is being recorded.</summary>
public static class TransportRecorder
{
    /// <summary>True while a take records.</summary>
    public static bool IsRecording { get; set; }
}
