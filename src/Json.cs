using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Pritanex.Revit;

/// <summary>
/// JSON as plain values: Dictionary&lt;string, object&gt; for objects, List&lt;object&gt; for
/// arrays, string, number and bool. The helpers read a key of whatever they are given and fall back
/// to a default when it is missing or of another kind.
/// </summary>
public static class Json
{
    static readonly JavaScriptSerializer serializer = new() { MaxJsonLength = int.MaxValue };

    /// <summary>Empty or malformed text gives null.</summary>
    public static object? Read(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return Plain(serializer.DeserializeObject(text)); }
        catch (Exception) { return null; }
    }

    public static string Write(object? value) => serializer.Serialize(value);

    // The serializer gives arrays as object[]; they become lists all the way down.
    static object? Plain(object? v)
    {
        if (v is Dictionary<string, object> d)
        {
            foreach (var k in new List<string>(d.Keys)) d[k] = Plain(d[k])!;
            return d;
        }
        if (v is not object[] a) return v;
        var list = new List<object>(a.Length);
        foreach (var x in a) list.Add(Plain(x)!);
        return list;
    }

    public static Dictionary<string, object>? Obj(object? o) => o as Dictionary<string, object>;

    /// <summary>Never null: anything but a list gives an empty one.</summary>
    public static List<object> Arr(object? o) => o as List<object> ?? new List<object>();

    public static object? Get(object? o, string key)
        => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v : null;

    [return: NotNullIfNotNull(nameof(def))]
    public static string? Str(object? o, string key, string? def = "") => Get(o, key) switch
    {
        string s => s,
        null or IDictionary or IList or bool => def,
        var v => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    public static double Num(object? o, string key, double def)
        => Get(o, key) is int or long or decimal or double or float ? Convert.ToDouble(Get(o, key), CultureInfo.InvariantCulture) : def;

    public static bool Bool(object? o, string key) => Get(o, key) is true;
}
