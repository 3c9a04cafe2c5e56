using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LookAtThis.Services;
using LookAtThis.Views;

namespace LookAtThis;

public partial class MainWindow : Window
{
    /// <summary>A tile that leaves the gallery: it rises, shrinks and fades after the given wait,
    /// then is taken off the plane.</summary>
    private void FlyAway(Border cell, double wait)
    {
        double from = cell.Opacity;
        double scale = cell.RenderTransform is ScaleTransform current ? current.ScaleX : 1;
        // Clearing the running opacity animation makes the property fall back to its base value,
        // so the animated value read above is written back first; otherwise the tile would jump to
        // full opacity before fading.
        cell.BeginAnimation(OpacityProperty, null);
        cell.Opacity = from;
        // Clicks pass through a departing tile to whatever lies under it.
        cell.IsHitTestVisible = false;
        Canvas.SetZIndex(cell, 2);
        var scaling = new ScaleTransform(scale, scale);
        var lift = new TranslateTransform();
        var group = new TransformGroup();
        group.Children.Add(scaling);
        group.Children.Add(lift);
        cell.RenderTransform = group;
        var delay = TimeSpan.FromSeconds(wait);
        var span = TimeSpan.FromSeconds(VanishSeconds);
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        var fade = new DoubleAnimation(from, 0, span)
        {
            BeginTime = delay,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
        };
        fade.Completed += (_, _) => GalleryPlane.Children.Remove(cell);
        cell.BeginAnimation(OpacityProperty, fade);
        lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -18, span) { BeginTime = delay, EasingFunction = ease });
        scaling.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale, scale * VanishShrink, span) { BeginTime = delay, EasingFunction = ease });
        scaling.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale, scale * VanishShrink, span) { BeginTime = delay, EasingFunction = ease });
    }

    private void FadeOut(Border cell, double seconds)
    {
        cell.IsHitTestVisible = false;
        var fade = new DoubleAnimation(0, TimeSpan.FromSeconds(seconds));
        fade.Completed += (_, _) => GalleryPlane.Children.Remove(cell);
        cell.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>A tile that comes back drops in from above at the time it was booked for.
    /// False when no landing was booked for this index.</summary>
    private bool LandSortTile(Border cell, int index, double opacity)
    {
        // Removing the booking consumes it, so each landing plays only once. The drop moves the
        // inner Grid while the fade runs on the Border, which leaves the Border's own
        // RenderTransform untouched.
        if (!_sortLanding.Remove(index, out long due) || cell.Child is not Grid body) return false;
        // `due` is on the `Environment.TickCount64` clock in milliseconds. A landing due 250 ms
        // from now starts after 250 ms, and one already overdue starts at once because the wait is
        // clamped at zero.
        var delay = TimeSpan.FromMilliseconds(Math.Max(0L, due - Environment.TickCount64));
        var span = TimeSpan.FromSeconds(VanishSeconds);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var drop = new TranslateTransform(0, -18);
        body.RenderTransform = drop;
        cell.BeginAnimation(OpacityProperty, new DoubleAnimation(0, opacity, span) { BeginTime = delay, EasingFunction = ease });
        drop.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-18, 0, span) { BeginTime = delay, EasingFunction = ease });
        return true;
    }

    private void UpdateSortCounter()
    {
        if (_sort is not { } s) return;
        if (!_sortLaidOut)
        {
            // Until layout is done, the total number of gallery files is shown instead of what is
            // left.
            SortCounterText.Text = string.Format(LocalizationService.Get("str_Sort_Loading"), _galleryFiles.Count);
            return;
        }
        int left = SortRemainingCount;
        string text = left == 0 ? LocalizationService.Get("str_Sort_Done")
            : string.Format(LocalizationService.Get("str_Sort_Remaining"), left);
        int aside = s.AsidePaths.Count;
        if (aside > 0)
            text += "   ·   " + (aside == 1 ? LocalizationService.Get("str_Sort_Out1")
                : string.Format(LocalizationService.Get("str_Sort_OutN"), aside));
        SortCounterText.Text = text;
    }

    private void UpdateSortCaption(int index)
    {
        if (_sort is not { } s || index < 0 || index >= _galleryFiles.Count) return;
        string caption = Path.GetFileName(_galleryFiles[index]);
        // A moved tile shows no file name, but the selection count is still added without a
        // leading separator.
        if (s.Gone.ContainsKey(index)) caption = "";
        else if (s.Aside.Contains(index)) caption += "   ·   " + LocalizationService.Get("str_Sort_OutTile");
        if (s.Selected.Count > 1)
            caption += (caption.Length > 0 ? "   ·   " : "") + string.Format(LocalizationService.Get("str_Sort_SelectedN"), s.Selected.Count);
        GalleryCaptionText.Text = caption;
    }

    private static string FilesLabel(int count) =>
        count == 1 ? LocalizationService.Get("str_Sort_Files1")
            : string.Format(LocalizationService.Get("str_Sort_FilesN"), count);

    /// <summary>Opens the folder picker for the selection; with nothing selected, the tile under
    /// the cursor is selected first.</summary>
    private void OpenSortPicker()
    {
        if (_sort is not { } s || _galleryTiles.Count == 0) return;
        // The tile under the cursor is added only when no selected tile is still available.
        if (!s.Selected.Any(SortAvailable) && SortAvailable(_gallerySelected))
        {
            s.Selected.Add(_gallerySelected);
            RedecorateSort();
        }
        int count = s.Selected.Count(SortAvailable);
        if (count == 0) return;
        _sortPickerOpen = true;
        // This stays set until the first key reaches `HandleSortPickerKey` or the picker closes.
        _sortSwallowText = true;
        ResetSortPreview();
        SortPickerTitle.Text = FilesLabel(count) + "  →";
        // The query is cleared before ranking so the list opens unfiltered.
        SortQueryBox.Text = "";
        RefreshSortPicker();
        SortPicker.Visibility = Visibility.Visible;
        FreezeSortRows();
        SortPicker.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
        SortQueryBox.Focus();
        Keyboard.Focus(SortQueryBox);
        RescanSortTargets(s);
    }

    /// <summary>Measures the rows once and pins the list to that height, so narrowing the query
    /// does not make the picker jump.</summary>
    private void FreezeSortRows()
    {
        // Height NaN lets the list size to its rows, capped at 420. The measured height is then
        // pinned, and the second layout pass gives the clip and beam the pinned size.
        SortRowsScroll.Height = double.NaN;
        SortRowsScroll.MaxHeight = 420;
        SortPicker.UpdateLayout();
        SortRowsScroll.Height = SortRowsScroll.ActualHeight;
        SortPicker.UpdateLayout();
        ClipSortPicker();
        StartSortPickerBeam();
    }

    /// <summary>Completes when the latest rescan of the targets has been handled on the UI thread.</summary>
    internal Task SortTargetsScanned { get; private set; } = Task.CompletedTask;
    /// <summary>Reads the target list off-thread and applies it when it can sort and differs from
    /// the one in use; an open picker is retargeted.</summary>
    private void RescanSortTargets(SortSession s)
    {
        // Only one scan runs at a time; a request made while one is running is dropped, not
        // queued.
        if (_sortTargetsScanning) return;
        _sortTargetsScanning = true;
        string folder = s.Folder;
        // The continuation runs on the default scheduler and only posts to the dispatcher. Unwrap
        // makes `SortTargetsScanned` complete after the UI-thread handler has run, not when the
        // read ends.
        SortTargetsScanned = Task.Run(() => SortTargets.Load(folder)).ContinueWith(read =>
            Dispatcher.BeginInvoke(() =>
            {
                _sortTargetsScanning = false;
                // The scanning flag is cleared before any early return so a failed read does not
                // block later rescans. A result that arrives after the session was replaced or
                // ended is dropped.
                if (!read.IsCompletedSuccessfully || !ReferenceEquals(_sort, s)) return;
                var setup = read.Result;
                // A list that cannot sort, or one equal to the current list, leaves the picker
                // untouched.
                if (!setup.CanSort || SameTargets(setup.Targets, s.Setup.Targets)) return;
                s.Setup = setup;
                if (_sortPickerOpen) RetargetSortPicker();
            }).Task, TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Targets are compared by position, so the same folders in a new order count as different.
    /// Paths compare ignoring case, display texts exactly.
    /// </summary>
    private static bool SameTargets(IReadOnlyList<SortTarget> a, IReadOnlyList<SortTarget> b) =>
        a.Count == b.Count && a.Zip(b).All(p => p.First.Exists == p.Second.Exists
            && string.Equals(p.First.FullPath, p.Second.FullPath, StringComparison.OrdinalIgnoreCase)
            && p.First.Display == p.Second.Display);

    /// <summary>The list arrived while the picker is open: keep the chosen folder and its row where
    /// they are. The choice is found by path, not by the index it had in the list that was on show.</summary>
    private void RetargetSortPicker()
    {
        // The chosen path is read before the refresh because `RefreshSortPicker` resets
        // `_sortChoice` to the first row or -1.
        string? chosen = _sortChoice >= 0 && _sortChoice < _sortRanked.Count ? _sortRanked[_sortChoice].FullPath : null;
        RefreshSortPicker();
        if (chosen is not null)
        {
            int k = _sortRanked.ToList().FindIndex(t => t.Exists && string.Equals(t.FullPath, chosen, StringComparison.OrdinalIgnoreCase));
            // When the folder is no longer in the list, the choice stays where the refresh put it.
            if (k >= 0 && k != _sortChoice)
            {
                _sortChoice = k;
                PaintSortChoice();
            }
        }
        // Query-less, the rows are pinned to the height of the new list.
        if (SortQueryBox.Text.Length == 0) FreezeSortRows();
    }

    private void CloseSortPicker()
    {
        if (!_sortPickerOpen) return;
        _sortPickerOpen = false;
        _sortSwallowText = false;
        ResetSortPreview();
        _sortPickerBeam?.Stop();
        SortPicker.BeginAnimation(OpacityProperty, null);
        SortPicker.Visibility = Visibility.Collapsed;
        Focus();
    }

    /// <summary>Navigation keys of the open picker, whatever surface the typing caret is on. The
    /// function keys F1 to F5 are swallowed as well. True = the picker took the key.</summary>
    private bool HandleSortPickerKey(Key key)
    {
        // Any key reaching the picker ends the swallowing of typed text.
        _sortSwallowText = false;
        switch (key)
        {
            case Key.Escape:
                CloseSortPicker();   // gentle undo of the open: the selection made in the gallery remains
                return true;
            case Key.Enter:
                CommitSortPicker();
                return true;
            case Key.Down or Key.Up:
                MoveSortChoice(key == Key.Down ? 1 : -1);
                return true;
            case Key.PageDown or Key.PageUp:
                MoveSortChoice(key == Key.PageDown ? 8 : -8);
                return true;
            case Key.Tab:
                ToggleSortPreview();
                return true;
            case Key.F1 or Key.F2 or Key.F3 or Key.F4 or Key.F5:
                return true;
        }
        return false;
    }

    /// <summary>Enter, and a click on a row: closes the picker and moves the selection into the
    /// chosen folder.</summary>
    internal void CommitSortPicker()
    {
        if (!_sortPickerOpen || _sortChoice < 0 || _sortChoice >= _sortRanked.Count) return;
        var target = _sortRanked[_sortChoice];
        // The target is taken before closing, while `_sortChoice` still indexes the shown list.
        CloseSortPicker();
        MoveSelection(target);
    }

    /// <summary>Arrow keys step over rows with nothing in them; the cursor simply does not move when
    /// only unavailable rows lie ahead.</summary>
    private void MoveSortChoice(int delta)
    {
        if (_sortRanked.Count == 0) return;
        int dir = Math.Sign(delta);
        int k = _sortChoice;
        // Each step skips rows whose folder is missing, and the walk stops at the last existing
        // row it reached. From -1, Down lands on the first existing row and Up does nothing.
        // PageDown with only three existing rows below stops on the third.
        for (int step = 0; step < Math.Abs(delta); step++)
        {
            int next = k + dir;
            while (next >= 0 && next < _sortRanked.Count && !_sortRanked[next].Exists) next += dir;
            if (next < 0 || next >= _sortRanked.Count) break;
            k = next;
        }
        if (k == _sortChoice) return;
        _sortChoice = k;
        PaintSortChoice();
    }

    /// <summary>Ranks the targets against the query and rebuilds the rows; the first row is chosen
    /// when its folder exists.</summary>
    private void RefreshSortPicker()
    {
        if (_sort is not { } s) return;
        string query = SortQueryBox.Text;
        _sortRanked = SortSearch.Rank(s.Setup.Targets, query, s.Recent);
        // When the top match is missing nothing is chosen, and Enter does nothing until an arrow
        // key picks an existing row.
        _sortChoice = _sortRanked.Count > 0 && _sortRanked[0].Exists ? 0 : -1;
        SortRows.Children.Clear();
        if (_sortRanked.Count == 0)
        {
            SortRows.Children.Add(new TextBlock
            {
                Text = LocalizationService.Get("str_Sort_NoMatch"),
                Foreground = FindResource("TextFaint") as Brush,
                FontFamily = new FontFamily("Segoe UI"), FontSize = 14,
                Margin = new Thickness(14, 8, 14, 8),
            });
            FollowSortPreview(force: false);
            return;
        }
        // Only the first 300 ranked targets get rows, but `SortPickerSure` and the arrow keys
        // still count the whole ranked list.
        for (int k = 0; k < _sortRanked.Count && k < 300; k++)
            SortRows.Children.Add(SortRow(k, query, s.Recent));
        PaintSortChoice();
        SortRowsScroll.ScrollToTop();
    }

    /// <summary>One picker row: matched characters are highlighted, the folder's name is drawn
    /// brighter than the path around it, and missing folders are faint. A tag marks missing, last
    /// used and recent folders.</summary>
    private Border SortRow(int k, string query, IReadOnlyList<string> recent)
    {
        var t = _sortRanked[k];
        string display = t.Display;
        // `frame` is where the name starts inside the display text. For display "Photos\Cats" and
        // name "Cats" it is 7, so characters 7 to 11 are drawn as the name.
        int frame = display.Length - t.Name.Length;
        // With a blank query, or when `Match` finds nothing, no characters are highlighted.
        var match = query.Trim().Length > 0 ? SortSearch.Match(display, query) ?? [] : [];
        var cut = new SortedSet<int> { 0, frame, display.Length };
        foreach (var r in match) { cut.Add(r.From); cut.Add(r.From + r.Len); }
        var text = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI"), FontSize = 15,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        };
        // Cut points outside the text, such as a negative `frame`, are dropped; the set already
        // removed duplicates.
        var stops = cut.Where(c => c >= 0 && c <= display.Length).ToList();
        for (int i = 0; i < stops.Count - 1; i++)
        {
            int from = stops[i], to = stops[i + 1];
            if (to <= from) continue;
            // Every match start and end is a cut point, so a segment lies wholly inside a match or
            // wholly outside it. Testing its first character is enough.
            bool hit = match.Any(r => from >= r.From && from < r.From + r.Len);
            var run = new Run(display[from..to]);
            if (!t.Exists) run.Foreground = FindResource("TextFaint") as Brush;
            else if (hit)
            {
                run.Foreground = FindResource("SortMatchText") as Brush;
                run.Background = FindResource("SortMatch") as Brush;
                run.FontWeight = FontWeights.SemiBold;
            }
            else run.Foreground = FindResource(from >= frame ? "TextPrimary" : "TextMuted") as Brush;
            text.Inlines.Add(run);
        }
        // Missing wins over every other tag, and the last-used and recent tags appear only while
        // the query is empty.
        string? tag = !t.Exists ? LocalizationService.Get("str_Sort_Missing")
            : query.Trim().Length > 0 ? null
            : recent.Count > 0 && string.Equals(recent[0], t.FullPath, StringComparison.OrdinalIgnoreCase) ? LocalizationService.Get("str_Sort_Last")
            : recent.Contains(t.FullPath, StringComparer.OrdinalIgnoreCase) ? LocalizationService.Get("str_Sort_Recent")
            : null;
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(text);
        if (tag is not null)
        {
            var tagt = new TextBlock
            {
                Text = tag, Foreground = FindResource("TextFaint") as Brush,
                FontFamily = new FontFamily("Segoe UI"), FontSize = 11.5,
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(tagt, 1);
            row.Children.Add(tagt);
        }
        // PaintSortChoice finds a row's index through this `Tag`.
        var r2 = new Border
        {
            Tag = k, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 0, 3),
            BorderThickness = new Thickness(1), Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
            Child = row,
        };
        if (t.Exists)
        {
            r2.Cursor = Cursors.Hand;
            // Hovering chooses a row without scrolling it into view.
            r2.MouseEnter += (_, _) => { if (_sortChoice != k) { _sortChoice = k; PaintSortChoice(false); } };
            r2.MouseLeftButtonUp += (_, e2) => { e2.Handled = true; _sortChoice = k; CommitSortPicker(); };
        }
        return r2;
    }

    /// <summary>True when a query leaves exactly one existing folder in the list and that folder
    /// is the chosen row.</summary>
    internal bool SortPickerSure => _sortPickerOpen && SortQueryBox.Text.Trim().Length > 0
        && _sortRanked.Count(t => t.Exists) == 1 && _sortChoice >= 0 && _sortChoice < _sortRanked.Count
        && _sortRanked[_sortChoice].Exists;

    private void PaintSortChoice(bool bringIntoView = true)
    {
        bool sure = SortPickerSure;
        foreach (var child in SortRows.Children)
        {
            if (child is not Border b) continue;
            if (b.Tag is not int k) continue;
            bool choice = k == _sortChoice;
            b.Background = choice ? FindResource(sure ? "SortRowSure" : "SortRowChosen") as Brush : Brushes.Transparent;
            b.BorderBrush = choice ? FindResource(sure ? "SortRowSureEdge" : "SortRowChosenEdge") as Brush : Brushes.Transparent;
            if (choice && bringIntoView) b.BringIntoView();
        }
        FollowSortPreview(force: false);
    }

    /// <summary>Moves the selected tiles into the chosen folder: the tiles leave in a wave from the
    /// cursor, the step goes on the undo stack and the files are moved in the background.</summary>
    private void MoveSelection(SortTarget target)
    {
        if (_sort is not { } s || !target.Exists) return;
        // Indices are sorted ascending, so `files` and the undo step keep gallery order.
        var picked = s.Selected.Where(SortAvailable).OrderBy(i => i).ToList();
        if (picked.Count == 0) return;
        var files = picked.Select(i => _galleryFiles[i]).ToList();
        // Playback of any picked file is stopped before the file is moved.
        if (picked.Contains(_hoverPlaying)) StopHoveredGif();
        if (picked.Contains(ClipIndex)) StopClip();
        if (_current is { } cur && files.Contains(cur.Path, StringComparer.OrdinalIgnoreCase)) StopPlayback();
        // Session state marks the tiles gone at once, before any file has actually moved.
        foreach (int k in picked) s.Gone[k] = target.Name;
        foreach (var p in files) s.Departed.Add(p);
        s.Selected.Clear();
        // Most recently used comes first in the next picker.
        s.Recent.RemoveAll(p => string.Equals(p, target.FullPath, StringComparison.OrdinalIgnoreCase));
        s.Recent.Insert(0, target.FullPath);
        var step = new MoveStep(target.Name);
        step.Items.AddRange(files.Select(p => new Moved(p)));
        // The step is pushed before the move runs; each item's `To` is filled in by the background
        // work.
        s.Undo.Push(step);
        // Wave timing by distance from the cursor.
        var waves = SortWave(picked, _gallerySelected);
        foreach (int k in picked)
            Rerealize(k, waves.GetValueOrDefault(k), null);
        AdvanceSortCursor(picked);
        UpdateSortCounter();
        // One caption for the whole set: the count and the folder's name.
        FlashGalleryCaption(string.Format(LocalizationService.Get("str_Sort_Moved"),
            FilesLabel(files.Count), target.Name), SortMovedSeconds);
        // The path is copied so the background work does not read `target`.
        string destination = target.FullPath;
        EnqueueSort(() =>
        {
            foreach (var m in step.Items)
                try { m.To = FileMover.Move(m.From, destination); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { m.To = null; LastSortFailure = $"{Path.GetFileName(m.From)} : {e.GetType().Name} — {e.Message}"; }
        }, () => AfterMove(s, step));
    }
}
