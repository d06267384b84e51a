/*
 * A modal message box: the two-argument constructor sets the window title and message text after
 * the XAML is loaded, and OK closes it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ASignClientAvalonia.Views;

public partial class MessageDialog : Window
{
    public MessageDialog()
    {
        InitializeComponent();
    }

    public MessageDialog(string title, string text) : this()
    {
        this.Title = title;
        this.txtMessage.Text = text;
    }

    public void OkHandler(object sender, RoutedEventArgs args)
    {
        this.Close();
    }
}
