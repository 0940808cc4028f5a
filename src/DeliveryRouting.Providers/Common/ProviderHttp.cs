/*
 * Sends one request to a map provider and returns the parsed JSON body on success, turning
 * connection failures, timeouts, error statuses and unparseable bodies into RoutingException with
 * a short user-facing message. SendAsync buffers the whole response and parses it with TryParse.
 * On failure it asks the caller's errorDetail delegate, through SafeDetail, to pull a detail
 * string from the error JSON. Describe then joins a status-based summary with that detail, cut to
 * 300 characters. The caller owns and must dispose the returned document.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DeliveryRouting.Core.Exceptions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Providers.Common;

/// <summary>
/// Sends a provider request and turns every failure into a concise, actionable
/// <see cref="RoutingException"/> the UI can show.
/// </summary>
internal static class ProviderHttp
{
    /// <summary>Maximum characters of provider detail surfaced to the UI.</summary>
    private const int MaxDetailLength = 300;

    /// <summary>
    /// Only the success path hands out a JsonDocument; on every other path the response and any
    /// parsed document are disposed before throwing.
    /// </summary>
    public static async Task<JsonDocument> SendAsync(
        HttpClient client,
        HttpRequestMessage request,
        MapProvider provider,
        Func<JsonElement, string?> errorDetail,
        CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            // ResponseContentRead makes the call finish only after the body is buffered, so a
            // timeout while downloading the body is caught by the handlers below.
            response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new RoutingException(
                $"Could not reach {Name(provider)}. Check your internet connection. ({ex.Message})",
                provider, null, ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as TaskCanceledException; the filter lets a
            // cancellation requested through the caller's token propagate unchanged and maps only
            // other cancellations to a 408 timeout.
            throw new RoutingException(
                $"{Name(provider)} did not respond in time. Try again.",
                provider, HttpStatusCode.RequestTimeout, ex);
        }
        catch (TimeoutException ex)
        {
            throw new RoutingException(
                $"{Name(provider)} did not respond in time. Try again.",
                provider, HttpStatusCode.RequestTimeout, ex);
        }

        // The using block disposes the response on both the return and the throw paths.
        using (response)
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JsonDocument? document = TryParse(body);

            // Success needs both a 2xx status and a parseable body, so an empty or non-JSON 2xx
            // response falls through to the unreadable-response error.
            if (response.IsSuccessStatusCode && document is not null)
            {
                return document;
            }

            // Detail can only come from a parsed body; the document is disposed here because
            // nothing past this point returns it.
            string? detail = document is not null ? SafeDetail(errorDetail, document.RootElement) : null;
            document?.Dispose();

            if (response.IsSuccessStatusCode)
            {
                // 2xx with an unreadable body — treat as a provider problem.
                throw new RoutingException(
                    $"{Name(provider)} returned an unreadable response.",
                    provider, response.StatusCode);
            }

            throw new RoutingException(Describe(provider, response.StatusCode, detail), provider, response.StatusCode);
        }
    }

    /// <summary>Builds a user-facing description for a failed provider response.</summary>
    public static string Describe(MapProvider provider, HttpStatusCode statusCode, string? detail)
    {
        // The specific codes are matched before the range pattern, and any status of 500 or above
        // becomes a server-problem summary, e.g. 503 gives "Azure Maps is having problems (503)".
        // A 402 gets the same wording as the default arm.
        string summary = (int)statusCode switch
        {
            401 => $"{Name(provider)} rejected the API key or token",
            403 => $"{Name(provider)} denied access — check that the API is enabled for this key and that billing is set up",
            404 => $"{Name(provider)} could not find a route",
            429 => $"{Name(provider)} usage limit reached — wait and try again, or raise your quota",
            400 => $"{Name(provider)} rejected the request",
            402 => $"{Name(provider)} returned HTTP {(int)statusCode}",
            >= 500 => $"{Name(provider)} is having problems ({(int)statusCode})",
            _ => $"{Name(provider)} returned HTTP {(int)statusCode}",
        };

        if (string.IsNullOrWhiteSpace(detail))
        {
            return summary + ".";
        }

        // Example: a 429 with detail "quota exceeded" reads "Azure Maps usage limit reached — wait
        // and try again, or raise your quota: quota exceeded".
        return summary + ": " + Truncate(detail);
    }

    /// <summary>The display name of a provider.</summary>
    public static string Name(MapProvider provider)
    {
        // Enum values not listed fall back to their enum name.
        return provider switch
        {
            MapProvider.Google => "Google Maps",
            MapProvider.AzureMaps => "Azure Maps",
            MapProvider.Apple => "Apple Maps",
            _ => provider.ToString(),
        };
    }

    private static string? SafeDetail(Func<JsonElement, string?> errorDetail, JsonElement root)
    {
        try
        {
            // JsonElement accessors such as GetString throw InvalidOperationException on a value
            // of the wrong kind; only that exception is swallowed, and any other thrown by the
            // delegate propagates.
            return errorDetail(root);
        }
        catch (InvalidOperationException)
        {
            // The error body did not have the shape we expected; it is diagnostics only.
            return null;
        }
    }

    private static JsonDocument? TryParse(string body)
    {
        // A blank body returns null up front, so no JsonException is thrown for it.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Truncate(string text)
    {
        // Trimming first keeps surrounding whitespace from counting toward the limit; a
        // 350-character detail becomes its first 300 characters plus "…", 301 in all.
        string trimmed = text.Trim();
        return trimmed.Length <= MaxDetailLength
            ? trimmed
            : trimmed[..MaxDetailLength] + "…";
    }
}
