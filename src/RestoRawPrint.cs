using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

public static class RestoRawPrint {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private sealed class DocInfo1 {
        public string DocName, OutputFile, DataType;
    }
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 document);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] data, int size, out int written);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);
    // True only for a whole body of the ESC/POS commands a raster receipt needs, with at least one
    // image, so a page can print pictures but send the printer no other command.
    public static bool IsRaster(byte[] data) {
        bool image = false;
        int i = 0;
        while (i < data.Length) {
            int left = data.Length - i;
            byte command = data[i], next = left > 1 ? data[i + 1] : (byte) 0, m = left > 2 ? data[i + 2] : (byte) 0;
            if (command == 0x0A) {
                i += 1; // LF
            } else if (command == 0x1B && next == 0x40) {
                i += 2; // ESC @
            } else if (command == 0x1B && (next == 0x4A || next == 0x64) && left >= 3) {
                i += 3; // ESC J n, ESC d n
            } else if (command == 0x1D && next == 0x56 && (m == 0 || m == 1 || m == 48 || m == 49) && left >= 3) {
                i += 3; // GS V m
            } else if (command == 0x1D && next == 0x56 && (m == 65 || m == 66) && left >= 4) {
                i += 4; // GS V m n
            } else if (command == 0x1D && next == 0x76 && m == 0x30 && left >= 8 && (data[i + 3] <= 3 || (data[i + 3] >= 48 && data[i + 3] <= 51))) {
                // GS v 0 m xL xH yL yH, then (xL + 256 xH) * (yL + 256 yH) bytes of image.
                long size = (long) (data[i + 4] + 256 * data[i + 5]) * (data[i + 6] + 256 * data[i + 7]);
                if (size == 0 || size > left - 8) { return false; }
                i += 8 + (int) size;
                image = true;
            } else {
                return false;
            }
        }
        return image;
    }
    // One RAW job on the Windows queue; returns the spooler's job id.
    public static int Send(string queue, byte[] data) {
        IntPtr printer;
        Check(OpenPrinter(queue, out printer, IntPtr.Zero));
        try {
            int job = StartDocPrinter(printer, 1, new DocInfo1 { DocName = "RestoPrint", DataType = "RAW" });
            Check(job != 0);
            Check(StartPagePrinter(printer));
            int written;
            Check(WritePrinter(printer, data, data.Length, out written));
            if (written != data.Length) { throw new Win32Exception("Tiskárna nepřijala celá data."); }
            Check(EndPagePrinter(printer));
            Check(EndDocPrinter(printer));
            return job;
        } finally {
            ClosePrinter(printer);
        }
    }
    private static void Check(bool succeeded) {
        if (!succeeded) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
    }
}
