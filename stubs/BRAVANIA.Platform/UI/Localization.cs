// Host stand-in for the UI localisation service; no translations ship, so Loc.T gives the fallback.
using System.Reflection;

namespace BRAVANIA.UI.Foundation.Localization;

/// <summary>Looks up localised text.</summary>
public static class Loc
{
    /// <summary>The text for <paramref name="key"/>; here always <paramref name="fallback"/>.</summary>
    public static string T(string key, string fallback) => fallback;
}

/// <summary>Registers plug-in localisation resources.</summary>
public interface ILocalizationService
{
    /// <summary>Registers the resources of <paramref name="assembly"/> under <paramref name="name"/>.</summary>
    void RegisterResourceProviders(string name, Assembly assembly);
}

/// <summary>Records what is registered.</summary>
public sealed class LocalizationService : ILocalizationService
{
    /// <summary>The registrations, in order.</summary>
    public List<(string Name, Assembly Assembly)> Registered { get; } = new();

    /// <inheritdoc />
    public void RegisterResourceProviders(string name, Assembly assembly) => Registered.Add((name, assembly));
}
