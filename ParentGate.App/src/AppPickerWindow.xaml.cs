/*
 * Builds the list behind a program picker dialog. When `only` is null, recent installers from
 * CandidateTracker come first; Start menu shortcuts for this user and all users follow, resolved
 * to their targets, deduplicated and sorted by name. Every entry gets its icon. The list is built
 * on a worker thread once the window has loaded, and the picked entry comes back through Chosen
 * with DialogResult true.
 */
using System.IO;
using System.Windows;

namespace ParentGate.App;

/// <summary>
/// Programs to choose from: the Start menu's (this user's and all users'), and, unless only "apps"
/// are wanted, installers downloaded in the last half hour.
/// </summary>
public partial class AppPickerWindow : Window
{
    public AppPickerWindow(string? only)
    {
        InitializeComponent();
        // The search runs on a worker thread through Task.Run. The await resumes on the
        // dispatcher, so ItemsSource and the loading indicator are set on the UI thread.
        Loaded += async (_, _) =>
        {
            List.ItemsSource = await Task.Run(() => Find(only));
            Loading.Visibility = Visibility.Collapsed;
        };
    }

    public PickItem? Chosen { get; private set; }

    public static PickItem WithIcon(PickItem item) => item with { Icon = RequestWindow.ExtractIcon(item.Path) };

    private static List<PickItem> Find(string? only)
    {
        var items = new List<PickItem>();
        if (only is null)
            foreach (var (path, _) in CandidateTracker.RecentInstallers())
                items.Add(new PickItem { Name = Path.GetFileName(path), Path = path, Detail = "recent download · " + Path.GetDirectoryName(path) });

        string[] menus = [Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                          Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)];
        var apps = new List<PickItem>();
        foreach (var link in menus.Where(Directory.Exists)
                     .SelectMany(menu => Directory.EnumerateFiles(menu, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true })))
        {
            // A shortcut is dropped when it doesn't resolve, or when its target's lowercased
            // extension isn't in RequestWindow.AllowedExtensions.
            if (RequestWindow.TryResolveShortcut(link, out var target, out var args)
                && RequestWindow.AllowedExtensions.Contains(Path.GetExtension(target).ToLowerInvariant()))
                apps.Add(new PickItem { Name = ParentGateShortcut.NameFor(link), Path = target, Args = args, Detail = target });
        }
        // The same target linked from both Start menus appears once. Paths are compared
        // case-insensitively, arguments exactly. Installers are not part of this check and stay
        // ahead of the sorted apps.
        items.AddRange(apps.DistinctBy(a => (a.Path.ToLowerInvariant(), a.Args)).OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase));
        return items.Select(WithIcon).ToList();
    }

    private void OnChoose(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the dialog stays open.
        if (List.SelectedItem is not PickItem item) return;
        Chosen = item;
        DialogResult = true;
    }
}
