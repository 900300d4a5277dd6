/*
 * A WPF window that connects over TCP to the address typed by the user and shows the current
 * playback time and the time remaining, taken from "playbackSkip" messages. The client field is
 * set only while a connection is live, so the connect button uses it both to connect and to
 * disconnect. Incoming messages arrive on the client's receive task and are moved to the UI
 * thread. After the window loads, it asks a web endpoint for the latest version and shows a dialog
 * if the installed one is older. The client is disposed when the window closes.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media; // ?? Egyértelmûvé teszi a WPF Brushes típust
using VUGoStreamController;

namespace GoStreamClock;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null means disconnected; ConnectButton_Click connects or disconnects based on this.
    /// </summary>
    private GoStreamClient? client;
    public MainWindow()
    {

        InitializeComponent();
        UpdateStatus(false);


        // Runs once the window has loaded, because the constructor cannot await.
        Loaded += async (_, __) =>
        {
            await CheckForUpdateAsync();
        };
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            string? exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
                return;

            var fileInfo = FileVersionInfo.GetVersionInfo(exePath);
            var currentVersion = new Version(fileInfo.FileVersion ?? "1.0.0.0");

            var latestVersion = await GetLatestVersionAsync();
            if (latestVersion != null && latestVersion > currentVersion)
            {
                var dlg = new WPFMessageBox(
                    "Update info",
                    "New version is available.",
                    $"Latest version: {latestVersion}\n" +
                    $"Installed version: {currentVersion}",
                    "https://countdown-tools.example/");

                dlg.ShowDialog();
            }
        }
        catch (Exception)
        {
            // silent fail – update check nem állítja meg az appot
            return;
        }
    }

    /// <summary>
    /// Reads the string property "verzio" from the JSON reply. Any network, parse or version-format
    /// failure returns null.
    /// </summary>
    private static async Task<Version?> GetLatestVersionAsync()
    {
        try
        {
            string appName = "FENVONEX-GoStream-Video-Countdown";
            string key = "YOUR_API_KEY";            // a PHP-ban definiált kulcs

            string url =
                $"https://countdown-tools.example/download/log/softwarestart-log.php" +
                $"?key={Uri.EscapeDataString(key)}&app={Uri.EscapeDataString(appName)}";

            using var http = new HttpClient();
            var json = await http.GetStringAsync(url);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Elvárt pl.: { "app": "...", "verzio": "3.0.2.1", "datum": "..." }
            if (root.TryGetProperty("verzio", out var v))
            {
                var s = v.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                    return new Version(s);
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// async void because this is an event handler.
    /// </summary>
    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // ?? Ha már csatlakozva vagyunk ? bontjuk
        if (client != null)
        {
            client.Disconnect();
            client = null;
            UpdateStatus(false);
            return;
        }

        string ip = IpTextBox.Text.Trim();
        if (string.IsNullOrEmpty(ip))
        {
            MessageBox.Show("Kérlek, add meg az IP címet!");
            return;
        }

        client = new GoStreamClient();
        // Returns false when the connection fails or times out.
        bool success = await client.ConnectAsync(ip, 19010);

        if (success)
        {
            // The handler is attached only after a successful connect. It is raised from the
            // client's background receive task.
            UpdateStatus(true);
            // ?? Esemény feliratkozás az üzenetekre
            client.MessageReceived += OnMessageReceived;
        }
        else
        {
            client = null; // fontos: töröljük, hogy újra tudjon próbálkozni
        }
    }

    private void UpdateStatus(bool connected)
    {
        if (connected)
        {
            ConnectButton.Content = "Disconnect";
            ConnectionStatus.Text = "Connected";
            ConnectionStatus.Foreground = Brushes.Lime; // ?? Lime – nem Green
        }
        else
        {
            ConnectButton.Content = "Connect";
            ConnectionStatus.Text = "Disconnected";
            ConnectionStatus.Foreground = Brushes.Red;
        }
    }

    // ?? Üzenetek feldolgozása
    private void OnMessageReceived(GoStreamMessage msg)
    {
        try
        {
            // Only a "playbackSkip" message whose value is an array with at least two numbers is
            // used: the first is the position and the second the total, both in seconds.
            if (msg.Id == "playbackSkip")
            {
                if (msg.Value.ValueKind == JsonValueKind.Array)
                {
                    var values = msg.AsNumberArray();
                    if (values.Length >= 2)
                    {
                        double current = values[0];
                        double total = values[1];
                        // Clamped so an overrun never shows as negative, e.g. current 95 and total
                        // 90 give 0.
                        double remaining = Math.Max(total - current, 0);

                        // ?? GUI frissítés a szálak miatt BIZTONSÁGOSAN
                        Dispatcher.Invoke(() =>
                        {
                            CurrentTimeText.Text = SecondsToHMS(current);
                            RemainingTimeText.Text = SecondsToHMS(remaining);

                            // ?® Remaining piros, ha < 11 sec
                            RemainingTimeText.Foreground = remaining < 11 ? Brushes.Red : Brushes.White;
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are only written to the console, so a bad message does not stop the handler.
            Console.WriteLine("Hiba üzenet feldolgozásakor: " + ex.Message);
        }
    }

    private static string SecondsToHMS(double seconds)
    {
        // Days are dropped and fractions truncated, e.g. 90061.7 s shows as 01:01:01.
        var t = TimeSpan.FromSeconds(seconds);
        return $"{t.Hours:00}:{t.Minutes:00}:{t.Seconds:00}";
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Disposing disconnects the client. The null check covers a window that never connected.
        client?.Dispose();
    }


    // Név: OnRequestNavigate
    private void OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell open the URI with its default handler.
        var psi = new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        };
        Process.Start(psi);

        e.Handled = true;
    }

}
