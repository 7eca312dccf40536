using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalriTor;

namespace RalriTor.Data;

/// <summary>
/// The credits panel's supporter roll: a cached copy, the copy shipped beside the page, and
/// the live list, each replacing the last when it arrives.
/// </summary>
public static class SupporterRoll
{
    private const string CacheKey = "credits.supporters";
    private const string Endpoint = "https://www.studio-credits.example/api/credits";

    /// <summary>
    /// The service the credits roll lives under. <see cref="ServiceHost"/> resolves the
    /// fetch through whichever proxy has been adopted for it, and falls back to
    /// <see cref="Endpoint"/> when none has.
    /// </summary>
    private const string ServiceId = "selbevex";

    public sealed class Roll
    {
        public List<Supporter> Current { get; set; } = new();
        public List<string> Past { get; set; } = new();
    }

    public sealed class Supporter
    {
        public string Name { get; set; } = "";
        public int Rank { get; set; }
    }

    /// <summary>What the roll currently holds — the panel draws whatever is here when it draws.</summary>
    public static Roll Current { get; private set; } = new();

    /// <summary>Raised when a fetch (shipped copy, cache or live) replaces the data above.</summary>
    public static event Action? Changed;

    private static bool started;

    public static void EnsureLoaded(HttpClient? http)
    {
        // Only the first call does anything, including its http argument. The flag is not
        // synchronised.
        if (started) return;
        started = true;
        LoadCached();
        _ = LoadAsync(http);
    }

    /// <summary>Last session's response paints the panel immediately.</summary>
    private static void LoadCached()
    {
        try
        {
            var cached = BrowserStore.Get(CacheKey);
            if (!string.IsNullOrWhiteSpace(cached)) Apply(cached, source: "cache");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[credits] cached roll unreadable: {ex.Message}");
        }
    }

    private static async Task LoadAsync(HttpClient? http)
    {
        // The copy shipped beside the page answers at once, and keeps answering offline.
        if (http != null && Current.Current.Count == 0 && Current.Past.Count == 0)
        {
            try { Apply(await http.GetStringAsync("supporters.json"), source: "shipped"); }
            catch (Exception ex) { Console.WriteLine($"[credits] no shipped roll: {ex.Message}"); }
        }

        try
        {
            var resolved = ServiceHost.ResolveUrl(ServiceId, Endpoint);
            string raw;
            // An absolute resolved URL gets its own short-lived client with a 10-second timeout. A
            // relative one needs the page's client and network access.
            if (Uri.IsWellFormedUriString(resolved, UriKind.Absolute))
            {
                // An absolute URL is fetched directly.
                using var web = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                raw = await web.GetStringAsync(resolved);
            }
            else if (http != null && ServiceHost.NetworkAvailable)
            {
                // A relative URL goes through the client the page came from.
                raw = await http.GetStringAsync(resolved);
            }
            else
            {
                Console.WriteLine("[credits] live roll unavailable: no service proxy on this host");
                return;
            }

            // Only a live roll that parsed is cached, and what is stored is the filtered roll, so
            // withheld names never reach the cache.
            if (Apply(raw, source: "central"))
                BrowserStore.Set(CacheKey, JsonSerializer.Serialize(Current));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[credits] live roll unavailable: {ex.Message}");
        }
    }

    private static bool Apply(string json, string source)
    {
        // A blank or unparseable payload leaves the previous roll in place.
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var roll = JsonSerializer.Deserialize<Roll>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            if (roll == null) return false;

            // Entries that are not displayable are dropped; the log says how many.
            var deserialised = (roll.Current?.Count ?? 0) + (roll.Past?.Count ?? 0);
            roll.Current = SupporterNames.Displayable(roll.Current, s => s.Name);
            roll.Past = SupporterNames.Displayable(roll.Past, n => n);
            var withheld = deserialised - roll.Current.Count - roll.Past.Count;

            // The whole roll is swapped at once, so a reader sees either the old one or the new
            // one.
            Current = roll;
            Console.WriteLine($"[credits] roll from {source}: {roll.Current.Count} current, " +
                              $"{roll.Past.Count} past" + (withheld > 0 ? $", {withheld} withheld" : ""));
            // This may run on a thread-pool continuation, not the thread that called EnsureLoaded.
            Changed?.Invoke();
            return true;
        }
        catch (JsonException ex)
        {
            Console.WriteLine($"[credits] roll from {source} unparseable: {ex.Message}");
            return false;
        }
    }

    private static class BrowserStore
    {
        public static string? Get(string key) => DesktopStore.Get(key);
        public static void Set(string key, string? value) => DesktopStore.Set(key, value);
    }
}
