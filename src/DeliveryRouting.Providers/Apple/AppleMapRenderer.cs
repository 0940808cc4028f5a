/*
 * Builds a complete HTML map page for a route with MapKit JS, embedding the route data and a
 * freshly created token in an inline script. Missing credentials, or a RoutingException while
 * creating the token, yield a not-configured page instead of an exception. The page script starts
 * MapKit from a load callback, draws the path as a polyline with a marker per stop, and fits the
 * view to them.
 */
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;
using DeliveryRouting.Providers.Common;

namespace DeliveryRouting.Providers.Apple;

/// <summary>
/// Renders MapKit JS maps from a short-lived token derived from the team
/// configuration.
/// </summary>
public sealed class AppleMapRenderer : IMapRenderer
{
    /// <summary>
    /// Passed to the token service on every render, so each page carries a new token that is valid
    /// for 12 hours from its creation.
    /// </summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(12);

    private readonly IAppleTokenService _tokens;

    public AppleMapRenderer(IAppleTokenService tokens)
    {
        _tokens = tokens;
    }

    public MapProvider Provider => MapProvider.Apple;

    public Task<string> RenderAsync(MapViewModel model, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Missing credentials return an explanatory page rather than throwing, so callers get HTML
        // back in this case too.
        if (!_tokens.IsConfigured)
        {
            return Task.FromResult(MapPageBuilder.NotConfigured(
                "Apple Maps",
                "No Apple Maps Team ID, Key ID and private key have been entered."));
        }

        string jwt;
        // Only a RoutingException becomes a not-configured page showing its message; any other
        // exception from token creation propagates to the caller.
        try
        {
            jwt = _tokens.CreateMapKitJsToken(TokenLifetime);
        }
        catch (RoutingException ex)
        {
            return Task.FromResult(MapPageBuilder.NotConfigured("Apple Maps", ex.Message));
        }

        const string head =
            "<script src=\"https://cdn.apple-mapkit.com/mk/5.x.x/mapkit.core.js\" crossorigin async " +
            "data-callback=\"initMapKit\" data-libraries=\"map,overlays,annotations\"></script>";

        // The token is embedded through JsString and the route through RouteJson.
        // window.initMapKit must match head's data-callback name, because the loader calls that
        // function once the library has loaded. With no path and no markers, the map centres on
        // ROUTE.center with a 0.25-degree span instead of fitting items.
        string script =
            $"const ROUTE = {MapPageBuilder.RouteJson(model)};" +
            $"\nconst MAPKIT_TOKEN = {MapPageBuilder.JsString(jwt)};" +
            @"
window.initMapKit = function () {
  mapkit.init({ authorizationCallback: done => done(MAPKIT_TOKEN) });
  mapkit.addEventListener('error', e => showError('Apple Maps rejected the token (' + (e.status || 'error') + '). Check the Apple credentials.'));
  const map = new mapkit.Map('map', { showsCompass: mapkit.FeatureVisibility.Adaptive });
  const items = [];
  if (ROUTE.path.length > 0) {
    const coordinates = ROUTE.path.map(p => new mapkit.Coordinate(p[0], p[1]));
    const style = new mapkit.Style({ lineWidth: 5, strokeColor: '#007aff', strokeOpacity: 0.9, lineJoin: 'round' });
    const overlay = new mapkit.PolylineOverlay(coordinates, { style: style });
    map.addOverlay(overlay);
    items.push(overlay);
  }
  for (const m of ROUTE.markers) {
    const annotation = new mapkit.MarkerAnnotation(new mapkit.Coordinate(m.lat, m.lng), {
      title: m.title, glyphText: m.label, color: m.kind === 'delivery' ? '#ff3b30' : '#34c759'
    });
    map.addAnnotation(annotation);
    items.push(annotation);
  }
  if (items.length > 0) {
    map.showItems(items, { animate: false, padding: new mapkit.Padding(48, 48, 48, 48) });
  } else {
    map.region = new mapkit.CoordinateRegion(new mapkit.Coordinate(ROUTE.center[0], ROUTE.center[1]), new mapkit.CoordinateSpan(0.25, 0.25));
  }
};";
        return Task.FromResult(MapPageBuilder.Build("Apple Maps route", head, script));
    }
}
