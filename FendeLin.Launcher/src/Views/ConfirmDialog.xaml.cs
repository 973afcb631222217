/*
 * Modal yes/no dialog tied to an owner window; Show returns true only when Yes is clicked, so No
 * or closing the window any other way counts as no.
 */
using System.Windows;

namespace FendeLin.Launcher.Views;
public partial class ConfirmDialog : Window
{
    public string TitleText { get; }
    public string MessageText { get; }
    public ConfirmDialog(Window owner, string title, string message)
    {
        Owner = owner;
        TitleText = title;
        MessageText = message;
        // Set before InitializeComponent so the title and message bindings find their fixed
        // values.
        DataContext = this;
        InitializeComponent();
    }

    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
    public static bool Show(Window owner, string title, string message)
        => new ConfirmDialog(owner, title, message).ShowDialog() == true;
}
