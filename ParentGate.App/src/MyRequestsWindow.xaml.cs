/*
 * Lists the current user's past requests by asking the running gate for this user's history and
 * wrapping each entry in a HistoryRow.
 */
using System.Windows;
using System.Windows.Controls;
using ParentGate.Core;

namespace ParentGate.App;

/// <summary>
/// Everything this user has asked for and how each request ended.
/// </summary>
public partial class MyRequestsWindow : Window
{
    public MyRequestsWindow()
    {
        InitializeComponent();
        // Loads once when the window opens, through the same handler that reloads the list later.
        Loaded += (_, _) => OnRefresh(this, new RoutedEventArgs());
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        List<HistoryEntry> entries;
        try
        {
            var request = new IpcRequest { Op = "my-history" };
            entries = (await GatePipeClient.OneShotAsync(request)).History ?? new();
        }
        catch (Exception ex)
        {
            // Empty.Text is replaced only on failure, so a successful load with no entries keeps
            // the window's own empty message.
            Log.Warn("Could not load my requests: " + ex.Message);
            entries = new();
            Empty.Text = "ParentGate isn't running on this PC.";
        }

        List.ItemsSource = entries.Select(h => new HistoryRow(h, this)).ToList();
        Empty.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
