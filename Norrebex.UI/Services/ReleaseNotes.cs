using System.Collections.Generic;

namespace Norrebex.UI.Services;

/// <summary>
/// Deep links into the release-notes page. One page for the whole site — the version
/// anchor (<c>#v1.0.0.36</c>) selects the entry, the <c>p</c> parameter names the plugin.
/// The language rides along as <c>lang=fr</c> when French is requested.
/// </summary>
internal static class ReleaseNotes
{
    private const string PageUrl = "https://updates.example/releases.php";

    internal static string ForApp(string version, string lang) => Build(null, version, lang);

    internal static string ForPlugin(PluginRegistryEntry entry, string lang) =>
        Build(entry.Dll.Split('/')[0], entry.Version, lang);

    private static string Build(string? plugin, string version, string lang)
    {
        var query = new List<string>();
        // Only "fr" adds a language parameter; every other value gives the default page.
        if (lang == "fr") query.Add("lang=fr");
        if (!string.IsNullOrEmpty(plugin)) query.Add("p=" + Uri.EscapeDataString(plugin));

        var url = query.Count == 0 ? PageUrl : PageUrl + "?" + string.Join("&", query);
        // The anchor goes last, after the query, so the browser sees it as a fragment, for example
        // ...releases.php?lang=fr#v1.0.0.36.
        return string.IsNullOrEmpty(version) ? url : url + "#v" + Uri.EscapeDataString(version);
    }
}
