// Stand-in for the GustUI library, which can't be had here: fonts, drawn by FontStashSharp from the Debian DejaVu fonts.
using FontStashSharp;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Managers;

/// <summary>A scalable font (the library's signed-distance-field font; here a FontStashSharp font system).</summary>
public class SdfFont
{
    internal SdfFont(FontSystem system) => System = system;
    internal FontSystem System { get; }

    /// <summary>The size of the text drawn at <paramref name="size"/> pixels.</summary>
    public Vector2 MeasureString(string text, float size)
        => string.IsNullOrEmpty(text) ? Vector2.Zero : System.GetFont(Math.Max(1f, size)).MeasureString(text);
}

/// <summary>Loads fonts by family name and measures text.</summary>
public class FontManager
{
    private const string Folder = "/usr/share/fonts/truetype/dejavu/";
    private readonly Dictionary<string, SdfFont> loaded = new();

    /// <summary>The font of a family: "mono" and names with "bold" pick those DejaVu faces, anything else DejaVu Sans.</summary>
    public SdfFont LoadSdfFont(string family)
    {
        string key = (family ?? "sans").ToLowerInvariant();
        if (loaded.TryGetValue(key, out var font)) return font;
        string file = (key.Contains("mono") ? "DejaVuSansMono" : "DejaVuSans") + (key.Contains("bold") ? "-Bold" : "") + ".ttf";
        var system = new FontSystem();
        system.AddFont(File.ReadAllBytes(Folder + file));
        Console.WriteLine("[gustui] font " + key + " -> " + file);
        return loaded[key] = new SdfFont(system);
    }

    /// <summary>The size of the text in the font.</summary>
    public Vector2 MeasureSdfText(TVFont font, string text)
        => LoadSdfFont(font?.Family).MeasureString(text, font?.Size ?? 14f);
}
