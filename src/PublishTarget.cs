using System.Collections.Generic;

namespace Pritanex.Revit;

/// <summary>Where a publish goes, as chosen in the panel, and the body the service receives.</summary>
public class PublishTarget
{
    public bool Existing, UseStart, UseStops;
    public string Title = "", Tour = "", Space = "", Style = "", SpaceTitle = "", StyleTitle = "";

    public Dictionary<string, object> Body(string lang, Dictionary<string, string> finishes,
        Dictionary<string, object>? start, List<object> stops, string untitled)
    {
        var body = new Dictionary<string, object> { ["lang"] = lang, ["finishes"] = finishes };
        if (!Existing)
        {
            body["title"] = string.IsNullOrWhiteSpace(Title) ? untitled : Title.Trim();
            body["space_title"] = SpaceTitle.Trim();
            body["style_title"] = StyleTitle.Trim();
        }
        else
        {
            // A new space has no styles yet, so it always takes a new style.
            bool newSpace = Space == "+", newStyle = newSpace || Style == "+";
            body["tour"] = Tour;
            body["space"] = Space;
            body["style"] = newStyle ? "+" : Style;
            if (newSpace) body["space_title"] = SpaceTitle.Trim();
            if (newStyle) body["style_title"] = StyleTitle.Trim();
        }
        if (UseStart && start != null) body["start"] = start;
        if (UseStops) body["stops"] = stops;
        return body;
    }
}
