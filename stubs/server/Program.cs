// Working replacement of the vr-tecture service for local runs and tests: one account, state in memory. Not the real service.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

// Serves a device-link sign-in, tour publishing and tour viewing over HTTP, with all state in
// memory behind one lock and lost on exit. POST /api/link issues a short code and a secret device
// id that live LINK_SECONDS (default 600). The /link page shows the code and approves it, after
// which polling /api/link/poll with the device id removes the link and returns a bearer token for
// the single fixed account. Token-guarded routes list tours, return the catalog read once from
// catalog.json, and take multipart publishes whose model must carry a binary glTF 2 header whose
// length field equals the upload size. A publish creates tour, space and style with ids from one
// shared counter, or overwrites an existing style, and the /t pages and .glb downloads need no
// token.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 100 << 20);
var app = builder.Build();
object gate = new();
var links = new List<Link>();
var tokens = new HashSet<string>();
var tours = new List<Tour>();
int n = 0;
int life = int.TryParse(Environment.GetEnvironmentVariable("LINK_SECONDS"), out var ls) && ls > 0 ? ls : 600;
var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")))!;
const string Name = "Shirin Rahimi", Abc = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

JsonObject Account() => new() { ["name"] = Name, ["email"] = "shirin@studio.example", ["plan"] = "pro", ["lang"] = "en" };
JsonObject Named(string id, string title) => new() { ["id"] = id, ["title"] = title };
string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
string H(string? s) => WebUtility.HtmlEncode(s ?? "");
string Secret() => RandomNumberGenerator.GetHexString(48, true);
string? S(JsonObject? o, string k) => o?[k] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
IResult Ok(params (string k, JsonNode? v)[] kv)
{
    var o = new JsonObject { ["ok"] = true };
    foreach (var (k, v) in kv) o[k] = v;
    return Results.Json(o);
}
IResult Err(string c) => Results.Json(new JsonObject { ["ok"] = false, ["code"] = c }, statusCode: c switch
    { "token" => 401, "link_expired" => 410, "link_unknown" or "not_found" => 404, "bad_file" => 415, _ => 400 });
IResult Page(string title, string body, int status = 200) => Results.Content(
    $"<!doctype html><html><head><meta charset=utf-8><title>{H(title)} - vr-tecture</title></head>" +
    $"<body style=\"font-family:sans-serif;max-width:40em;margin:2em auto\">{body}</body></html>", "text/html; charset=utf-8", null, status);
async Task<JsonObject?> Body(HttpRequest r)
{
    try { return JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()) as JsonObject; } catch { return null; }
}
string? Tok(HttpRequest r)
{
    var a = r.Headers.Authorization.ToString();
    var t = a.StartsWith("Bearer ") ? a[7..].Trim() : "";
    lock (gate) return tokens.Contains(t) ? t : null;
}
Link? Find(string? code)
{
    code = code?.Trim().ToUpperInvariant();
    lock (gate) return links.Find(l => l.Code == code && l.Until > DateTime.UtcNow);
}
JsonObject TourJson(Tour t, HttpRequest r)
{
    var o = Named(t.Id, t.Title);
    o["share"] = $"{Base(r)}/t/{t.Id}";
    o["spaces"] = new JsonArray(t.Spaces.Select(s =>
    {
        var x = Named(s.Id, s.Title);
        x["styles"] = new JsonArray(s.Styles.Select(y => Named(y.Id, y.Title)).ToArray());
        return x;
    }).ToArray());
    return o;
}

app.MapPost("/api/link", async (HttpRequest r) =>
{
    var machine = S(await Body(r), "machine");
    if (machine == null) return Err("bad_request");
    var l = new Link(RandomNumberGenerator.GetString(Abc, 3) + "-" + RandomNumberGenerator.GetString(Abc, 3), Secret(), machine, DateTime.UtcNow.AddSeconds(life));
    lock (gate) links.Add(l);
    return Ok(("code", l.Code), ("device", l.Device), ("url", $"{Base(r)}/link?code={l.Code}"), ("expires", life), ("interval", 2));
});

app.MapGet("/link", (string? code) => Find(code) is { } l
    ? Page("Approve", $"<h1>Connect Revit</h1><p>Check that this code matches the one shown in Revit:</p><p style=\"font-size:2em\"><b>{H(l.Code)}</b></p>" +
        $"<p>Computer: {H(l.Machine)}<br>Account: {H(Name)}</p><form method=post action=/link>" +
        $"<input type=hidden name=code value=\"{H(l.Code)}\"><button>Approve</button></form>")
    : Page("Unknown link", "<p>This code is unknown or has expired. Start again from Revit.</p>", 404));

app.MapPost("/link", async (HttpRequest r) =>
{
    var l = r.HasFormContentType ? Find((await r.ReadFormAsync())["code"]) : null;
    if (l == null) return Page("Unknown link", "<p>This code is unknown or has expired. Start again from Revit.</p>", 404);
    lock (gate) l.Approved = true;
    return Page("Approved", "<h1>Approved — you can return to Revit</h1>");
});

app.MapPost("/api/link/poll", async (HttpRequest r) =>
{
    var d = S(await Body(r), "device");
    if (d == null) return Err("bad_request");
    lock (gate)
    {
        var l = links.Find(x => x.Device == d);
        if (l == null) return Err("link_unknown");
        if (!l.Approved) return l.Until < DateTime.UtcNow ? Err("link_expired") : Ok();
        links.Remove(l);
        var t = Secret();
        tokens.Add(t);
        return Ok(("token", t), ("account", Account()));
    }
});

app.MapPost("/api/signout", (HttpRequest r) =>
{
    if (Tok(r) is not { } t) return Err("token");
    lock (gate) tokens.Remove(t);
    return Ok();
});

app.MapGet("/api/tours", (HttpRequest r) =>
{
    if (Tok(r) == null) return Err("token");
    lock (gate) return Ok(("account", Account()), ("tours", new JsonArray(tours.Select(t => TourJson(t, r)).ToArray())));
});

app.MapPost("/api/publish", async (HttpRequest r) =>
{
    if (Tok(r) == null) return Err("token");
    if (!r.HasFormContentType) return Err("bad_request");
    IFormCollection f;
    JsonObject? q;
    try { f = await r.ReadFormAsync(); q = JsonNode.Parse(f["body"].ToString()) as JsonObject; } catch { return Err("bad_request"); }
    var m = f.Files["model"];
    if (q == null || m == null || q["finishes"] is JsonValue or JsonArray || q["stops"] is JsonValue or JsonObject) return Err("bad_request");
    var ms = new MemoryStream();
    await m.CopyToAsync(ms);
    var g = ms.ToArray();
    if (g.Length < 12 || Encoding.ASCII.GetString(g, 0, 4) != "glTF" || BitConverter.ToUInt32(g, 4) != 2 || BitConverter.ToUInt32(g, 8) != g.Length)
        return Err("bad_file");
    // New tour: no "tour" key. A new space always takes a new style.
    var tid = S(q, "tour");
    var sid = q["tour"] == null ? "+" : S(q, "space");
    var yid = sid == "+" ? "+" : S(q, "style");
    if (q["tour"] != null && tid == null || sid == null || yid == null) return Err("bad_request");
    bool Blank(string k) => string.IsNullOrWhiteSpace(S(q, k));
    lock (gate)
    {
        var t = tid == null ? null : tours.Find(x => x.Id == tid);
        var s = sid == "+" ? null : t?.Spaces.Find(x => x.Id == sid);
        var y = yid == "+" ? null : s?.Styles.Find(x => x.Id == yid);
        if (tid != null && t == null || sid != "+" && s == null || yid != "+" && y == null) return Err("not_found");
        if (t == null && Blank("title")) return Err("bad_request");
        // A blank space or style name takes a numbered default.
        string Title(string k, string def) => Blank(k) ? def : S(q, k)!.Trim();
        if (t == null) tours.Add(t = new("t" + ++n, S(q, "title")!.Trim()));
        if (s == null) t.Spaces.Add(s = new("s" + ++n, Title("space_title", "Space " + (t.Spaces.Count + 1))));
        if (y == null) s.Styles.Add(y = new("y" + ++n, Title("style_title", "Style " + (s.Styles.Count + 1))));
        y.Glb = g;
        y.Finishes = q["finishes"]?.DeepClone();
        y.Start = q["start"]?.DeepClone();
        y.Stops = q["stops"]?.DeepClone() as JsonArray;
        var to = Named(t.Id, t.Title);
        to["share"] = $"{Base(r)}/t/{t.Id}";
        return Ok(("tour", to), ("space", Named(s.Id, s.Title)), ("style", Named(y.Id, y.Title)));
    }
});

app.MapGet("/t/{id}", (string id) =>
{
    lock (gate)
    {
        var t = tours.Find(x => x.Id == id);
        if (t == null) return Page("Not found", "<p>There is no such tour.</p>", 404);
        var b = new StringBuilder($"<h1>{H(t.Title)}</h1>");
        foreach (var s in t.Spaces)
        {
            b.Append($"<h2>{H(s.Title)}</h2><ul>");
            foreach (var y in s.Styles)
                b.Append($"<li><a href=\"/t/{H(t.Id)}/{H(y.Id)}.glb\">{H(y.Title)}</a> ({y.Stops?.Count ?? 0} stops)</li>");
            b.Append("</ul>");
        }
        return Page(t.Title, b.ToString());
    }
});

app.MapGet("/t/{id}/{sid}.glb", (string id, string sid) =>
{
    lock (gate)
    {
        var y = tours.Find(x => x.Id == id)?.Spaces.SelectMany(s => s.Styles).FirstOrDefault(x => x.Id == sid);
        return y == null ? Results.NotFound() : Results.Bytes(y.Glb, "model/gltf-binary");
    }
});

app.MapGet("/api/catalog", (HttpRequest r) => Tok(r) == null ? Err("token") : Ok(("materials", catalog.DeepClone())));

app.Run();

record Link(string Code, string Device, string Machine, DateTime Until) { public bool Approved; }
record Tour(string Id, string Title) { public List<Space> Spaces = new(); }
record Space(string Id, string Title) { public List<Style> Styles = new(); }
record Style(string Id, string Title) { public byte[] Glb = []; public JsonNode? Finishes, Start; public JsonArray? Stops; }
