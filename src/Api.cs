using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Pritanex.Revit;

/// <summary>
/// The vr-tecture service. Every call answers the service's JSON object; when no answer comes, it
/// is {ok:false, code:"network"}.
/// </summary>
public static class Api
{
    /// <summary>The host program, such as "Revit 2025"; the command sets it.</summary>
    public static string Host = "Revit";

    /// <summary>The service's address, without a trailing slash. PRITANEX_API points it elsewhere.</summary>
    public static string Base = (Environment.GetEnvironmentVariable("PRITANEX_API") ?? "https://vr-tecture.example").TrimEnd('/');

    static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static Task<Dictionary<string, object>> LinkStart(string machine, string lang)
        => Send(HttpMethod.Post, "/api/link", Body(new() { ["machine"] = machine, ["lang"] = lang }), null);

    public static Task<Dictionary<string, object>> LinkPoll(string device)
        => Send(HttpMethod.Post, "/api/link/poll", Body(new() { ["device"] = device }), null);

    /// <summary>Ends the given token at the service, or the stored one.</summary>
    public static Task<Dictionary<string, object>> SignOut(string? token = null)
        => Send(HttpMethod.Post, "/api/signout", Body(new()), token ?? Store.Token);

    public static Task<Dictionary<string, object>> Tours() => Send(HttpMethod.Get, "/api/tours", null, Store.Token);

    public static Task<Dictionary<string, object>> Catalog() => Send(HttpMethod.Get, "/api/catalog", null, Store.Token);

    /// <summary>One multipart upload: the model file as "model" and the publish body as "body".</summary>
    public static Task<Dictionary<string, object>> UploadAndPublish(string path, string fileName, Dictionary<string, object> body)
    {
        var model = new ByteArrayContent(File.ReadAllBytes(path));
        model.Headers.ContentType = new MediaTypeHeaderValue("model/gltf-binary");
        var form = new MultipartFormDataContent { { model, "model", fileName }, { Body(body), "body" } };
        return Send(HttpMethod.Post, "/api/publish", form, Store.Token);
    }

    static StringContent Body(Dictionary<string, object> body) => new(Json.Write(body), Encoding.UTF8, "application/json");

    static async Task<Dictionary<string, object>> Send(HttpMethod method, string path, HttpContent? content, string? token)
    {
        try
        {
            using var req = new HttpRequestMessage(method, Base + path) { Content = content };
            if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await http.SendAsync(req);
            var answer = Json.Obj(Json.Read(await res.Content.ReadAsStringAsync()));
            if (answer != null) return answer;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) { }
        return new() { ["ok"] = false, ["code"] = "network" };
    }
}
