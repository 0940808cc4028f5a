/*
 * Builds the HTML page that draws a route with the MapQuest.js SDK. It returns a not-configured
 * page when no MapQuest key is saved. Otherwise it loads the SDK stylesheet and script in the
 * head. The inline script sets the key, creates the map, and adds the polyline and flag markers
 * from the embedded ROUTE JSON.
 */
using System.Text;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Providers.Common;

namespace DeliveryRouting.Providers.MapQuest;

public sealed class MapQuestMapRenderer(ICredentialStore credentials) : IMapRenderer
{
    /// <summary>
    /// One constant feeds both the stylesheet and the script URL, so the two SDK files always come
    /// from the same version.
    /// </summary>
    private const string SdkVersion = "v1.3.2";

    public MapProvider Provider => MapProvider.MapQuest;

    public Task<string> RenderAsync(MapViewModel model, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);

        string? key = credentials.Get(CredentialNames.MapQuestApiKey);
        if (string.IsNullOrWhiteSpace(key))
        {
            return Task.FromResult(MapPageBuilder.NotConfigured("MapQuest", "No MapQuest API key has been entered."));
        }

        string head =
            $"""<link rel="stylesheet" href="https://api.mqcdn.com/sdk/mapquest-js/{SdkVersion}/mapquest.css"><script src="https://api.mqcdn.com/sdk/mapquest-js/{SdkVersion}/mapquest.js"></script>""";

        var script = new StringBuilder();
        script.Append("const ROUTE = ").Append(MapPageBuilder.RouteJson(model)).Append(";\n");
        // The key is written as a JavaScript string literal through JsString. It is assigned
        // before L.mapquest.map creates the map in the script below.
        script.Append("L.mapquest.key = ").Append(MapPageBuilder.JsString(key.Trim())).Append(";\n");
        // Every added polyline and marker is pushed into layers, so the view fits all of them with
        // 40 px padding. When there is nothing to show, the map stays at the route center and zoom
        // 11.
        script.Append(
            """
            const map = L.mapquest.map('map', {
              center: ROUTE.center, layers: L.mapquest.tileLayer('map'), zoom: 11
            });
            map.addControl(L.mapquest.control());
            const layers = [];
            if (ROUTE.path.length > 0) {
              layers.push(L.polyline(ROUTE.path, { color: '#2b6cb0', weight: 5, opacity: 0.85 }).addTo(map));
            }
            for (const m of ROUTE.markers) {
              const color = m.kind === 'delivery' ? '#c53030' : '#2f855a';
              const icon = L.mapquest.icons.flag({ primaryColor: color, secondaryColor: '#ffffff', size: 'sm', symbol: m.label });
              layers.push(L.marker([m.lat, m.lng], { icon: icon, title: m.title }).bindPopup(textNode(m.title)).addTo(map));
            }
            if (layers.length > 0) {
              map.fitBounds(L.featureGroup(layers).getBounds(), { padding: [40, 40] });
            }
            """);

        return Task.FromResult(MapPageBuilder.Build("MapQuest route", head, script.ToString()));
    }
}
