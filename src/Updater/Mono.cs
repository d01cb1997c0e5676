using System.Windows.Forms;

// Mono's Windows Forms has no Control.DeviceDpi and no TextBox.PlaceholderText: these stand in for
// them, so the form code runs unchanged there.
namespace Updater
{
    internal partial class UpdatePromptForm
    {
        private new int DeviceDpi { get { using var graphics = CreateGraphics(); return (int)graphics.DpiX; } }
    }

    internal sealed partial class RoundedButton
    {
        private new int DeviceDpi { get { using var graphics = CreateGraphics(); return (int)graphics.DpiX; } }
    }
}

internal static class MonoFormsCompatibility
{
    extension(TextBox textBox)
    {
        /// <summary>Mono draws no placeholder: the text is accepted and not shown.</summary>
        public string PlaceholderText { get => ""; set { } }
    }
}
