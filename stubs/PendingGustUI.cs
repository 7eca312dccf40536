// Placeholder for the GustUI toolkit's StaticResources (the UI library's global singletons), holding
// only the graphics device ImageAssetLibrary decodes textures with. RalriTor.csproj leaves this file out
// as soon as stubs/GustUI/StaticResources.cs exists; until then no device is set, so no texture is made.
using Microsoft.Xna.Framework.Graphics;

namespace GustUI.Resources;

/// <summary>The UI's global singletons: here only the graphics device, null until a window sets it.</summary>
public static class StaticResources
{
    /// <summary>The game's graphics device.</summary>
    public static GraphicsDevice? GraphicsDevice { get; set; }
}
