/*
 * JSON body of token endpoint replies. Null properties are omitted, so RopcgMiddleware's success
 * reply shows only "token" and its failures only "error".
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgResponse
{
    [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
    public string? Token { get; set; }

    [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
    public string? Error { get; set; }

    [JsonProperty("error_description", NullValueHandling = NullValueHandling.Ignore)]
    public string? ErrorDescription { get; set; }
}
