namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>
/// The home document: a list of links, each with a relation name and a target.
/// </summary>
public class V3HomeResource
{
    public V3Link[] Links { get; set; }
}

public class V3Link
{
    public string Rel { get; set; }
    public string Href { get; set; }

    public static V3Link Create(string rel, string href) => new() { Rel = rel, Href = href };
}
