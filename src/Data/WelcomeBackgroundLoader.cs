namespace RalriTor.Data;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

/// <summary>
/// Loads the welcome screen's background sheets, fetching their bytes over HTTP first when a client was supplied.
/// </summary>
internal static class WelcomeBackgroundLoader
{
    /// <summary>
    /// The client the background sheets are fetched through; when absent (null), the sheets load from the
    /// game's own Content tree.
    /// </summary>
    static HttpClient? http;

    /// <summary>
    /// The content manager built over the fetched sheets, kept for the rest of the process so the textures it
    /// loaded stay alive.
    /// </summary>
    static ContentManager? keep;

    /// <summary>
    /// Sets the client the background sheets are fetched through.
    /// </summary>
    internal static void Use(HttpClient client) => http = client;

    /// <summary>
    /// Loads <paramref name="sheets"/> from the background asset set and writes the loaded textures back into the slots in
    /// order.
    /// </summary>
    /// <remarks>
    /// With a client set, every sheet's bytes are fetched first and loaded from memory.
    /// If anything here throws, the slots keep their placeholders and the title screen stays on the gradient.
    /// </remarks>
    internal static async Task LoadAsync(ContentManager content, Texture2D[] sheets)
    {
        // Covers the fetch as well as the load, so the logged time is the whole wait.
        Stopwatch watch = Stopwatch.StartNew();

        try
        {
            ContentManager assets = content;

            if (http is not null)
            {
                // Case-insensitive keys, so an asset name that differs only in case still finds
                // its fetched bytes.
                Dictionary<string, byte[]> bytes = new(StringComparer.OrdinalIgnoreCase);

                for (int sheet = 0; sheet < sheets.Length; sheet++)
                {
                    string name = "WelcomeBackground" + sheet;
                    // Every sheet is fetched before any is loaded, so a failed fetch leaves every
                    // slot untouched.
                    bytes[name] = await http.GetByteArrayAsync(content.RootDirectory + "/" + name + ".xnb").ConfigureAwait(true);
                }

                PrefetchedContent fetched = new(content.ServiceProvider, content.RootDirectory, bytes);
                // Kept in a static because disposing the content manager would unload its
                // textures.
                keep = fetched;
                assets = fetched;
            }

            Texture2D[] loaded = new Texture2D[sheets.Length];

            for (int sheet = 0; sheet < sheets.Length; sheet++)
                loaded[sheet] = assets.Load<Texture2D>("WelcomeBackground" + sheet);

            // Slots are filled only once every sheet has loaded, so a failure partway leaves them
            // all on placeholders.
            Array.Copy(loaded, sheets, loaded.Length);
            Console.WriteLine($"[background] {sheets.Length} sheets {loaded[0].Width}x{loaded[0].Height} {loaded[0].Format}, {(http is not null ? "fetched and " : "")}loaded in {watch.Elapsed.TotalMilliseconds:0.0} ms");
        }
        catch (Exception ex)
        {
            // The inner exception is added because content load errors often wrap the real cause.
            Console.WriteLine("[background] failed to load, keeping the default gradient: " + ex.Message + (ex.InnerException is null ? "" : " (" + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message + ")"));
        }
    }

    /// <summary>
    /// A content manager that reads assets from bytes fetched up front instead of opening files.
    /// </summary>
    sealed class PrefetchedContent(IServiceProvider services, string root, Dictionary<string, byte[]> files)
        : ContentManager(services, root)
    {
        /// <summary>
        /// Memory streams are read-only so the loader cannot change the shared fetched bytes.
        /// </summary>
        protected override Stream OpenStream(string assetName)
            => files.TryGetValue(assetName, out byte[]? bytes)
                ? new MemoryStream(bytes, writable: false)
                : throw new ContentLoadException("not prefetched: " + assetName);
    }
}
