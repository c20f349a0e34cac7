/*
 * Sends a byte array to a Windows printer through the spooler as one RAW document, declaring the
 * winspool entry points it needs as P/Invoke methods. WritePrinterRaw calls them in a fixed order:
 * open the printer, start a document, start a page, write. It then ends the page, ends the
 * document and closes the printer in reverse order through nested finally blocks. A failing step
 * makes it return false and leaves the Win32 error in place for the caller to read.
 */
using System.Runtime.InteropServices;

namespace DravoMex;

/// <summary>
/// Imprime bytes en crudo a una impresora de Windows (Win32 spool).
/// Documentación: https://learn.microsoft.com/en-us/windows/win32/printdocs/printing-raw-data-from-print-applications
/// </summary>
public class RawPrinterWin32
{
    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPWStr)] string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int StartDocPrinter(IntPtr hPrinter, int Level, [In] ref DOCINFOW pDocInfo);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// The sequential Unicode layout matches the Win32 DOC_INFO_1 structure that StartDocPrinter
    /// expects at level 1, so the three fields must stay in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DOCINFOW
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
        /// <summary>
        /// Left null so the job goes to the printer rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
    }

    /// <summary>Envía bytes en crudo a la impresora (documento RAW)</summary>
    public static bool WritePrinterRaw(string printerName, byte[] data)
    {
        // Null or empty input counts as success without opening the printer, so no empty job is
        // ever spooled.
        if (data == null || data.Length == 0)
            return true;

        IntPtr hPrinter;
        // A data type of RAW makes the spooler pass the bytes to the device unchanged, which is
        // how ESC/POS commands reach a thermal printer.
        var doc = new DOCINFOW
        {
            pDocName = "DravoMex",
            pDataType = "RAW"
        };

        if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
            return false;

        // Each try is entered only after its stage has started. An early return false therefore
        // still runs the cleanup of every stage already opened, and of none that was not.
        try
        {
            if (StartDocPrinter(hPrinter, 1, ref doc) == 0)
                return false;
            try
            {
                if (!StartPagePrinter(hPrinter))
                    return false;
                try
                {
                    // WritePrinter needs a native pointer, so the managed array is copied into
                    // unmanaged memory that is freed right after the call. The written count is
                    // discarded, so success rests only on the return value.
                    var p = Marshal.AllocHGlobal(data.Length);
                    Marshal.Copy(data, 0, p, data.Length);
                    try
                    {
                        return WritePrinter(hPrinter, p, data.Length, out _);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(p);
                    }
                }
                finally
                {
                    // La limpieza no debe pisar el error Win32 que el llamador lee con GetLastWin32Error
                    var err = Marshal.GetLastPInvokeError();
                    EndPagePrinter(hPrinter);
                    Marshal.SetLastPInvokeError(err);
                }
            }
            finally
            {
                var err = Marshal.GetLastPInvokeError();
                EndDocPrinter(hPrinter);
                Marshal.SetLastPInvokeError(err);
            }
        }
        finally
        {
            var err = Marshal.GetLastPInvokeError();
            ClosePrinter(hPrinter);
            Marshal.SetLastPInvokeError(err);
        }
    }
}
