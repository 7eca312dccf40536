using MeltySynth;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>The SoundFonts shipped with the system: key "gm" is the General MIDI font of Debian's
///  timgm6mb-soundfont package, the default of a SoundFont instrument that names no font.</summary>
public static class BuiltInSoundFonts
{
    /// <summary>Key of the General MIDI font.</summary>
    public const string GeneralMidi = "gm";

    static readonly string[] GeneralMidiPaths = ["/usr/share/sounds/sf2/TimGM6mb.sf2", "/usr/share/sounds/sf2/default-GM.sf2"];
    static readonly object gate = new();
    static Task<SoundFont?>? loading;

    /// <summary>True when the song plays a built-in font: a SoundFont component naming none, or an entry with a built-in key.</summary>
    public static bool NamedBy(Song song)
    {
        bool Builtin(List<ModuleInstance> components, List<SoundFontEntry> fonts) => components.Exists(c => c.ModuleTypeId == "synth.soundfont"
            && (c.SoundFontId is not Guid id || fonts.Exists(f => f.Id == id && f.BuiltInKey != null) || song.SoundFonts.Exists(f => f.Id == id && f.BuiltInKey != null)));
        return song.ModuleDefinitions.Exists(d => Builtin(d.Components, d.SoundFonts))
            || song.Channels.Exists(ch => ch.Chain.Exists(d => Builtin(d.Components, song.SoundFonts)));
    }

    /// <summary>Starts loading the built-in fonts on the thread pool.</summary>
    public static void PreloadInBackground() => Load();

    /// <summary>The font with <paramref name="key"/>; null for an unknown key or a font that is not installed. With
    ///  <paramref name="wait"/> (an <see cref="AudioProbe.OfflineThread"/>) it waits for the load, else it is null until then.</summary>
    public static SoundFont? Get(string? key, bool wait)
    {
        if (key != null && !string.Equals(key, GeneralMidi, StringComparison.OrdinalIgnoreCase)) return null;
        var task = Load();
        return task.IsCompleted || wait ? task.Result : null;
    }

    static Task<SoundFont?> Load()
    {
        lock (gate)
            return loading ??= Task.Run(() =>
            {
                var path = Array.Find(GeneralMidiPaths, File.Exists);
                if (path == null)
                {
                    Console.WriteLine("[soundfont] no General MIDI font installed (package timgm6mb-soundfont): SoundFont instruments are silent");
                    return null;
                }
                var font = new SoundFont(path);
                Console.WriteLine($"[soundfont] loaded {Path.GetFileName(path)}: {font.Presets.Count} presets");
                return (SoundFont?)font;
            });
    }
}

/// <summary>The SoundFonts a song's instruments can play: its own entries and its definitions', parsed once each.</summary>
public sealed class SoundFontSet
{
    readonly List<SoundFontEntry> entries;

    /// <summary>The fonts of <paramref name="song"/>.</summary>
    public SoundFontSet(Song song) =>
        entries = song.SoundFonts.Concat(song.ModuleDefinitions.SelectMany(d => d.SoundFonts)).ToList();

    /// <summary>The font with entry id <paramref name="id"/>, or the built-in General MIDI font for null; null when
    ///  the entry is unknown or its font cannot be had.</summary>
    internal SoundFont? Resolve(Guid? id)
    {
        bool wait = AudioProbe.OfflineThread;
        if (id is not Guid key) return BuiltInSoundFonts.Get(null, wait);
        var entry = entries.Find(e => e.Id == key);
        if (entry?.Data is { } data) return GeneratorPcmState.Parsed(entry.Id, data);
        return entry?.BuiltInKey is { } builtIn ? BuiltInSoundFonts.Get(builtIn, wait) : null;
    }
}

/// <summary>Generator source data shared by the renderer and the face workers of the current song (the parsed
///  embedded SoundFonts), and the switch that makes every clip render live.</summary>
public static class GeneratorPcmState
{
    static readonly Dictionary<Guid, SoundFont?> parsed = new();

    /// <summary>True when <c>SELBEVEX_GENERATOR_CACHELESS</c> is "on": playback renders every clip live and never
    ///  plays a cached pattern body.</summary>
    public static bool IsCacheless { get; } =
        string.Equals(Environment.GetEnvironmentVariable("SELBEVEX_GENERATOR_CACHELESS"), "on", StringComparison.OrdinalIgnoreCase);

    /// <summary>Drops what the previous song left.</summary>
    public static void Clear()
    {
        lock (parsed) parsed.Clear();
    }

    internal static SoundFont? Parsed(Guid id, byte[] data)
    {
        lock (parsed)
        {
            if (parsed.TryGetValue(id, out var font)) return font;
            try
            {
                font = new SoundFont(new MemoryStream(data));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[soundfont] embedded font {id} is unreadable: {ex.Message}");
            }
            return parsed[id] = font;
        }
    }
}
