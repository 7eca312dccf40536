using System.Text.Json;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>The user's saved LFO shapes, one JSON map (name → points) in the desktop store.</summary>
public static class LfoShapeLibrary
{
    private const string StoreKey = "selbevex.lfoShapes";

    /// <summary>A saved shape.</summary>
    public class Entry
    {
        /// <summary>Its name.</summary>
        public string Name { get; init; } = "";
    }

    private static Dictionary<string, List<float[]>> Read()
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, List<float[]>>>(DesktopStore.Get(StoreKey) ?? "{}") ?? new();
        }
        catch (JsonException ex)
        {
            Console.WriteLine("[lfo-shapes] library read failed: " + ex.Message);
            return new();
        }
    }

    /// <summary>Every saved shape, by name.</summary>
    public static IEnumerable<Entry> All() => Read().Keys.Order(StringComparer.CurrentCultureIgnoreCase).Select(n => new Entry { Name = n });

    /// <summary>A saved shape's points; empty when there is none of that name.</summary>
    public static List<LfoShape.Point> Points(string name) =>
        Read().GetValueOrDefault(name)?.Select(p => new LfoShape.Point(p[0], p[1])).ToList() ?? new();

    /// <summary>Saves (or replaces) a shape.</summary>
    public static void Save(string name, List<LfoShape.Point> points)
    {
        var all = Read();
        all[name] = points.Select(p => new[] { p.X, p.Y }).ToList();
        DesktopStore.Set(StoreKey, JsonSerializer.Serialize(all));
        Console.WriteLine($"[lfo-shapes] saved \"{name}\" ({points.Count} points); library now {all.Count}");
    }
}
