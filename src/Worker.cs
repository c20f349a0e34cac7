/*
 * Runs a background HTTP service on the configured port that turns requests into print jobs.
 * ExecuteAsync accepts connections and hands each one to HandleRequest, which routes by method and
 * path: WebSocket on /ws, CORS preflight, status or test page on GET /, the printer list, POST
 * /print and POST /print-html. Text is turned into ESC/POS bytes by BuildEscPos and spooled
 * synchronously through RawPrintHelper, while HTML goes to HtmlPrintHelper in the background.
 * StopAsync shares the listener field, and its Stop call ends the accept loop.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace DravoMex;

/// <summary>
/// Servicio de Windows que expone un servidor HTTP en el puerto configurado.
/// Recibe peticiones POST /print con contenido en crudo (ej. ESC/POS) y las envía a la impresora.
/// </summary>
public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly AppSettings _settings;
    /// <summary>
    /// Created in ExecuteAsync and stopped by StopAsync. It stays null if the service stops before
    /// ExecuteAsync runs, which is why StopAsync uses the null-conditional.
    /// </summary>
    private HttpListener? _listener;

    public Worker(ILogger<Worker> logger, IOptions<AppSettings> settings)
    {
        _logger = logger;
        _settings = settings.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var prefix = $"http://+:{_settings.Port}/";
        _listener = new HttpListener();
        _listener.Prefixes.Add(prefix);
        try
        {
            _listener.Start();
            _logger.LogInformation("DravoMex escuchando en {Prefix} (IP de esta PC + puerto {Port})", prefix, _settings.Port);
        }
        catch (HttpListenerException ex) when (ex.ErrorCode == 5) // Access denied
        {
            // Error code 5 means access denied, which needs the URL reservation shown in the
            // message. Port is passed twice because the template names it twice. Returning here
            // ends ExecuteAsync without ever accepting a request.
            _logger.LogError("No hay permisos para escuchar en el puerto {Port}. Ejecute como administrador una vez: netsh http add urlacl url=http://+:{Port}/ user=Everyone", _settings.Port, _settings.Port);
            return;
        }

        // The loop ends on cancellation or once StopAsync has stopped the listener.
        while (!stoppingToken.IsCancellationRequested && _listener.IsListening)
        {
            try
            {
                // WaitAsync lets cancellation abandon the pending accept; that surfaces as
                // OperationCanceledException and breaks the loop. Other accept failures are logged
                // and the loop tries again.
                var ctx = await _listener.GetContextAsync().WaitAsync(stoppingToken);
                // Each request runs detached, so a slow print does not delay accepting the next
                // one. The token only keeps the work from starting after cancellation, and nothing
                // awaits the result.
                _ = Task.Run(() => HandleRequest(ctx), stoppingToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error aceptando petición");
            }
        }
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        _listener?.Stop();
        await base.StopAsync(ct);
    }

    /// <summary>
    /// Declared async void, so no caller can observe its exceptions. Every route after the
    /// WebSocket branch sits inside the try below, whose catch and finally swallow their own
    /// failures.
    /// </summary>
    private async void HandleRequest(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        var path = req.Url?.AbsolutePath ?? "/";
        // Trailing slashes are dropped, so /print/ matches /print, and a path made only of slashes
        // becomes /.
        var normalizedPath = path.TrimEnd('/') is "" ? "/" : path.TrimEnd('/');

        // WebSocket /ws: permite enviar a impresora por el mismo puerto 51234 (evita bloqueos de puerto 80)
        if (normalizedPath.Equals("/ws", StringComparison.OrdinalIgnoreCase) &&
            req.HttpMethod == "GET" &&
            (req.Headers["Upgrade"] ?? "").Trim().Equals("websocket", StringComparison.OrdinalIgnoreCase))
        {
            // The WebSocket handler takes over the connection, so this path gets no CORS headers
            // and is not closed by the finally below.
            await HandleWebSocketAsync(ctx);
            return;
        }

        // Headers go on before any branch so that error replies carry them too. A browser
        // preflight OPTIONS request gets 204 with no body.
        AddCors(resp);
        if (req.HttpMethod == "OPTIONS")
        {
            resp.StatusCode = 204;
            resp.Close();
            return;
        }

        try
        {
            if (req.HttpMethod == "GET" && (normalizedPath == "" || normalizedPath == "/"))
            {
                var accept = req.Headers["Accept"];
                // Browsers send text/html in Accept and get the test page; other clients, such as
                // fetch calls, get the JSON status.
                if (accept != null && accept.Contains("text/html", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteHtmlTestPage(resp);
                    return;
                }
                await WriteJson(resp, 200, new { service = "DravoMex", version = "1.0", status = "ok", port = _settings.Port });
                return;
            }

            if (req.HttpMethod == "GET" && normalizedPath.Equals("/printers", StringComparison.OrdinalIgnoreCase))
            {
                var list = RawPrintHelper.GetPrinterNames().ToList();
                var def = RawPrintHelper.GetDefaultPrinterName();
                await WriteJson(resp, 200, new { printers = list, defaultPrinter = def });
                return;
            }

            if (req.HttpMethod == "POST" && normalizedPath.Equals("/print", StringComparison.OrdinalIgnoreCase))
            {
                var contentType = req.Headers["Content-Type"];
                // Only a prefix is checked, so a value like application/json; charset=utf-8
                // passes.
                if (string.IsNullOrEmpty(contentType) || !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteJson(resp, 400, new { error = "Content-Type: application/json requerido" });
                    return;
                }

                using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
                var body = await reader.ReadToEndAsync();
                // Malformed JSON throws here and ends in the catch below as a 500 reply carrying
                // the parser message.
                var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                // An explicit printer overrides the configured default. A JSON null gives a null
                // name, which SendRaw turns into the system default, and a non-string value throws
                // and yields a 500.
                var printerName = root.TryGetProperty("printer", out var p) ? p.GetString() : _settings.DefaultPrinter;

                byte[]? dataToSend = null;

                // Base64 in raw takes precedence. Bad base64 or an empty decode is treated as
                // absent, so the request falls back to lines or content and is rejected with 400
                // only if neither is present.
                if (root.TryGetProperty("raw", out var rawEl) && rawEl.ValueKind == JsonValueKind.String)
                {
                    try
                    {
                        dataToSend = Convert.FromBase64String(rawEl.GetString()!);
                    }
                    catch
                    {
                        dataToSend = null;
                    }
                }

                if (dataToSend == null || dataToSend.Length == 0)
                {
                    var sb = new System.Text.StringBuilder();
                    if (root.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
                    {
                        // AppendLine ends each line with Environment.NewLine, so on Windows lines
                        // are separated by CR LF, unlike the LF-only join on the WebSocket path.
                        // Null elements print as empty lines.
                        foreach (var line in linesEl.EnumerateArray())
                            sb.AppendLine(line.GetString() ?? "");
                    }
                    else if (root.TryGetProperty("content", out var contentEl))
                        sb.Append(contentEl.GetString() ?? "");
                    else
                    {
                        await WriteJson(resp, 400, new { error = "Se requiere 'raw' (base64), 'lines' (array) o 'content' (string)" });
                        return;
                    }

                    // Text is always wrapped by BuildEscPos, whereas raw bytes go to the printer
                    // exactly as decoded.
                    dataToSend = BuildEscPos(sb.ToString());
                }

                // The spool call blocks this thread-pool thread until the bytes are written. A
                // failure throws with the Win32 error code and becomes a 500 reply.
                RawPrintHelper.SendRaw(dataToSend, printerName);
                _logger.LogInformation("Impreso correctamente en {Printer}", printerName ?? "por defecto");
                // When no printer was given, the reply names the current default. If there is
                // none, the property is omitted because WriteJson skips nulls.
                await WriteJson(resp, 200, new { ok = true, printer = printerName ?? RawPrintHelper.GetDefaultPrinterName() });
                return;
            }

            if (req.HttpMethod == "POST" && normalizedPath.Equals("/print-html", StringComparison.OrdinalIgnoreCase))
            {
                var contentType = req.Headers["Content-Type"];
                if (string.IsNullOrEmpty(contentType) || !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteJson(resp, 400, new { error = "Content-Type: application/json requerido" });
                    return;
                }
                using var readerHtml = new StreamReader(req.InputStream, req.ContentEncoding);
                var bodyHtml = await readerHtml.ReadToEndAsync();
                var docHtml = JsonDocument.Parse(bodyHtml);
                var rootHtml = docHtml.RootElement;
                var printerNameHtml = rootHtml.TryGetProperty("printer", out var pHtml) ? pHtml.GetString() : _settings.DefaultPrinter;
                // A missing html property gives null and the 400 below; a non-string value throws
                // and gives a 500.
                var html = rootHtml.TryGetProperty("html", out var htmlEl) ? htmlEl.GetString() : null;

                if (string.IsNullOrWhiteSpace(html))
                {
                    await WriteJson(resp, 400, new { error = "Se requiere 'html' (string)." });
                    return;
                }

                // Impresión en segundo plano: se responde 202 (aceptado) sin esperar a la impresora
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Failures here are only logged, since the client has already received the
                        // 202 reply.
                        await HtmlPrintHelper.PrintAsync(html, printerNameHtml, _logger);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error en /print-html (impresión en segundo plano)");
                    }
                });

                await WriteJson(resp, 202, new {
                    ok = true,
                    accepted = true,
                    printer = printerNameHtml ?? RawPrintHelper.GetDefaultPrinterName()
                });
                return;
            }

            resp.StatusCode = 404;
            await WriteJson(resp, 404, new { error = "Ruta no encontrada. Use GET /, GET /printers, POST /print, POST /print-html, WebSocket /ws" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error en petición {Path}", normalizedPath);
            // Si el cliente ya se desconectó, esta escritura también falla: no debe salir del async void
            try { await WriteJson(resp, 500, new { error = ex.Message }); } catch { }
        }
        finally
        {
            // Runs on every route, including those where WriteJson already closed the output
            // stream; any error from closing is ignored.
            try { resp.Close(); } catch { }
        }
    }

    /// <summary>Conexión WebSocket: la tablet puede enviar { "action": "printers" } o { "action": "print", "lines": [...], "printer": opcional } por el mismo puerto 51234. Respuestas en JSON por el mismo canal.</summary>
    private async Task HandleWebSocketAsync(HttpListenerContext ctx)
    {
        WebSocket? ws = null;
        try
        {
            // No subprotocol is negotiated. Once accepted, the socket carries any number of
            // request and reply pairs until the client closes it.
            var wsCtx = await ctx.AcceptWebSocketAsync(null);
            ws = wsCtx.WebSocket;
            // Messages longer than the buffer arrive in several receives and are gathered in the
            // MemoryStream until EndOfMessage; a 10000-byte message takes receives of 4096, 4096
            // and 1808 bytes.
            var buffer = new byte[4096];
            var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

            while (ws.State == WebSocketState.Open)
            {
                var messageBuilder = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame from the client is answered with a normal closure and ends
                        // the handler; the finally then disposes the socket.
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return;
                    }
                    messageBuilder.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // Every message is decoded as UTF-8 text, whatever its frame type.
                var json = System.Text.Encoding.UTF8.GetString(messageBuilder.ToArray());
                object response;

                try
                {
                    var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    // A missing action becomes an empty string and falls to the invalid-action
                    // reply. Errors inside one message are answered on the socket without closing
                    // it.
                    var action = root.TryGetProperty("action", out var act) ? act.GetString() : "";

                    if (action == "printers")
                    {
                        var list = RawPrintHelper.GetPrinterNames().ToList();
                        var def = RawPrintHelper.GetDefaultPrinterName();
                        response = new { printers = list, defaultPrinter = def };
                    }
                    else if (action == "print")
                    {
                        var printerName = root.TryGetProperty("printer", out var p) ? p.GetString() : _settings.DefaultPrinter;
                        var lines = new List<string>();

                        // "lines" debe ser un array de strings en JSON. Cada elemento es una línea de ticket.
                        if (root.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var line in linesEl.EnumerateArray())
                                lines.Add(line.GetString() ?? "");
                        }
                        // The list is empty when lines is missing, is not an array, or is an empty
                        // array.
                        if (lines.Count == 0)
                        {
                            response = new { ok = false, error = "Se requiere 'lines' (array)" };
                        }
                        else
                        {
                            // Lines are joined with LF only, and the last one gets no newline of
                            // its own, since BuildEscPos appends line feeds after the text.
                            var data = BuildEscPos(string.Join("\n", lines));
                            RawPrintHelper.SendRaw(data, printerName);
                            _logger.LogInformation("Impreso por WebSocket en {Printer}", printerName ?? "por defecto");
                            response = new { ok = true, printer = printerName ?? RawPrintHelper.GetDefaultPrinterName() };
                        }
                    }
                    else
                    {
                        response = new { error = "Acción no válida. Use action: 'printers' o 'print'" };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "WebSocket: error en mensaje");
                    response = new { error = ex.Message };
                }

                // Each reply is sent as one complete text frame, camel-cased and without null
                // properties, so a missing default printer is left out.
                var responseBytes = JsonSerializer.SerializeToUtf8Bytes(response, jsonOptions);
                await ws.SendAsync(new ArraySegment<byte>(responseBytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            // Any failure outside a single message, such as the client dropping the connection
            // mid-receive, ends the loop and lands here.
            _logger.LogError(ex, "Error en WebSocket /ws");
        }
        finally
        {
            try { ws?.Dispose(); } catch { }
        }
    }

    /// <summary>Texto plano + saltos de línea + comando de corte (muchas térmicas)</summary>
    private static byte[] BuildEscPos(string text)
    {
        // Las térmicas no entienden UTF-8: el texto va en PC850 (acentos, ñ, ¿, ¡) y se elige esa tabla
        var enc = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(850)!;
        var init = new byte[] { 0x1B, 0x40, 0x1B, 0x74, 0x02 }; // ESC @, ESC t 2 (PC850)
        var cut = new byte[] { 0x1D, 0x56, 0x00 }; // GS V 0 (corte)
        // The exact encoded byte count sizes the buffer, so GetBytes below always fits. Characters
        // outside code page 850 are handled by the encoding's default replacement fallback rather
        // than throwing.
        var textBytes = enc.GetByteCount(text);
        // The buffer reserves six bytes after the text, but only three line feeds are written, so
        // it ends in three zero bytes. For the text Hola the size is 5 + 4 + 3 + 6 = 18: text at 5
        // to 8, feeds at 9 to 11, the cut at 12 to 14 and zeros at 15 to 17.
        var buf = new byte[init.Length + textBytes + cut.Length + 6];
        int o = 0;
        Buffer.BlockCopy(init, 0, buf, o, init.Length); o += init.Length;
        o += enc.GetBytes(text, 0, text.Length, buf, o);
        // Three line feeds advance the paper after the text, before the cut command.
        buf[o++] = 0x0A; buf[o++] = 0x0A; buf[o++] = 0x0A;
        Buffer.BlockCopy(cut, 0, buf, o, cut.Length);
        return buf;
    }

    private static void AddCors(HttpListenerResponse resp)
    {
        try
        {
            // Allows any origin and the three methods this service routes. A failure setting a
            // header is ignored so it never stops the request.
            resp.Headers["Access-Control-Allow-Origin"] = "*";
            resp.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            resp.Headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization, Accept, X-Requested-With";
        }
        catch { }
    }

    private static async Task WriteJson(HttpListenerResponse resp, int status, object obj)
    {
        // Status and headers are set before the first byte is written, as HttpListener requires.
        // Closing the output stream completes the body, so each response can be written only once.
        resp.StatusCode = status;
        resp.ContentType = "application/json; charset=utf-8";
        resp.ContentEncoding = System.Text.Encoding.UTF8;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(obj, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes);
        resp.OutputStream.Close();
    }

    /// <summary>Página HTML de prueba: al abrir la URL en el navegador. Incluye fetch y enlaces directos para probar en la tablet.</summary>
    private static async Task WriteHtmlTestPage(HttpListenerResponse resp)
    {
        // A self-contained page. On load it fills the printer list from GET /printers, falling
        // back to a single Por defecto option. Its button posts four test lines to POST /print and
        // shows the returned printer or error.
        var html = @"<!DOCTYPE html><html><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""><title>DravoMex - Prueba</title>
<style>body{font-family:Segoe UI,sans-serif;max-width:360px;margin:2em auto;padding:1em;}.btn{background:#2563eb;color:#fff;border:none;padding:12px 20px;font-size:1rem;border-radius:8px;cursor:pointer;width:100%;}.btn:disabled{opacity:.6;cursor:not-allowed;}.msg{margin-top:1em;padding:8px;border-radius:6px;}.ok{background:#dcfce7;color:#166534;}.err{background:#fee2e2;color:#991b1b;} select{margin:8px 0;padding:8px;width:100%;}</style></head>
<body><h1>DravoMex</h1><p>Prueba de impresión desde la tablet. Seleccione la impresora y pulse Imprimir.</p>
<select id=""prn""><option>Cargando...</option></select>
<button class=""btn"" id=""bt"">Imprimir prueba</button>
<div id=""msg""></div>
<script>
(async function(){
  const sel=document.getElementById('prn'), bt=document.getElementById('bt'), msg=document.getElementById('msg');
  try {
    const r=await fetch('/printers'); const d=await r.json();
    sel.innerHTML=(d.printers||[]).map(p=>'<option value=""'+p+'"">'+p+'</option>').join('') || '<option>Por defecto</option>';
  } catch(e) { sel.innerHTML='<option>Por defecto</option>'; }
  bt.onclick=async function(){
    bt.disabled=true; msg.textContent=''; msg.className='msg';
    try {
      const r=await fetch('/print',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({
        printer: sel.value||undefined,
        lines: ['Prueba DravoMex', 'Fecha: ' + new Date().toLocaleString(), '---', 'Impreso desde la tablet.']
      })});
      const d=await r.json();
      if(r.ok) { msg.className='msg ok'; msg.textContent='Impreso en '+d.printer; }
      else { msg.className='msg err'; msg.textContent=d.error||'Error'; }
    } catch(e) { msg.className='msg err'; msg.textContent=e.message||'Error de conexión'; }
    bt.disabled=false;
  };
})();
</script></body></html>";
        resp.StatusCode = 200;
        resp.ContentType = "text/html; charset=utf-8";
        resp.ContentEncoding = System.Text.Encoding.UTF8;
        var bytes = System.Text.Encoding.UTF8.GetBytes(html);
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes);
        resp.OutputStream.Close();
    }
}
