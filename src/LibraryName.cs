using System.Collections.Generic;

namespace Pritanex.Revit;

/// <summary>
/// Names of project materials that come from the vr-tecture library: the label followed by the
/// library id in square brackets, for example "Oak floor [oak-01]".
/// </summary>
public static class LibraryName
{
    public static string Make(string label, string id) => label + " [" + id + "]";

    /// <summary>The id inside a trailing "[...]", when ids is null or holds it; otherwise null.</summary>
    public static string? IdOf(string name, ICollection<string>? ids)
    {
        if (string.IsNullOrEmpty(name) || !name.EndsWith("]")) return null;
        int at = name.LastIndexOf('[');
        if (at < 0) return null;
        string id = name.Substring(at + 1, name.Length - at - 2);
        return id.Length > 0 && (ids == null || ids.Contains(id)) ? id : null;
    }
}
