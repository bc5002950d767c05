using System.Data.Common;
using System.Reflection;

/// <summary>
/// Finds a provider's DbProviderFactory by invariant name: one named in the application's config
/// file (system.data/DbProviderFactories), else one registered, else the provider's own assembly
/// beside this one, as for packages referenced by the project.
/// </summary>
internal static class ProviderFactoryLocator
{
    internal static DbProviderFactory GetFactory(string providerName)
    {
        // The config file of the entry assembly, e.g. odatadb.dll.config; a missing file goes
        // straight to the assembly lookup.
        var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        return DatabaseConnector.LoadFactoryFromConfig(entryAssembly.Location + ".config", providerName);
    }
}
