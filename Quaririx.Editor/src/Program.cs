/*
 * Opens the editor's main Windows Forms window, passing the folder named after a --content
 * argument.
 */
using System.Windows.Forms;

namespace Quaririx.Editor;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        int at = Array.IndexOf(args, "--content");
        ApplicationConfiguration.Initialize();
        // A missing --content, or one with nothing after it, passes null.
        Application.Run(new EditorForm(at >= 0 && at + 1 < args.Length ? args[at + 1] : null));
    }
}
