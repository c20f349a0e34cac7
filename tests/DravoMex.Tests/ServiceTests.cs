using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace DravoMex.Tests;

/// <summary>Arranca el DravoMex.dll compilado como el arranque de Linux del README.</summary>
public sealed class ServiceFixture : IDisposable
{
    public int Port { get; }
    public HttpClient Http { get; } = new();
    private readonly Process _process;

    public ServiceFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Http.BaseAddress = new Uri($"http://127.0.0.1:{Port}/");

        var bin = AppContext.BaseDirectory;
        var root = bin[..bin.LastIndexOf("tests", StringComparison.Ordinal)];
        var dll = Path.Combine(bin.Replace(Path.Combine("tests", "DravoMex.Tests"), "src"), "DravoMex.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet",
            ["exec", "--runtimeconfig", "stubs/DravoMex.runtimeconfig.json", dll,
             $"--AppSettings:Port={Port}", "--AppSettings:DefaultPrinter=Tickets"]) { WorkingDirectory = root })!;

        for (var i = 0; ; i++)
        {
            try { Http.GetAsync("").Result.Dispose(); return; }
            catch when (i < 100) { Thread.Sleep(200); }
            catch { Dispose(); throw; }
        }
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }
}

public class ServiceTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private readonly HttpClient _http = service.Http;

    [Fact]
    public async Task Status_answers_ok_with_its_port()
    {
        var root = JsonDocument.Parse(await _http.GetStringAsync("")).RootElement;
        Assert.Equal("ok", root.GetProperty("status").GetString());
        Assert.Equal(service.Port, root.GetProperty("port").GetInt32());
    }
}
