using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeliveryRouting.WinForms.Infrastructure;

/// <summary>
/// Loads and saves <see cref="UserSettings"/>.
/// </summary>
public interface IUserSettingsStore
{
    UserSettings Load();
    /// <summary>
    /// Save takes the whole settings object, not single changed values.
    /// </summary>
    void Save(UserSettings settings);
}
