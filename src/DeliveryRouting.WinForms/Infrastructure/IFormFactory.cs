using System.Windows.Forms;

namespace DeliveryRouting.WinForms.Infrastructure;

/// <summary>
/// Creates forms on demand.
/// </summary>
public interface IFormFactory
{
    /// <summary>
    /// Only Form-derived types are accepted, checked at compile time.
    /// </summary>
    T Create<T>() where T : Form;
}
