/*
 * Starts the Windows Forms app by applying application configuration and then running MainForm.
 */
using System.IO.Pipes;
using System.Text.Json;
using AlviFen.Core.Ipc;

namespace AlviFen.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
