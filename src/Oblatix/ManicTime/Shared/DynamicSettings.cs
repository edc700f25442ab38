using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// One layer of settings: a JSON object whose values are found by dotted keys
/// ("automaticCategoryAssignment.apiKey").
/// </summary>
public class DynamicSettings
{
    public DynamicSettings(JObject root = null)
    {
        Root = root ?? new JObject();
    }

    public JObject Root { get; }

    /// <summary>
    /// Null when any part is missing or passes through a non-object: "a.b" on {"a":5} gives null.
    /// </summary>
    public JToken Get(string key)
    {
        JToken token = Root;
        foreach (var part in key.Split('.'))
            token = (token as JObject)?[part];
        return token;
    }

    /// <summary>
    /// Missing or non-object parents are replaced by new objects: Set("a.b", 1) on {"a":5} gives
    /// {"a":{"b":1}}.
    /// </summary>
    public void Set(string key, JToken value)
    {
        var parts = key.Split('.');
        var parent = Root;
        foreach (var part in parts[..^1])
        {
            if (parent[part] is not JObject child)
                parent[part] = child = new JObject();
            parent = child;
        }
        parent[parts[^1]] = value;
    }

    /// <summary>
    /// A missing key is a no-op.
    /// </summary>
    public void Delete(string key) => (Get(key)?.Parent as JProperty)?.Remove();

    /// <summary>
    /// Deep copy, so edits to the clone leave this layer unchanged.
    /// </summary>
    public DynamicSettings Clone() => new((JObject)Root.DeepClone());
}
