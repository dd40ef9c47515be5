/*
 * Sets up a console logger and runs the Avalonia app with the desktop lifetime. Any exception that
 * escapes is logged as fatal and rethrown. The logger is flushed whether the app ends normally or
 * fails.
 */
using Avalonia;
using Serilog;

namespace ToSing;

/// <summary>
/// Punto di ingresso dell'applicazione
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console()
            .CreateLogger();

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Errore fatale");
            throw;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
