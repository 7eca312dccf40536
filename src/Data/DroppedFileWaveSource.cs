using System.Globalization;
using System.Text.RegularExpressions;
using Selbevex.Core;
using Selbevex.Services;
using Selbevex.Legacy.Audio;

namespace RalriTor.Data;

/// <summary>
/// A sample the user dragged in, as an IWaveSource. A local file plays through the same
/// audition path a Splice sample does, and the BPM / key parsed out of the filename lights
/// the header badges. Search and browse return nothing.
/// </summary>
public sealed class DroppedFileWaveSource : IWaveSource
{
    private readonly string path;

    public static readonly DroppedFileService Service = new DroppedFileService();

    /// <summary>Schemed path → display name of a Splice asset.</summary>
    public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> AssetNames
        = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

    /// <summary>Schemed path → known tempo of a Splice asset, used when its name carries none.</summary>
    public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, float> AssetBpm
        = new System.Collections.Concurrent.ConcurrentDictionary<string, float>();

    /// <summary>Turns "splice-asset:&lt;url&gt;" into a real local file.</summary>
    public static Func<string, CancellationToken, Task<string>>? AssetResolver { get; set; }

    public const string AssetPrefix = "splice-asset:";

    public DroppedFileWaveSource(string path) => this.path = path;

    public WaveItem Item { get; private set; }

    /// <summary>
    /// Builds the item once. An asset path with no tagged name shows a fixed label, and a filename
    /// BPM wins over a known asset tempo.
    /// </summary>
    public static DroppedFileWaveSource For(string path)
    {
        var source = new DroppedFileWaveSource(path);
        // Asset paths are schemed strings, not file paths, so the display name comes from
        // AssetNames rather than from the path itself.
        var name = path.StartsWith(AssetPrefix, StringComparison.Ordinal)
            ? (AssetNames.TryGetValue(path, out var tagged) ? StripExtension(tagged) : "Splice sample")
            : (Path.GetFileNameWithoutExtension(path) ?? "dropped sample");
        source.Item = new WaveItem
        {
            Id = "file:" + path,
            Name = name,
            Author = "",
            Shape = WaveShape.OneShot,
            Bpm = ParseTrailingBpm(name) ?? (AssetBpm.TryGetValue(path, out var b) ? b : null),
            Key = ParseKey(name),
            Licence = WaveLicence.Unknown,
            Handle = path
        };
        return source;
    }

    /// <summary>Pack files carry the BPM as a token ("...140BPM"). Only values between 20 and
    /// 400 are accepted.</summary>
    private static float? ParseTrailingBpm(string name)
    {
        // Last match, not first: the BPM tag comes last.
        var matches = Regex.Matches(name, @"(\d{2,3})bpm", RegexOptions.IgnoreCase);
        // Only two- or three-digit runs match, so "1400bpm" yields "400" and is then rejected by
        // the range check.
        if (matches.Count == 0) return null;
        // The bounds are exclusive: "20bpm" and "400bpm" both give null. The parse uses the
        // current culture, but the captured text is digits only.
        return float.TryParse(matches[^1].Groups[1].Value, out var bpm) && bpm > 20 && bpm < 400 ? bpm : null;
    }

    /// <summary>Strips the extension from a stored asset name for display.</summary>
    private static string StripExtension(string name)
        => string.IsNullOrEmpty(name) ? "Splice sample" : Path.GetFileNameWithoutExtension(name);

    /// <summary>File names carry the key ("..._F#min_.wav"); the badge reads "F#m".</summary>
    private static string? ParseKey(string name)
    {
        // The key must sit between underscores: "Pad_F#min_.wav" matches, "Pad F#min.wav" does
        // not. Case is ignored, so "_fmaj_" gives "f".
        var m = Regex.Match(name, @"_([A-G][#b]?)(min|maj)_", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        // Example: "_Bbmaj_" gives "Bb" and "_C#MIN_" gives "C#m". Major keys carry no suffix.
        return m.Groups[1].Value + (m.Groups[2].Value.ToLowerInvariant() == "min" ? "m" : "");
    }

    public WaveSearchType SearchType => WaveSearchType.AudioDriven;
    public bool SupportsBrowse => false;
    public Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default)
        => Task.FromResult(new WaveResults());
    public Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default)
        => Task.FromResult(new WaveResults());

    /// <summary>
    /// A preview is the whole file; there is no shorter audition clip.
    /// </summary>
    public Task<WaveAudio> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default)
        => GetAudioAsync(item, cancellationToken);

    public Task<WaveAudio> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default)
        => LoadAsync(cancellationToken);

    /// <summary>
    /// Every failure returns null instead of throwing, so callers only have to handle a missing
    /// result.
    /// </summary>
    private async Task<WaveAudio> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var onDisk = path;
            if (onDisk.StartsWith(AssetPrefix, StringComparison.Ordinal))
            {
                // Read once into a local, so a concurrent reassignment cannot turn into a null
                // call between the check and the invocation.
                var resolver = AssetResolver;
                if (resolver is null) return null;
                // The resolver gets the URL without the scheme prefix.
                onDisk = await resolver(onDisk[AssetPrefix.Length..], cancellationToken).ConfigureAwait(false);
                if (onDisk is null) { Console.WriteLine("[drag] Splice sample never arrived: " + path); return null; }
            }
            var decodeFrom = onDisk;
            // Reading and decoding happen off the calling thread. The raw bytes are kept so tempo
            // tags can be read from the same buffer without a second disk read.
            var (bytes, decoded) = await Task.Run(() =>
            {
                var raw = File.ReadAllBytes(decodeFrom);
                return (raw, ExternalAudioDecoder.Decode(raw, Path.GetFileName(decodeFrom)));
            }, cancellationToken);
            // A null result means the container was not recognised. Only this case shows a toast;
            // exceptions are only logged.
            if (decoded is null)
            {
                Console.WriteLine("[drag] decoder returned null (container not recognised)");
                Toasts.Keep($"Could not read \"{Path.GetFileName(onDisk)}\" — that file format is not one selbevex recognises.", ToastKind.Problem);
                return null;
            }
            Console.WriteLine($"[drag] decoded \"{Path.GetFileName(onDisk)}\": " +
                              $"{decoded.Left.Length} frames @ {decoded.SampleRate} ({decoded.DurationSeconds.ToString("0.00", CultureInfo.CurrentCulture)}s)");
            return new WaveAudio
            {
                Left = decoded.Left,
                Right = decoded.Right,
                SampleRate = decoded.SampleRate,
                Acid = SampleTempoTags.FromWavFile(bytes)
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine("[drag] decode failed for " + path + ": " + ex.Message);
            return null;
        }
    }
}
