using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DravoMex;

/// <summary>
/// Imprime HTML usando WebView2 (motor de impresión del navegador). Requiere Windows y WebView2 Runtime.
/// </summary>
public static class HtmlPrintHelper
{
    /// <summary>
    /// Imprime el HTML indicado en la impresora especificada o por defecto.
    /// Crea un hilo con STA para WebView2 y espera a que termine la impresión.
    /// </summary>
    /// <exception cref="InvalidOperationException">Si WebView2 no está disponible o falla</exception>
    public static async Task PrintAsync(string html, string? printerName, ILogger log)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            throw new InvalidOperationException("Impresión HTML solo disponible en Windows.");

        var tcs = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            var form = new Form();
            form.Visible = false;
            var wv = new WebView2();
            form.Controls.Add(wv);
            wv.Dock = DockStyle.Fill;

            wv.NavigationCompleted += async (_, e) =>
            {
                if (!e.IsSuccess)
                {
                    tcs.TrySetException(new InvalidOperationException("WebView2: navegación fallida"));
                    Application.Exit();
                    return;
                }

                try
                {
                    // Printing without a dialog, directly to the selected printer.
                    var settings = wv.CoreWebView2.Environment.CreatePrintSettings();
                    bool iscolor = true;

                    if (!string.IsNullOrEmpty(printerName))
                        settings.PrinterName = printerName;

                    settings.ShouldPrintBackgrounds = true;
                    settings.ShouldPrintHeaderAndFooter = false;
                    settings.ShouldPrintSelectionOnly = false;
                    settings.Orientation = CoreWebView2PrintOrientation.Portrait;

                    if (iscolor)
                        settings.ColorMode = CoreWebView2PrintColorMode.Color;
                    else
                        settings.ColorMode = CoreWebView2PrintColorMode.Grayscale;

                    var result = await wv.CoreWebView2.PrintAsync(settings);
                    if (result != CoreWebView2PrintStatus.Succeeded)
                        throw new InvalidOperationException($"WebView2: impresión fallida ({result})");

                    tcs.TrySetResult();
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
                finally
                {
                    Application.Exit();
                }
            };

            // La inicialización termina dentro del bucle de mensajes: esperarla aquí bloquearía el hilo STA.
            // Se navega (o se informa del fallo) cuando termina, ya con Application.Run en marcha.
            var initTask = wv.EnsureCoreWebView2Async();
            initTask.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    tcs.TrySetException(t.Exception!.InnerException!);
                    Application.Exit();
                    return;
                }
                wv.CoreWebView2.NavigateToString(html);
            }, TaskScheduler.FromCurrentSynchronizationContext());
            System.Windows.Forms.Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        await tcs.Task;
        log.LogInformation("HTML impreso correctamente en {Printer}", printerName ?? "por defecto");
    }
}
