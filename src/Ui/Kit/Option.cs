using System.Collections.Generic;

namespace Jalnolor.Ui.Kit;

/// <summary>
/// <para>The one thing every picker offers. <see cref="Label"/> is what the
/// player sees and may change with their culture, <see cref="Id"/> is what is
/// stored and must not because of it.</para>
/// </summary>
internal sealed class Option
{
    internal string Id;
    internal string Label;
    internal string Section;

    /// <summary>
    /// <para>The prefab whose game icon stands in front of the label; null or
    /// empty draws none.</para>
    /// </summary>
    internal string Icon;

    /// <summary>
    /// <para>A line in the right-hand column saying what the option is, read
    /// before it is picked. Null or empty draws nothing.</para>
    /// </summary>
    internal string Detail;

    /// <summary>
    /// <para>What the caller knows about the option but does not show as text,
    /// by facet name, so the picker can narrow its list by them.</para>
    /// <para>A map rather than booleans, because what separates the options is
    /// not a fixed number of things: adding a facet must not touch the choice
    /// behind it.</para>
    /// </summary>
    internal Dictionary<string, List<string>> Facets;

    /// <summary>Tagging the option with nothing is ignored; neither meant nor
    /// an error.</summary>
    internal Option Tag(string facet, string value)
    {
        // An untagged option keeps Facets null rather than an empty map.
        if (string.IsNullOrEmpty(facet) || string.IsNullOrEmpty(value)) return this;

        // Facet names are matched ordinally, so case counts.
        Facets ??= new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
        if (!Facets.TryGetValue(facet, out List<string> values))
            Facets[facet] = values = new List<string>();
        // A value tagged twice is kept once, so a facet count never counts one option twice.
        if (!values.Contains(value)) values.Add(value);
        // Returning this lets tags chain: new Option(id, label).Tag("Biome",
        // "Meadows").Tag("Tier", "1").
        return this;
    }

    /// <summary>Null when the option carries no such fact.</summary>
    internal System.Collections.Generic.IList<string> ValuesOf(string facet)
        => Facets is not null && Facets.TryGetValue(facet, out List<string> values) ? values : null;
    /// <summary>
    /// <para>True is a real choice; False is a row that exists so the player
    /// can read what they could have chosen: greyed, showing, but not
    /// pickable.</para>
    /// </summary>
    internal bool Enabled = true;

    /// <summary><paramref name="icon"/> and <paramref name="detail"/> stay
    /// null to say nothing.</summary>
    internal Option(string id, string label, string section = null,
        string icon = null, string detail = null)
    {
        // Nothing is checked here; a null or empty Id is left out when everything shown is picked.
        Id = id;
        Label = label;
        Section = section;
        Icon = icon;
        Detail = detail;
    }
}
