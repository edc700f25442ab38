using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings file of the tracker clients, kept under "deployment"; values not named here are
/// kept as they are.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto Server { get; set; }

    public string _override { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; }
}

/// <summary>
/// The server the clients send to; Password is stored encrypted.
/// </summary>
public class ClientSettingsServerDto
{
    public string Url { get; set; }

    public string Password { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; }
}

[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Invalid,
    MatchesUser,
    Locked
}

public static class DeploymentFileDtoHelper
{
    /// <summary>
    /// Hides the stored client password, or, without hidePassword, decrypts it for reading.
    /// </summary>
    public static void Prepare(DeploymentFileDto content, bool hidePassword)
    {
        if (content?.Server?.Password is not { } password)
            return;
        content.Server.Password = hidePassword ? null : TripleDesKeyring.DecryptString(password);
    }
}

public static class DeploymentSettingsExtensions
{
    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) => settings.Get<DeploymentFileDto>("deployment");
}
