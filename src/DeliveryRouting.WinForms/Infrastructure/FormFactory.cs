using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace DeliveryRouting.WinForms.Infrastructure;

/// <summary>
/// Resolves WinForms through the DI container so child forms receive their own dependencies.
/// </summary>
public sealed class FormFactory : IFormFactory
{
    private readonly IServiceProvider _services;

    /// <summary>
    /// Creates the factory over the application's service provider.
    /// </summary>
    public FormFactory(IServiceProvider services)
    {
        _services = services;
    }

    /// <inheritdoc />
    public T Create<T>() where T : Form =>
        _services.GetRequiredService<T>();
}
