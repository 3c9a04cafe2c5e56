using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LookAtThis.Services;

namespace LookAtThis.Views;

/// <summary>
/// The folders panel (F2): the drives, then the open folder's trail from its drive down, then its
/// sub-folders, each with the count of pictures directly inside it. The listing is read off the UI
/// thread, since a slow drive or a large folder must not freeze the window.
/// </summary>
public sealed class FolderPanel : Border
{
    private readonly StackPanel _rows = new();
    /// <summary>Counts the folders opened, so a listing that arrives after the next was asked for
    /// is dropped.</summary>
    private int _generation;

    /// <summary>Raised with the full path of the folder clicked.</summary>
    public event Action<string>? FolderChosen;

    public FolderPanel()
    {
        Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _rows };
    }

    /// <summary>Lists <paramref name="folder"/>; an empty path lists the drives alone.</summary>
    public void Open(string folder)
    {
        int generation = ++_generation;
        Task.Run(() => (
            Drives: FolderBrowser.Children(""),
            Trail: FolderBrowser.Trail(folder),
            Children: FolderBrowser.Children(folder).Select(c => (Entry: c, Tally: FolderBrowser.Read(c.FullPath))).ToList()))
            .ContinueWith(read => Dispatcher.BeginInvoke(() =>
            {
                if (generation != _generation || !read.IsCompletedSuccessfully) return;
                var (drives, trail, children) = read.Result;
                _rows.Children.Clear();
                foreach (var drive in drives) _rows.Children.Add(Row(drive.Name, drive.FullPath, 0, "TextMuted", null));
                if (folder.Length == 0) return;
                _rows.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6), Opacity = 0.3 });
                // Each level of the trail is indented one step further; the open folder is brightest.
                for (int i = 0; i < trail.Count; i++)
                    _rows.Children.Add(Row(trail[i].Name, trail[i].FullPath, i, i == trail.Count - 1 ? "TextPrimary" : "TextMuted", null));
                foreach (var (entry, tally) in children)
                    _rows.Children.Add(Row(entry.Name + (tally.HasChildren ? "  ›" : ""), entry.FullPath, trail.Count,
                        tally.Images > 0 ? "TextPrimary" : "TextFaint", tally.Images > 0 ? tally.Images.ToString() : null));
            }), TaskScheduler.Default);
    }

    /// <summary>One clickable folder: its name, indented by <paramref name="depth"/>, and its count at
    /// the right.</summary>
    private Border Row(string name, string path, int depth, string brush, string? count)
    {
        var row = new DockPanel();
        if (count is not null)
        {
            var tally = new TextBlock { Text = count, FontSize = 12, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            tally.SetResourceReference(TextBlock.ForegroundProperty, "TextFaint");
            DockPanel.SetDock(tally, Dock.Right);
            row.Children.Add(tally);
        }
        var label = new TextBlock { Text = name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        label.SetResourceReference(TextBlock.ForegroundProperty, brush);
        row.Children.Add(label);
        var cell = new Border
        {
            Child = row,
            Padding = new Thickness(8 + 12 * Math.Min(depth, 8), 4, 8, 4),
            CornerRadius = new CornerRadius(4),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = path,
        };
        cell.MouseLeftButtonUp += (_, _) => FolderChosen?.Invoke(path);
        return cell;
    }
}
