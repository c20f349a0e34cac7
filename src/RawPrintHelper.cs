using System.Runtime.InteropServices;

namespace DravoMex;

/// <summary>
/// Envía datos crudos a una impresora de Windows (spool).
/// Compatible con impresoras térmicas que aceptan ESC/POS u otro RAW.
/// Requiere Windows y .NET en Windows (System.Drawing.Printing).
/// </summary>
public static class RawPrintHelper
{
    /// <summary>Envía bytes en crudo a la impresora indicada (o por defecto)</summary>
    public static void SendRaw(byte[] data, string? printerName = null)
    {
        // Checked first so that non-Windows hosts get PlatformNotSupportedException rather than
        // the "no printer found" error from the default-printer lookup.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            throw new PlatformNotSupportedException("RAW printing solo está disponible en Windows.");

        // A null, empty or whitespace-only name falls back to the system default. Any other name
        // is trimmed before it is used.
        var name = string.IsNullOrWhiteSpace(printerName) ? GetDefaultPrinterName() : printerName.Trim();
        if (string.IsNullOrEmpty(name))
            throw new InvalidOperationException("No se encontró ninguna impresora.");

        // Null or empty data returns true here, so it ends without an exception and without
        // sending a job.
        var ok = RawPrinterWin32.WritePrinterRaw(name, data);
        if (!ok)
        {
            // Error de Win32
            var err = Marshal.GetLastWin32Error();
            throw new InvalidOperationException($"Error al enviar a la impresora: Win32 error {err}. Impresora: {name}");
        }
    }

    /// <summary>Nombre de la impresora por defecto del sistema</summary>
    public static string? GetDefaultPrinterName()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return null;
        // Una PrinterSettings nueva apunta a la impresora por defecto; sin ninguna, no es válida
        var settings = new System.Drawing.Printing.PrinterSettings();
        return settings.IsValid ? settings.PrinterName : null;
    }

    /// <summary>Devuelve los nombres de impresoras instaladas</summary>
    public static IEnumerable<string> GetPrinterNames()
    {
        // The check runs on first enumeration because this is an iterator. Off Windows the
        // sequence is empty instead of throwing.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            yield break;
        foreach (var name in System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>())
            yield return name;
    }
}
