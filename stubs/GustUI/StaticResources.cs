// Stand-in for the GustUI library, which can't be had here: the UI's global singletons.
using GustUI.Elements;
using GustUI.Managers;
using Microsoft.Xna.Framework.Graphics;

namespace GustUI.Resources;

/// <summary>The UI's singletons, set once by the game through <see cref="Initialize"/>.</summary>
public static class StaticResources
{
    /// <summary>The theme.</summary>
    public static GustUI.Theme.ThemeColors Theme { get; private set; } = new();
    /// <summary>Pointer and keyboard state.</summary>
    public static InputManager InputManager { get; private set; }
    /// <summary>The root window.</summary>
    public static WindowElement RootWindow { get; private set; }
    /// <summary>Drawing.</summary>
    public static DrawManager DrawManager { get; private set; }
    /// <summary>Fonts.</summary>
    public static FontManager FontManager { get; } = new();
    /// <summary>The graphics device.</summary>
    public static GraphicsDevice GraphicsDevice { get; private set; }

    /// <summary>Hands the UI its device, root window, input and theme; makes the draw and font managers.</summary>
    public static void Initialize(GraphicsDevice device, WindowElement root, InputManager input, GustUI.Theme.ThemeColors theme)
    {
        GraphicsDevice = device;
        RootWindow = root;
        InputManager = input;
        Theme = theme;
        DrawManager?.Dispose();
        DrawManager = new DrawManager(device, FontManager);
        Console.WriteLine("[gustui] ready");
    }
}
