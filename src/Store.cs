using System;
using System.Collections.Generic;
using System.IO;

namespace Pritanex.Revit;

/// <summary>A settings or sign-in write that could not be saved.</summary>
public class StoreException : Exception
{
    public StoreException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// What the add-in keeps between sessions, in one settings file under the user's application-data
/// folder: the settings, the token and the account. The cache folder lies beside it.
/// </summary>
public static class Store
{
    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pritanex");
    static string FilePath => Path.Combine(Folder, "settings.json");

    // A missing or unreadable file reads as empty, so the add-in starts signed out with defaults.
    static Dictionary<string, object> Load()
    {
        try { return Json.Obj(Json.Read(File.ReadAllText(FilePath))) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(); }
    }

    static void Save(Dictionary<string, object> all)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, Json.Write(all));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new StoreException("could not write " + FilePath, e); }
    }

    public static string Setting(string key, string def) => Json.Str(Json.Get(Load(), "settings"), key, def);

    public static void SetSetting(string key, string value)
    {
        var all = Load();
        var settings = Json.Obj(Json.Get(all, "settings")) ?? new();
        settings[key] = value;
        all["settings"] = settings;
        Save(all);
    }

    public static string? Token => Json.Str(Load(), "token", null);

    public static Dictionary<string, object>? Account => Json.Obj(Json.Get(Load(), "account"));

    public static void SignIn(string token, object? account)
    {
        var all = Load();
        all["token"] = token;
        if (account != null) all["account"] = account; else all.Remove("account");
        Save(all);
    }

    public static void SignOut()
    {
        var all = Load();
        all.Remove("token");
        all.Remove("account");
        Save(all);
    }

    /// <summary>A path in the cache folder, which is created when missing.</summary>
    public static string Cache(string name)
    {
        string dir = Path.Combine(Folder, "cache");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }
}
