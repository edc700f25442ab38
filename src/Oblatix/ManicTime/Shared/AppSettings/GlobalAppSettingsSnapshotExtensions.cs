using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class GlobalAppSettingsSnapshotExtensions
{
    /// <summary>
    /// A missing key or a JSON null gives default(T): null for strings and records, false for bool.
    /// </summary>
    public static T Get<T>(this IGlobalAppSettingsSnapshot snapshot, string key) =>
        snapshot.GetValue(key) is { Type: not JTokenType.Null } token ? token.ToObject<T>() : default;

    /// <summary>
    /// A relative dataDir resolves against the application folder and an absolute one is kept. A
    /// missing key throws, since GetFullPath rejects null.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) =>
        Path.GetFullPath(snapshot.Get<string>("dataDir"), AppContext.BaseDirectory);

    public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) =>
        Path.GetFullPath(snapshot.Get<string>("logsDir"), AppContext.BaseDirectory);

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DateTime?>("minActivityDate");

    /// <summary>
    /// "ManicTime" for the server's own accounts, "Windows" or "OpenIdConnect".
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("authenticationType");

    /// <summary>
    /// False when the key is absent.
    /// </summary>
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("multitenancyEnabled");

    public static string Url(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("url");
}
