using GustUI.Elements;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// The welcome screen over the root window while the song loads: the background sheets side by
/// side, and the names on the credits roll.
/// </summary>
public sealed class WelcomeView : Element
{
    /// <summary>How many sheets the screen draws: <c>Content/WelcomeBackground0..N-1</c>.</summary>
    public const int SheetCount = 2;

    /// <summary>The sheets <see cref="WelcomeBackgroundLoader"/> fills; an empty slot is not drawn.</summary>
    public Texture2D[] Sheets { get; } = new Texture2D[SheetCount];

    private readonly TextElement names = new();

    // Set on whichever thread the roll changed on, and taken by Update on the game's.
    private volatile bool rollChanged = true;

    /// <summary>A welcome screen that follows the credits roll until it is closed.</summary>
    public WelcomeView()
    {
        Depth = 1000;
        SwallowsPointer = true;
        names.ElementTrait<PositionTrait>().Set(new TVVector(32, 32));
        names.ElementTrait<FontTrait>().Set(new TVFont { Family = "sans", Size = 16 });
        AddChild(names, "names");
        SupporterRoll.Changed += OnRollChanged;
    }

    private void OnRollChanged() => rollChanged = true;

    /// <summary>Takes the screen off the root window and stops following the roll.</summary>
    public void Close()
    {
        SupporterRoll.Changed -= OnRollChanged;
        Kill();
        Console.WriteLine("[welcome] closed");
    }

    /// <summary>Covers the parent, and lists the roll again when it has changed.</summary>
    public override void Update()
    {
        if (Parent?.ElementTrait<SizeTrait>().Value() is { } size) ElementTrait<SizeTrait>().Set(size);
        if (rollChanged)
        {
            rollChanged = false;
            var roll = SupporterRoll.Current;
            var text = roll.Current.Count > 0 ? "Supporters\n" + string.Join("\n", roll.Current.Select(s => s.Name)) : "";
            if (roll.Past.Count > 0) text += (text.Length > 0 ? "\n\n" : "") + "Past supporters\n" + string.Join("\n", roll.Past);
            names.ElementTrait<TextTrait>().Set(new TVText(text));
        }
        base.Update();
    }

    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        draw.DrawFilledRectangle(rect, StaticResources.Theme.SurfaceBackdrop * opacity);
        for (int i = 0; i < Sheets.Length; i++)
        {
            // Each sheet takes its share of the width, the last one up to the right edge.
            int left = rect.Width * i / Sheets.Length, right = rect.Width * (i + 1) / Sheets.Length;
            if (Sheets[i] is { } sheet)
                draw.DrawTexture(sheet, new Rectangle(rect.X + left, rect.Y, right - left, rect.Height), Color.White * opacity);
        }
    }
}
