/*
 * Builds the HTML page that draws a route on Google Maps. It reads an API key from the credential
 * store. When no key is found it returns a not-configured page. Otherwise it emits a head script
 * tag that loads the Maps JavaScript API with that key, plus an inline script that embeds the
 * route as JSON and draws it. MapPageBuilder.Build assembles the final page from these pieces.
 */
using System.Text;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Providers.Common;

namespace DeliveryRouting.Providers.Google;

public sealed class GoogleMapRenderer(ICredentialStore credentials) : IMapRenderer
{
    public MapProvider Provider => MapProvider.Google;

    public Task<string> RenderAsync(MapViewModel model, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Prefers the Maps JavaScript key and falls back to the general key if none is saved.
        string? key = credentials.Get(CredentialNames.GoogleMapsJsApiKey);
        if (string.IsNullOrWhiteSpace(key))
        {
            key = credentials.Get(CredentialNames.GoogleApiKey);
        }
        // Reached with a blank key only when both lookups fail. The page then explains the missing
        // key and never loads the Google script.
        if (string.IsNullOrWhiteSpace(key))
        {
            return Task.FromResult(MapPageBuilder.NotConfigured("Google Maps",
                "No Google Maps API key has been entered."));
        }

        // The key is trimmed and URL-escaped before it goes into the query string. The callback
        // parameter names the global function the API calls once it has loaded, and the script
        // below assigns it as window.initMap.
        string head =
            $"""<script async src="https://maps.googleapis.com/maps/api/js?key={Uri.EscapeDataString(key.Trim())}&loading=async&callback=initMap"></script>""";

        var script = new StringBuilder();
        // ROUTE is the model as serialized by RouteJson. The script reads center, path as [lat,
        // lng] pairs, and markers with lat, lng, kind, label and title from it.
        script.Append("const ROUTE = ").Append(MapPageBuilder.RouteJson(model)).Append(";\n");
        // gm_authFailure is the global hook Google Maps calls when it rejects a key. The bounds
        // collect every polyline point and marker. fitBounds with 48 px padding runs only if at
        // least one of them exists; otherwise the map stays at ROUTE.center and zoom 11. Markers
        // of kind 'delivery' are red and all others green. Popup text goes through textNode rather
        // than being set as an HTML string.
        script.Append(
            """
            window.gm_authFailure = function () { showError('Google rejected the Maps JavaScript API key. Check that the Maps JavaScript API is enabled and the key allows https://deliveryrouting.local/*'); };
            window.initMap = function () {
              const map = new google.maps.Map(document.getElementById('map'), {
                center: { lat: ROUTE.center[0], lng: ROUTE.center[1] }, zoom: 11, mapTypeControl: true, streetViewControl: false
              });
              const bounds = new google.maps.LatLngBounds();
              let hasBounds = false;
              if (ROUTE.path.length > 0) {
                const path = ROUTE.path.map(p => ({ lat: p[0], lng: p[1] }));
                new google.maps.Polyline({ path: path, map: map, strokeColor: '#1a73e8', strokeOpacity: 0.85, strokeWeight: 5 });
                for (const point of path) bounds.extend(point);
                hasBounds = true;
              }
              const info = new google.maps.InfoWindow();
              for (const m of ROUTE.markers) {
                const position = { lat: m.lat, lng: m.lng };
                const color = m.kind === 'delivery' ? '#d93025' : '#188038';
                const marker = new google.maps.Marker({
                  position: position, map: map, title: m.title,
                  label: { text: m.label, color: '#ffffff', fontWeight: '600', fontSize: '12px' },
                  icon: { path: google.maps.SymbolPath.CIRCLE, scale: 12, fillColor: color, fillOpacity: 1, strokeColor: '#ffffff', strokeWeight: 2 }
                });
                marker.addListener('click', () => { info.setContent(textNode(m.title)); info.open({ anchor: marker, map: map }); });
                bounds.extend(position);
                hasBounds = true;
              }
              if (hasBounds) map.fitBounds(bounds, 48);
            };
            """);

        return Task.FromResult(MapPageBuilder.Build("Google Maps route", head, script.ToString()));
    }
}
