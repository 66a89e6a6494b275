/*
 * Entry point: installs global handlers, applies configuration, then runs MainForm until it
 * closes.
 */
namespace FenroRen;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        RuntimeSafety.InstallGlobalHandlers();
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
