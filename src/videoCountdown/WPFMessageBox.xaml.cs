using System.Diagnostics;
using System.Windows;

namespace GoStreamClock;

public partial class WPFMessageBox : Window
{
    public string Message { get; }
    public string Url { get; }

    public string Title2 { get; }

    /// <summary>
    /// All values are set before DataContext, so the get-only properties need no change
    /// notification for the bindings.
    /// </summary>
    public WPFMessageBox(string title, string title2, string message, string url)
    {
        InitializeComponent();

        // ablak saját címe
        Title = title;

        // Title2: a belsõ szürke csík szövege
        Title2 = title2;

        // Message: fõ szöveg
        Message = message;

        // URL: a link, amire mutatunk / katt
        Url = url;

        // biztosítja, hogy {Binding ...} is hozzáférjen
        DataContext = this;
    }


    /// <summary>
    /// Opens the link through the shell's default handler and marks the event handled.
    /// </summary>
    private void OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        var psi = new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        };
        Process.Start(psi);

        e.Handled = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
