/*
 * Starts the built service as a child process on a free loopback port, waits until it answers,
 * then checks its HTTP routes, WebSocket actions and a raw TCP disconnect against that one
 * process. xUnit builds a single ServiceFixture for the whole ServiceTests class and disposes it
 * afterwards, so all tests share the port, the HttpClient and the process. The expected print
 * errors are those of a non-Windows host, where RAW printing is refused.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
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
        // Binding to port 0 lets the OS pick a free port, and stopping the listener frees it so
        // the child can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Http.BaseAddress = new Uri($"http://127.0.0.1:{Port}/");

        var bin = AppContext.BaseDirectory;
        // Cuts the output path at "tests" to get the repository root, e.g.
        // "/repo/tests/DravoMex.Tests/bin/Debug/" gives "/repo/", so the relative stubs
        // runtimeconfig path resolves from the working directory.
        var root = bin[..bin.LastIndexOf("tests", StringComparison.Ordinal)];
        // The same example maps to "/repo/src/bin/Debug/DravoMex.dll", so the service must be
        // built with the same configuration layout as the tests.
        var dll = Path.Combine(bin.Replace(Path.Combine("tests", "DravoMex.Tests"), "src"), "DravoMex.dll");
        // The command-line switches override AppSettings, which is why the tests can expect this
        // port in the status reply and "Tickets" as the default printer.
        _process = Process.Start(new ProcessStartInfo("dotnet",
            ["exec", "--runtimeconfig", "stubs/DravoMex.runtimeconfig.json", dll,
             $"--AppSettings:Port={Port}", "--AppSettings:DefaultPrinter=Tickets"]) { WorkingDirectory = root })!;

        // Polls every 200 ms; the filter allows attempts 0 to 100, so after about 20 seconds the
        // last failure kills the child and rethrows, failing the fixture.
        for (var i = 0; ; i++)
        {
            // The constructor cannot await, so it blocks on Result; any response, whatever its
            // status, counts as ready.
            try { Http.GetAsync("").Result.Dispose(); return; }
            catch when (i < 100) { Thread.Sleep(200); }
            catch { Dispose(); throw; }
        }
    }

    public void Dispose()
    {
        // Kills the whole process tree, so nothing started by the dotnet host stays on the port.
        _process.Kill(true);
        _process.WaitForExit();
    }
}

public class ServiceTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private readonly HttpClient _http = service.Http;

    /// <summary>
    /// The explicit media type matters: plain StringContent sends text/plain, which print refuses.
    /// </summary>
    private static StringContent Json(string body) => new(body, Encoding.UTF8, "application/json");

    private static async Task<JsonElement> Body(HttpResponseMessage resp) =>
        JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task Status_answers_ok_with_its_port()
    {
        var root = await Body(await _http.GetAsync(""));
        Assert.Equal("ok", root.GetProperty("status").GetString());
        Assert.Equal(service.Port, root.GetProperty("port").GetInt32());
    }

    [Fact]
    public async Task Browser_gets_the_test_page()
    {
        var req = new HttpRequestMessage(HttpMethod.Get, "");
        // Asking for HTML on the root path gets the test page instead of the JSON status.
        req.Headers.Accept.ParseAdd("text/html");
        var resp = await _http.SendAsync(req);
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        Assert.Equal("text/html", resp.Content.Headers.ContentType?.MediaType);
        Assert.Contains("DravoMex - Prueba", await resp.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Printers_lists_an_array()
    {
        var resp = await _http.GetAsync("printers");
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        Assert.Equal(JsonValueKind.Array, (await Body(resp)).GetProperty("printers").ValueKind);
    }

    [Fact]
    public async Task Print_reaches_the_printer_and_refuses_bad_bodies()
    {
        // A well-formed body gets as far as printing and fails with 500 because RAW printing needs
        // Windows.
        var resp = await _http.PostAsync("print", Json("""{"lines":["Ticket 1","Total 10"]}"""));
        Assert.Equal(HttpStatusCode.InternalServerError, resp.StatusCode);
        Assert.Equal("RAW printing solo está disponible en Windows.", (await Body(resp)).GetProperty("error").GetString());

        resp = await _http.PostAsync("print", new StringContent("""{"lines":["a"]}"""));
        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
        Assert.Equal("Content-Type: application/json requerido", (await Body(resp)).GetProperty("error").GetString());

        // A body naming only a printer has none of raw, lines or content.
        resp = await _http.PostAsync("print", Json("""{"printer":"Tickets"}"""));
        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
        Assert.Equal("Se requiere 'raw' (base64), 'lines' (array) o 'content' (string)", (await Body(resp)).GetProperty("error").GetString());

        // Una tablet que se desconecta a mitad del envío no tumba el servicio
        using (var client = new TcpClient("127.0.0.1", service.Port))
        {
            // Content-Length promises 100 bytes but far fewer are sent, so the server is left
            // waiting for the rest of the body.
            client.GetStream().Write(Encoding.ASCII.GetBytes(
                "POST /print HTTP/1.1\r\nHost: x\r\nContent-Type: application/json\r\nContent-Length: 100\r\n\r\n{\"lines\":"));
            await Task.Delay(300);
            // A zero linger timeout makes the close send a reset instead of a normal shutdown,
            // simulating a dropped connection.
            client.LingerState = new LingerOption(true, 0);
        }
        await Task.Delay(300);
        // The service must still answer after the reset.
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync("")).StatusCode);

        // El ticket va en PC850, la tabla que se elige tras ESC @, y no en UTF-8
        var escPos = (byte[])typeof(Worker).GetMethod("BuildEscPos", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, ["Año"])!;
        // Expected bytes are ESC @ (1B 40), ESC t 2 selecting the code table, then 'A', 0xA4 for ñ
        // in PC850, 'o' and LF; only the first nine bytes are compared.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 0x02, (byte)'A', 0xA4, (byte)'o', 0x0A }, escPos[..9]);
    }

    [Fact]
    public async Task Print_html_is_accepted_for_the_default_printer()
    {
        // Without a printer in the body the reply names the DefaultPrinter given at launch, with
        // status 202.
        var resp = await _http.PostAsync("print-html", Json("""{"html":"<p>Ticket</p>"}"""));
        Assert.Equal(HttpStatusCode.Accepted, resp.StatusCode);
        var root = await Body(resp);
        Assert.True(root.GetProperty("ok").GetBoolean());
        Assert.True(root.GetProperty("accepted").GetBoolean());
        Assert.Equal("Tickets", root.GetProperty("printer").GetString());

        resp = await _http.PostAsync("print-html", Json("""{"printer":"Tickets"}"""));
        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
        Assert.Equal("Se requiere 'html' (string).", (await Body(resp)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task WebSocket_answers_each_action()
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{service.Port}/ws"), CancellationToken.None);
        // Sends one text frame and parses just the bytes of a single receive into a 4096-byte
        // buffer, so each reply must arrive in one read.
        async Task<JsonElement> Send(string json)
        {
            await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
            var buffer = new byte[4096];
            var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            return JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
        }

        Assert.Equal(JsonValueKind.Array, (await Send("""{"action":"printers"}""")).GetProperty("printers").ValueKind);

        var noLines = await Send("""{"action":"print"}""");
        Assert.False(noLines.GetProperty("ok").GetBoolean());
        Assert.Equal("Se requiere 'lines' (array)", noLines.GetProperty("error").GetString());

        // With lines present the WebSocket path meets the same Windows-only printing error as
        // HTTP.
        Assert.Equal("RAW printing solo está disponible en Windows.",
            (await Send("""{"action":"print","lines":["Ticket 1"]}""")).GetProperty("error").GetString());
        Assert.Equal("Acción no válida. Use action: 'printers' o 'print'",
            (await Send("""{"action":"cut"}""")).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Browsers_get_cors_and_the_list_of_routes()
    {
        // A preflight OPTIONS gets 204 with a wildcard origin.
        var resp = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "print"));
        Assert.Equal(HttpStatusCode.NoContent, resp.StatusCode);
        Assert.Equal("*", resp.Headers.GetValues("Access-Control-Allow-Origin").Single());

        // An unknown route gets 404 whose error text lists the available routes.
        resp = await _http.GetAsync("tickets");
        Assert.Equal(HttpStatusCode.NotFound, resp.StatusCode);
        Assert.Contains("POST /print-html", (await Body(resp)).GetProperty("error").GetString());
    }
}
