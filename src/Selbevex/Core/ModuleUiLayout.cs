namespace Selbevex.Core;

/// <summary>An authored panel layout for one target type (a definition's <c>user.&lt;id&gt;</c> or a module type id).</summary>
public class ModuleUiLayout
{
    /// <summary>Stable identity.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name shown in the editor.</summary>
    public string Name { get; set; } = "";

    /// <summary>The type the panel is for.</summary>
    public string TargetTypeId { get; set; } = "";

    /// <summary>True once the user changed it; a factory or package reseed then leaves it alone.</summary>
    public bool UserEdited { get; set; }

    /// <summary>Factory revision; a newer one replaces an unedited stored copy.</summary>
    public int Revision { get; set; }

    /// <summary>Panel width in pixels.</summary>
    public int Width { get; set; } = 480;

    /// <summary>Panel height in pixels.</summary>
    public int Height { get; set; } = 240;

    /// <summary>Image drawn behind the controls.</summary>
    public Guid? BackgroundImageAssetId { get; set; }

    /// <summary>The controls, in drawing order.</summary>
    public List<UiElementSpec> Elements { get; set; } = new();
}

/// <summary>One element of a panel layout.</summary>
public class UiElementSpec
{
    /// <summary>What the element is.</summary>
    public UiElementKind Kind { get; set; }

    /// <summary>The component slot it binds (see <see cref="PresetMath.ComponentSlots"/>).</summary>
    public string ComponentSlot { get; set; } = "";

    /// <summary>The param it binds.</summary>
    public string ParamId { get; set; } = "";

    /// <summary>Text shown with it.</summary>
    public string Label { get; set; } = "";

    /// <summary>Left edge in pixels.</summary>
    public int X { get; set; }

    /// <summary>Top edge in pixels.</summary>
    public int Y { get; set; }

    /// <summary>Width in pixels.</summary>
    public int Width { get; set; } = 64;

    /// <summary>Height in pixels.</summary>
    public int Height { get; set; } = 64;

    /// <summary>Image an <see cref="UiElementKind.Image"/> element draws.</summary>
    public Guid? ImageAssetId { get; set; }
}

/// <summary>Panel element kinds.</summary>
public enum UiElementKind
{
    /// <summary>A rotary knob bound to a param.</summary>
    Knob,
    /// <summary>A text label.</summary>
    Label,
    /// <summary>A drawn image.</summary>
    Image,
    /// <summary>The modulation-source rail.</summary>
    ModSources,
    /// <summary>An LFO's curve, drawn by clicking (a component's editor on its mod-source card).</summary>
    LfoCurve,
}
