namespace Interchanger.Windows;

/// <summary>
/// The online service (updates and support). Each value can be pointed elsewhere, e.g. at the
/// stand-in service on this machine, with an environment setting.
/// </summary>
internal static class WindowsServiceConstants
{
    internal const string ServiceURLVariable = "INTERCHANGER_SERVICE_URL";
    internal const string AnonKeyVariable = "INTERCHANGER_SERVICE_ANON_KEY";

    internal static string SupabaseURL() =>
        (Environment.GetEnvironmentVariable(ServiceURLVariable) is { Length: > 0 } url ? url : "https://service.interchanger.example")
            .TrimEnd('/');

    internal static string SupabaseAnonKey() =>
        Environment.GetEnvironmentVariable(AnonKeyVariable) is { Length: > 0 } key ? key : "interchanger-public-anon-key";
}
