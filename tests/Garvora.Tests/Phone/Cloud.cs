using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Garvora.Core.Config;

[assembly: AssemblyFixture(typeof(Garvora.Tests.Phone.Cloud))]

namespace Garvora.Tests.Phone;

/// <summary>
/// The cloud stand-in (stubs/CloudApi) as a process of its own on 127.0.0.1 with its demo seed, one
/// for the whole test run; the program under test reaches it through GARVORA_API_ROOT over https (the
/// development certificate .ci/hosts trusts), and it rings the program's call-host stand-in through
/// GARVORA_CALLHOST_PORT.
/// </summary>
public sealed class Cloud : IAsyncLifetime
{
    private Process? _process;

    public static string Root { get; private set; } = "";
    public static int CallHostPort { get; private set; }
    public static HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async ValueTask InitializeAsync()
    {
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "Garvora.sln"))) repo = Path.GetDirectoryName(repo)!;
        var config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        var dll = Path.Combine(repo, "stubs/CloudApi/bin", config, "net10.0/Garvora.Stubs.CloudApi.dll");
        CallHostPort = FreePort();
        var start = new ProcessStartInfo("dotnet", [dll, "--urls", "https://127.0.0.1:0;http://127.0.0.1:0"])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        start.Environment["GARVORA_CALLHOST_URL"] = $"http://127.0.0.1:{CallHostPort}";
        _process = Process.Start(start)!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        while (await _process.StandardOutput.ReadLineAsync() is { } line)
            if (line.StartsWith("garvora-cloud listening on ", StringComparison.Ordinal))
            {
                Root = line["garvora-cloud listening on ".Length..].Split(' ').First(u => u.StartsWith("https://", StringComparison.Ordinal));
                break;
            }
        if (Root.Length == 0) throw new InvalidOperationException("the cloud stand-in did not start");
        Environment.SetEnvironmentVariable(Brands.ApiRootVariable, Root);
        Environment.SetEnvironmentVariable("GARVORA_CALLHOST_PORT", CallHostPort.ToString());
    }

    public ValueTask DisposeAsync()
    {
        try { _process?.Kill(true); } catch (InvalidOperationException) { }
        _process?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Posts to one of the stand-in's /_stub/ controls and returns its JSON answer.</summary>
    public static async Task<JsonNode?> StubAsync(string control, object? body = null)
    {
        using var r = await Http.PostAsJsonAsync(Root + "/_stub/" + control, body ?? new { });
        var text = await r.Content.ReadAsStringAsync();
        if (!r.IsSuccessStatusCode) throw new HttpRequestException($"{control}: {(int)r.StatusCode} {text}", null, r.StatusCode);
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    /// <summary>This person's id token from the stand-in's sign-in, for calling its API as their phone does.</summary>
    public static async Task<string> TokenAsync(string email, string password)
    {
        using var signIn = await Http.PostAsJsonAsync(Root + "/v1/auth/sign-in", new { email, password });
        return (await signIn.Content.ReadFromJsonAsync<JsonObject>())!["idToken"]!.GetValue<string>();
    }

    private static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }
}
