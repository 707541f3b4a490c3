using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pritanex.Revit.Tests;

/// <summary>Every test class runs in this collection: the settings folder is the tests' own from the first test on.</summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

public sealed class ServiceFixture : IDisposable
{
    public ServiceFixture() => Harness.Service();
    public void Dispose() => Harness.Stop();
}

/// <summary>
/// What the tests share: a settings folder of their own, models written to temp files and opened
/// through the Revit stand-in, the panel's private parts, and the service replacement on a free port.
/// </summary>
static class Harness
{
    public static readonly string Repo, Temp = Path.Combine(Path.GetTempPath(), "pritanex-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    static Harness()
    {
        Repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(Repo, "stubs"))) Repo = Path.GetDirectoryName(Repo)!;
        Directory.CreateDirectory(Temp);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
        // Awaits in the panel then go on without a message loop, as the tests drive it directly.
        WindowsFormsSynchronizationContext.AutoInstall = false;
    }

    /// <summary>Writes a model in the stand-in's JSON format (single quotes allowed) and opens it.</summary>
    public static Document Model(string json, string? link = null)
    {
        string dir = Path.Combine(Temp, Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        if (link != null) File.WriteAllText(Path.Combine(dir, "link.json"), link.Replace('\'', '"'));
        File.WriteAllText(Path.Combine(dir, "model.json"), json.Replace('\'', '"'));
        return new Application().OpenDocumentFile(Path.Combine(dir, "model.json"));
    }

    public static Document Sample() => new Application().OpenDocumentFile(Path.Combine(Repo, "stubs", "Revit", "sample", "house.json"));

    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    public static object? Call(object o, string name, params object[] args)
        => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args);

    public static Task Run(object o, string name, params object[] args) => (Task)Call(o, name, args)!;

    public static PanelForm Panel(Document doc)
    {
        var form = new PanelForm(doc, doc.ActiveView);
        form.Show();
        return form;
    }

    // ---- the service replacement --------------------------------------------------------------

    static Process? server;

    /// <summary>Starts the service replacement once, with links that expire after 3 seconds, and points Api at it.</summary>
    public static void Service()
    {
        if (server != null) { Api.Base = Base; return; }
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Base = "http://127.0.0.1:" + port;
        string dll = Directory.GetFiles(Path.Combine(Repo, "stubs", "server", "bin"), "Server.dll", SearchOption.AllDirectories).First();
        var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Base}") { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["LINK_SECONDS"] = "3";
        server = Process.Start(start)!;
        Api.Base = Base;
        for (int i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { System.Threading.Thread.Sleep(200); }
        }
        throw new InvalidOperationException("the service replacement did not start");
    }

    public static string Base = "";

    public static void Stop() { try { server?.Kill(); } catch (InvalidOperationException) { } }

    /// <summary>The user's part of a device link: approving the code on the link's page.</summary>
    public static void Approve(string code)
    {
        using var web = new WebClient();
        web.UploadValues(Base + "/link", new System.Collections.Specialized.NameValueCollection { ["code"] = code });
    }

    /// <summary>Signs the panel in as a user does: Connect, approve on the page, the next poll.</summary>
    public static async Task SignIn(PanelForm form)
    {
        Service();
        await Run(form, "Connect");
        Approve(Field<Label>(form, "code").Text);
        await Run(form, "PollLink");
    }

    public static string Note(PanelForm form) => Field<Label>(form, "note").Text;

    /// <summary>The JSON chunk of a GLB file and its binary chunk.</summary>
    public static (Dictionary<string, object> gltf, byte[] bin) Glb(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        Assert.Equal("glTF", System.Text.Encoding.ASCII.GetString(b, 0, 4));
        Assert.Equal(2u, BitConverter.ToUInt32(b, 4));
        Assert.Equal((uint)b.Length, BitConverter.ToUInt32(b, 8));
        int jsonLength = BitConverter.ToInt32(b, 12);
        Assert.Equal(0, jsonLength % 4);
        var gltf = Json.Obj(Json.Read(System.Text.Encoding.UTF8.GetString(b, 20, jsonLength)))!;
        int at = 20 + jsonLength;
        return (gltf, b.Skip(at + 8).Take(BitConverter.ToInt32(b, at)).ToArray());
    }

    /// <summary>The values of an accessor: floats, or uint for indices.</summary>
    public static T[] Values<T>(Dictionary<string, object> gltf, byte[] bin, int accessor)
    {
        var acc = Json.Arr(gltf["accessors"])[accessor];
        var view = Json.Arr(gltf["bufferViews"])[(int)Json.Num(acc, "bufferView", 0)];
        int n = (int)Json.Num(acc, "count", 0) * (Json.Str(acc, "type") == "VEC2" ? 2 : Json.Str(acc, "type") == "VEC3" ? 3 : 1);
        var values = new T[n];
        Buffer.BlockCopy(bin, (int)Json.Num(view, "byteOffset", 0), values, 0, n * 4);
        return values;
    }
}
