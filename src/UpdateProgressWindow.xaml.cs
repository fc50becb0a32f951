/*
 * Drives a WPF progress window: callers switch the bar between indeterminate and a percentage, and
 * set title and info text.
 */
using System.Windows;

namespace CALVEDEX
{
    public partial class UpdateProgressWindow : Window
    {
        public UpdateProgressWindow() { InitializeComponent(); }
        public void SetIndeterminate(bool value) { Bar.IsIndeterminate = value; if (value) Bar.Value = 0; }
        public void SetProgress(double percent)
        {
            // Clamps to 0–100, so 150 shows as 100; setting a value also leaves indeterminate
            // mode.
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            Bar.IsIndeterminate = false;
            Bar.Value = percent;
        }
        public void SetText(string title, string info)
        {
            // Null shows as empty text.
            TxtTitle.Text = title ?? "";
            TxtInfo.Text = info ?? "";
        }
    }
}
