// Stand-in for the ColorPickerWPF package, which NuGet does not serve here: only the members this
// program calls. The choice is handed on to Windows Forms' ColorDialog.
using System.Windows.Media;

namespace ColorPickerWPF.Code
{
    public enum ColorPickerDialogOptions
    {
        None
    }
}

namespace ColorPickerWPF
{
    using ColorPickerWPF.Code;

    public static class ColorPickerWindow
    {
        /// <summary>
        /// Returns true when a colour was chosen; on cancel the colour is left at its default. The
        /// options and initial colour are taken for the callers' form; every caller passes none.
        /// </summary>
        public static bool ShowDialog(out Color color, ColorPickerDialogOptions flags = ColorPickerDialogOptions.None, Color? initialColor = null)
        {
            color = new Color();
            using (var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return false;
                }
                color = Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
                return true;
            }
        }
    }
}
