using System.Windows.Forms;

namespace Updater;

internal static class Bootstrapper
{
    /// <summary>Windows Forms start-up settings, before the first window.</summary>
    internal static void A()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
