/*
 * Hosts the transfer progress view; it sets no DataContext itself.
 */
using System.Windows;

namespace CALVEDEX.UI;

public partial class TransferProgressWindow : Window
{
    public TransferProgressWindow()
    {
        InitializeComponent();
    }
}
