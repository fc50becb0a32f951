/*
 * Shows the license dialog, bound to a new LicenseWindowViewModel.
 */
using System.Windows;

namespace CALVEDEX.UI;

public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        DataContext = new LicenseWindowViewModel();
    }
}
