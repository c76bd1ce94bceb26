namespace ValneTra.Config;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One typed entry in an option list: a value, a label, optionally a description, and tags.
/// Purely data, it needs no UI references.
/// </summary>
public sealed class Option
{
    public string Key { get; }

    public string Label { get; }

    public string Description { get; set; }

    public List<string> Tags { get; } = new();

    public Option(string key, string label = null, string description = null, params string[] tags)
    {
        Key = key ?? "";
        // An empty or missing label falls back to the key, so every option has something to show.
        Label = string.IsNullOrEmpty(label) ? Key : label;
        Description = description;
        if (tags != null)
        {
            // Null and empty tags are dropped.
            Tags.AddRange(tags.Where(t => !string.IsNullOrEmpty(t)));
        }
    }
}
