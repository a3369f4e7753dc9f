using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace Measura.Windows.Services;

/// The JSON the update address serves: {"version", "notes", "downloadUrl"}.
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string? Notes { get; set; }
    public string? DownloadUrl { get; set; }
}

public static class UpdateService
{
    // A check must never hold the app up: a dead server gives up quickly.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static string CurrentVersion { get; } =
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(3) ?? "0.0.0";

    public static string CurrentVersionText => $"Measura {CurrentVersion}";

    /// The manifest at <paramref name="url"/>, or null when there is no address,
    /// the server can't be reached or answers with an error, or the JSON has no version.
    public static async Task<UpdateManifest?> FetchAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            var json = await Http.GetStringAsync(url).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);
            return string.IsNullOrWhiteSpace(manifest?.Version) ? null : manifest;
        }
        catch
        {
            return null;
        }
    }

    /// Dotted numbers compared part by part, so "1.10" is newer than "1.9"; a missing part counts as 0.
    public static bool IsNewer(string candidate, string current)
    {
        var a = Parts(candidate);
        var b = Parts(current);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    private static int[] Parts(string version) =>
        version.Trim().TrimStart('v', 'V').Split('.')
            .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
}
