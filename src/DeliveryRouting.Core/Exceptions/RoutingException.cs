using System.Net;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Exceptions;

/// <summary>
/// Raised when a provider call or route plan can't succeed — bad credentials, an address that won't
/// geocode, or a route exceeding the provider's limits.
/// </summary>
public class RoutingException : Exception
{
    /// <summary>
    /// These three constructors leave Provider and StatusCode null.
    /// </summary>
    public RoutingException()
    {
    }

    public RoutingException(string message) : base(message)
    {
    }

    public RoutingException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// The only constructor that records which provider failed and the HTTP status. Pass null for
    /// failures not tied to one backend.
    /// </summary>
    public RoutingException(string message, MapProvider? provider, HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base(message, innerException) =>
        (Provider, StatusCode) = (provider, statusCode);

    /// <summary>
    /// Null unless a constructor that takes a provider was used.
    /// </summary>
    public MapProvider? Provider { get; }

    public HttpStatusCode? StatusCode { get; }
}

/// <summary>Raised when a provider is selected whose credentials weren't supplied.</summary>
public sealed class ProviderNotConfiguredException : RoutingException
{
    public ProviderNotConfiguredException()
    {
    }

    public ProviderNotConfiguredException(string message) : base(message)
    {
    }

    public ProviderNotConfiguredException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Tags the provider but no status code, and its message points the user to where credentials
    /// are entered.
    /// </summary>
    public ProviderNotConfiguredException(MapProvider provider)
        : base($"{provider} is not configured. Open Tools > API Keys to enter its credentials.", provider)
    {
    }
}

/// <summary>Raised when a route request is invalid, such as a stop that can't be resolved or a route exceeding a provider's limits.</summary>
public sealed class RouteValidationException : RoutingException
{
    /// <summary>
    /// No constructor here takes a provider, so Provider and StatusCode are always null on this
    /// type.
    /// </summary>
    public RouteValidationException()
    {
    }

    public RouteValidationException(string message) : base(message)
    {
    }

    public RouteValidationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
