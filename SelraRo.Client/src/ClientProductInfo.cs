/*
 * Exposes the client version, read once from the assembly's informational version, else its
 * assembly version.
 */
using System.Reflection;

namespace SelraRo.Client;

internal static class ClientProductInfo
{
    public static readonly string Version = ReadVersion();

    private static string ReadVersion()
    {
        var informational = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+', 2)[0];
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
    }
}
