/*
 * Produces an HTML page that draws a route with the Azure Maps web control, or a not-configured
 * page when no subscription key is stored. Each render reads the key from the credential store,
 * embeds the route JSON and the trimmed key as script constants, and passes the SDK head markup
 * and the script to MapPageBuilder.Build. In the page, route coordinates are swapped into the
 * [longitude, latitude] order Azure Maps expects. The camera then fits to whatever path points and
 * markers exist.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Providers.Common;

namespace DeliveryRouting.Providers.AzureMaps;

/// <summary>
/// Builds an Azure Maps Web SDK page for a route — the official,
/// HTTPS-loaded map control bound to the user's own subscription key.
/// </summary>
public sealed class AzureMapsMapRenderer : IMapRenderer
{
    private const string SdkUrl = "https://atlas.microsoft.com/sdk/javascript/mapcontrol/3";
    private readonly ICredentialStore _credentials;

    public AzureMapsMapRenderer(ICredentialStore credentials)
    {
        _credentials = credentials;
    }

    public MapProvider Provider => MapProvider.AzureMaps;

    public Task<string> RenderAsync(MapViewModel model, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);

        // The key is looked up on every render, so a key entered after construction takes effect
        // on the next render; a blank or whitespace-only value counts as missing.
        string? key = _credentials.Get(CredentialNames.AzureMapsKey);
        if (string.IsNullOrWhiteSpace(key))
        {
            return Task.FromResult(MapPageBuilder.NotConfigured(
                "Azure Maps", "No Azure Maps subscription key has been entered."));
        }

        string head = "<link rel=\"stylesheet\" href=\"" + SdkUrl + "/atlas.min.css\">" +
                      "<script src=\"" + SdkUrl + "/atlas.min.js\"></script>";

        // In a $$ raw string only double braces interpolate, so the script's single braces stay
        // literal. The route line is inserted below the 'labels' layer so street labels draw over
        // it. For the camera, two or more positions fit a bounding box with 48px padding, exactly
        // one centres at zoom 14, and none leaves the initial centre at zoom 11. HTTP 401 or 403
        // from the control is reported as a rejected key.
        string script = $$"""
const ROUTE = {{MapPageBuilder.RouteJson(model)}};
const AZURE_KEY = {{MapPageBuilder.JsString(key.Trim())}};
const map = new atlas.Map('map', {
  center: [ROUTE.center[1], ROUTE.center[0]],
  zoom: 11,
  style: 'road',
  authOptions: { authType: 'subscriptionKey', subscriptionKey: AZURE_KEY }
});
map.events.add('error', e => {
  const status = e && e.error && e.error.status;
  showError(status === 401 || status === 403
    ? 'Azure Maps rejected the subscription key.'
    : 'Azure Maps error: ' + ((e && e.error && e.error.message) || 'unknown'));
});
map.events.add('ready', () => {
  map.controls.add([new atlas.control.ZoomControl(), new atlas.control.StyleControl({ mapStyles: ['road', 'satellite_road_labels', 'grayscale_dark'] })], { position: 'top-right' });
  const positions = [];
  if (ROUTE.path.length > 0) {
    const line = ROUTE.path.map(p => [p[1], p[0]]);
    const source = new atlas.source.DataSource();
    map.sources.add(source);
    source.add(new atlas.data.LineString(line));
    map.layers.add(new atlas.layer.LineLayer(source, null, { strokeColor: '#0078d4', strokeWidth: 5, lineJoin: 'round', lineCap: 'round' }), 'labels');
    for (const position of line) positions.push(position);
  }
  const popup = new atlas.Popup({ pixelOffset: [0, -30], closeButton: true });
  for (const m of ROUTE.markers) {
    const position = [m.lng, m.lat];
    const marker = new atlas.HtmlMarker({ position: position, text: m.label, color: m.kind === 'delivery' ? '#d13438' : '#107c10' });
    map.events.add('click', marker, () => {
      popup.setOptions({ position: position, content: textNode(m.title) });
      popup.open(map);
    });
    map.markers.add(marker);
    positions.push(position);
  }
  if (positions.length > 1) {
    map.setCamera({ bounds: atlas.data.BoundingBox.fromPositions(positions), padding: 48 });
  } else if (positions.length === 1) {
    map.setCamera({ center: positions[0], zoom: 14 });
  }
});
""";

        // Nothing here is awaited, so the finished page is wrapped in a completed task.
        return Task.FromResult(MapPageBuilder.Build("Azure Maps route", head, script));
    }
}
