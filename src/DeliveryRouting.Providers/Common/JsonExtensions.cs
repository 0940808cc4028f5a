using System.Text.Json;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Providers.Common;

/// <summary>
/// Null-tolerant reading of provider JSON: a missing member or a value of another kind gives null
/// or the default instead of throwing, so the adapters can walk a response in one expression.
/// </summary>
internal static class JsonExtensions
{
    /// <summary>The named property of an object, or null when it is missing, JSON null, or the element is not an object.</summary>
    public static JsonElement? Prop(this JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind != JsonValueKind.Null
            ? value
            : null;

    /// <inheritdoc cref="Prop(JsonElement, string)"/>
    public static JsonElement? Prop(this JsonElement? element, string name)
        => element?.Prop(name);

    /// <summary>The array entry at <paramref name="index"/>, or null when out of range or the element is not an array.</summary>
    public static JsonElement? Item(this JsonElement element, int index)
        => element.ValueKind == JsonValueKind.Array && index >= 0 && index < element.GetArrayLength()
            ? element[index]
            : null;

    /// <inheritdoc cref="Item(JsonElement, int)"/>
    public static JsonElement? Item(this JsonElement? element, int index)
        => element?.Item(index);

    /// <summary>The entries of an array; empty when the element is not an array.</summary>
    public static IEnumerable<JsonElement> Items(this JsonElement element)
        => element.ValueKind == JsonValueKind.Array ? element.EnumerateArray() : [];

    /// <inheritdoc cref="Items(JsonElement)"/>
    public static IEnumerable<JsonElement> Items(this JsonElement? element)
        => element?.Items() ?? [];

    /// <summary>The text of a string value, otherwise null.</summary>
    public static string? AsString(this JsonElement element)
        => element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    /// <inheritdoc cref="AsString(JsonElement)"/>
    public static string? AsString(this JsonElement? element)
        => element?.AsString();

    /// <summary>A number that fits an int, otherwise <paramref name="defaultValue"/>.</summary>
    public static int AsInt(this JsonElement element, int defaultValue = 0)
        => element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value) ? value : defaultValue;

    /// <inheritdoc cref="AsInt(JsonElement, int)"/>
    public static int AsInt(this JsonElement? element, int defaultValue = 0)
        => element?.AsInt(defaultValue) ?? defaultValue;

    /// <summary>A number, otherwise <paramref name="defaultValue"/>.</summary>
    public static double AsDouble(this JsonElement element, double defaultValue = 0d)
        => element.ValueKind == JsonValueKind.Number ? element.GetDouble() : defaultValue;

    /// <inheritdoc cref="AsDouble(JsonElement, double)"/>
    public static double AsDouble(this JsonElement? element, double defaultValue = 0d)
        => element?.AsDouble(defaultValue) ?? defaultValue;

    /// <summary>
    /// An object with numeric lat/lng (MapQuest, Google Geocoding) or latitude/longitude (Apple,
    /// Google Routes). Null when either is missing or the point is out of range.
    /// </summary>
    public static GeoPoint? AsGeoPoint(this JsonElement element)
    {
        var latitude = element.Prop("lat") ?? element.Prop("latitude");
        var longitude = element.Prop("lng") ?? element.Prop("longitude");
        if (latitude?.ValueKind != JsonValueKind.Number || longitude?.ValueKind != JsonValueKind.Number) return null;
        var point = new GeoPoint(latitude.AsDouble(), longitude.AsDouble());
        return point.IsValid ? point : null;
    }

    /// <inheritdoc cref="AsGeoPoint(JsonElement)"/>
    public static GeoPoint? AsGeoPoint(this JsonElement? element)
        => element?.AsGeoPoint();
}
