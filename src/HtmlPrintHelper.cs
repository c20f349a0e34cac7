/*
 * Prints an HTML string through a hidden WebView2 control, which runs on its own STA thread with a
 * WinForms message loop, and reports the outcome as a Task. PrintAsync checks its input, starts
 * the thread and returns the task of a TaskCompletionSource that the event handlers complete. When
 * the form loads, it creates a WebView2 environment with a shared user data folder and loads the
 * HTML. When navigation completes, it prints with fixed settings. The handlers close the form
 * after success or failure, which ends Application.Run and lets the thread finish.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DravoMex;

public static class HtmlPrintHelper
{
    /// <summary>
    /// Imprime el HTML indicado en la impresora especificada o por defecto.
    /// Crea un hilo con STA para WebView2 y espera a que termine la impresión.
    /// </summary>
    /// <exception cref="InvalidOperationException">Si WebView2 no está disponible o falla</exception>
    public static Task PrintAsync(string html, string? printer, ILogger logger)
    {
        // On a non-Windows platform this throws right away, before any task exists, while empty
        // HTML below returns a faulted task instead.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            throw new InvalidOperationException("Impresión HTML solo disponible en Windows.");

        if (string.IsNullOrWhiteSpace(html))
            return Task.FromException(new ArgumentException("Se requiere HTML."));

        // Only the first TrySet call takes effect, so a later failure cannot overwrite a result
        // that is already set.
        var tcs = new TaskCompletionSource<bool>();

        // WebView2 and WinForms need a single-threaded apartment with a message pump, so the work
        // runs on this dedicated thread and not on the caller's.
        var thread = new Thread(() =>
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // A 1x1 borderless form, minimized and placed far off-screen, gives WebView2 a
                // window handle without showing anything.
                using var form = new Form
                {
                    Size = new System.Drawing.Size(1, 1),
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    WindowState = FormWindowState.Minimized,
                    StartPosition = FormStartPosition.Manual,
                    Location = new System.Drawing.Point(-32000, -32000)
                };

                var wv = new WebView2 { Dock = System.Windows.Forms.DockStyle.Fill };
                form.Controls.Add(wv);

                // Setup waits for Load because the control needs the form's handle, and this async
                // handler resumes on the form's UI thread.
                form.Load += async (_, _) =>
                {
                    try
                    {
                        // The user data folder sits under the common application data folder and
                        // is created first so the environment has a directory to use.
                        var udf = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "DravoMex", "WebView2");
                        Directory.CreateDirectory(udf);

                        var env = await CoreWebView2Environment.CreateAsync(null, udf, null);
                        await wv.EnsureCoreWebView2Async(env);
                        var core = wv.CoreWebView2;
                        if (core is null)
                        {
                            tcs.TrySetException(new InvalidOperationException("CoreWebView2 no disponible."));
                            // BeginInvoke queues Close to run after this handler returns, which
                            // ends Application.Run and the thread.
                            form.BeginInvoke(form.Close);
                            return;
                        }

                        // The handler is attached before NavigateToString so the completion event
                        // cannot be missed.
                        core.NavigationCompleted += async (_, e) =>
                        {
                            try
                            {
                                if (!e.IsSuccess)
                                {
                                    tcs.TrySetException(new InvalidOperationException("Error al cargar el HTML."));
                                    return;
                                }

                                // A null environment or null settings throws here, the catch below
                                // faults the task, and the finally block still closes the form.
                                var settings = core.Environment?.CreatePrintSettings()
                                    ?? throw new InvalidOperationException("WebView2: no se pudo crear PrintSettings.");
                                bool iscolor = true;
                                // A blank or null printer leaves PrinterName unset, so WebView2
                                // prints to its default printer.
                                if (!string.IsNullOrWhiteSpace(printer))
                                    settings.PrinterName = printer;

                                settings.ShouldPrintBackgrounds = true;
                                settings.ShouldPrintHeaderAndFooter = false;
                                settings.ShouldPrintSelectionOnly = false;
                                settings.Orientation = CoreWebView2PrintOrientation.Portrait;

                                if (iscolor)
                                    settings.ColorMode = CoreWebView2PrintColorMode.Color;
                                else
                                    settings.ColorMode = CoreWebView2PrintColorMode.Grayscale;

                                var status = await core.PrintAsync(settings);
                                if (status == CoreWebView2PrintStatus.Succeeded)
                                {
                                    logger.LogInformation("HTML impreso en {Printer}", printer ?? "por defecto");
                                    tcs.TrySetResult(true);
                                }
                                else
                                {
                                    // PrinterUnavailable gets a specific message, and any other
                                    // non-success status is named in the text.
                                    tcs.TrySetException(new InvalidOperationException(
                                        status == CoreWebView2PrintStatus.PrinterUnavailable
                                            ? "Impresora no disponible o nombre incorrecto."
                                            : $"Error al imprimir (WebView2: {status})."));
                                }
                            }
                            catch (Exception ex) { tcs.TrySetException(ex); }
                            finally { form.BeginInvoke(form.Close); }
                        };

                        core.NavigateToString(html);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                        form.BeginInvoke(form.Close);
                    }
                };

                form.Show();
                Application.Run(form);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        // The apartment state has to be set before Start. As a background thread, it does not keep
        // the process alive if the form never closes.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        return tcs.Task;
    }
}
