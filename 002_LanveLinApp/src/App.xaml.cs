/*
 * Catches any exception the WPF dispatcher does not handle and tries to write a redacted one-line
 * report, with a UTC timestamp, into the SafeStore root. Whether or not that write succeeds, it
 * then shows a warning box and marks the exception handled.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using LanveLin.Core;

namespace LanveLin.App;

public partial class App : System.Windows.Application
{
    public App()
    {
        DispatcherUnhandledException += OnUnhandledException;
    }

    private static void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            var root = System.IO.Path.GetFullPath(SafeStore.Root);
            ProjectGuard.ValidateNoReparseAncestors(root);
            Directory.CreateDirectory(root);
            // Repeated after CreateDirectory so the path is checked again once it exists, not only
            // beforehand.
            ProjectGuard.ValidateNoReparseAncestors(root);
            var report = Path.Combine(root, "last-error.txt");
            ProjectGuard.ValidateNoReparseAncestors(System.IO.Path.GetDirectoryName(report) ?? root);
            // An existing report that is a reparse point is refused rather than written through.
            if (File.Exists(report) && (File.GetAttributes(report) & System.IO.FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("DIAGNOSTIC_REPORT_REPARSE_REFUSED");
            // Only the exception type name and message go through the redactor; the stack trace is
            // never written.
            var redacted = $"{OutputSecurityRedactor.Redact(e.Exception.GetType().Name + ": " + e.Exception.Message)}";
            File.WriteAllText(report, $"SYRINEX-AI stopped an operation safely at {DateTimeOffset.UtcNow:O}.{Environment.NewLine}{redacted}", new UTF8Encoding(false));
        }
        catch
        {
            // The user-facing handler is the fallback when diagnostic disk persistence is unavailable.
        }

        MessageBox.Show("SYRINEX-AI stopped an operation safely. Open Diagnostics for the redacted report.", "SYRINEX-AI", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking it handled stops WPF from ending the process, so the app keeps running after the
        // box closes.
        e.Handled = true;
    }
}
