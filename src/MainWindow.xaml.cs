using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using LookAtThis.Models;
using LookAtThis.Services;
using LookAtThis.Views;

namespace LookAtThis;

public partial class MainWindow
{
    private void SayNoSort(SortSetup setup)
    {
        var text = setup.Status switch
        {
            SortSetupStatus.Missing => LocalizationService.Get("str_Sort_NoJson"),
            SortSetupStatus.Invalid => setup.ErrorLine > 0
                ? string.Format(LocalizationService.Get("str_Sort_JsonSyntax"), setup.ErrorLine)
                : LocalizationService.Get("str_Sort_JsonShape"),
            _ => LocalizationService.Get("str_Sort_NoTarget"),
        };
        // The notice goes to whichever caption is on screen.
        if (_galleryOpen)
            FlashGalleryCaption(text, SortNoticeSeconds);
        else
            FlashLegend(text, SortNoticeSeconds);
    }
    private void SortLaidOut()
    {
        if (_sort is not { } s) return;
        if (!SortAvailable(_gallerySelected))
        {
            // Arriving in sort mode on a tile the sort cannot take: step to the nearest
            // available tile, forward first.
            var next = StepAvailable(_gallerySelected, 1);
            if (next < 0) next = StepAvailable(_gallerySelected, -1);
            // When no tile is available either way, the cursor stays where it is.
            if (next >= 0) SelectGallery(next, true);
        }
        // An empty selection is seeded with the cursor tile, so the sort always starts with
        // something picked.
        if (s.Selected.Count == 0 && SortAvailable(_gallerySelected)) s.Selected.Add(_gallerySelected);
        if (s.Anchor < 0) s.Anchor = _gallerySelected;
        _sortLaidOut = true;
        RedecorateSort();
        UpdateSortCounter();
        UpdateGalleryCaption(_gallerySelected);
    }

    // -------------------------------------------------------------
    // Sort-mode keys
    // -------------------------------------------------------------
    private void HandleSortKey(Key key)
    {
        // The peek panel gets the key first, told whether Ctrl is held; whatever it leaves
        // goes to the grid.
        if (HandleSortPeekKey(key, ReadModifiers() is var m && m.HasFlag(ModifierKeys.Control))) return;
        HandleSortGridKey(key);
        // This also runs after keys that closed or reopened the sort.
        FollowSortPeek();
    }

    private void HandleSortGridKey(Key key)
    {
        var m = ReadModifiers();
        bool ctrl = m.HasFlag(ModifierKeys.Control);

        switch (key)
        {
            case Key.Escape or Key.F4:
                CloseSort(false);
                return;
            case Key.F3:
                CloseGallery(true, true);
                OpenGallery(null, null);
                return;
            case Key.F1:
                TogglePanel();
                return;
            case Key.F2:
                ToggleBrowser();
                return;
            case Key.F or Key.F11:
                ToggleFullScreen();
                return;
            case Key.R or Key.F5:
                RefreshSort();
                return;
            case Key.Z when ctrl:
                UndoSort();
                return;
        }

        // Keys above this point work with an empty gallery; the ones below need tiles.
        if (_galleryTiles.Count == 0) return;

        switch (key)
        {
            case Key.Enter:
                // On a hole Enter does nothing. Tiles set aside may still close the sort with its
                // result.
                if (SortAvailable(_gallerySelected) || _sort!.Aside.Contains(_gallerySelected))
                    CloseSort(true);
                break;
            case Key.Delete:
                ToggleAside();
                break;
            case Key.Space when ctrl:
                ToggleSortAtCursor();
                break;
            case Key.Left:
            case Key.Right:
                MoveSortCursor(StepAvailable(_gallerySelected, key == Key.Left ? -1 : 1), m);
                break;
            case Key.Up:
            case Key.Down:
                MoveSortCursor(RowAvailable(_gallerySelected, key == Key.Up ? -1 : 1), m);
                break;
            case Key.PageUp or Key.PageDown:
            {
                // A page is the rows that fit, minus one. For example, an 800 px layer with 192 px
                // rows gives 800 / 200 = 4, so 3 rows. Max(1) still moves one row when the layer
                // is short or has no height yet.
                var page = Math.Max(1, (int)(GalleryLayer.ActualHeight / (_config.GalleryRowHeight + GalleryGap)) - 1);
                MoveSortCursor(RowAvailable(_gallerySelected, (key == Key.PageUp ? -1 : 1) * page), m);
                break;
            }
            // Scanning from -1 makes tile 0 the first candidate.
            case Key.Home: MoveSortCursor(StepAvailable(-1, 1), m); break;
            // Scanning from Count makes the last tile the first candidate.
            case Key.End: MoveSortCursor(StepAvailable(_galleryFiles.Count, -1), m); break;
            case Key.M: OpenSortPicker(); break;
            case Key.A when ctrl: SelectAllSort(); break;
            case Key.P when !ctrl:
                ToggleTileMedia(_gallerySelected);
                break;
        }
    }

    /// <summary>Next/previous tile the sort may record, in <paramref name="direction"/>;
    /// -1 when there is none.</summary>
    private int StepAvailable(int from, int direction)
    {
        // The start itself is never tested, which is what lets Home and End pass -1 and Count.
        for (int i = from + direction; i >= 0 && i < _galleryFiles.Count; i += direction)
            if (SortAvailable(i)) return i;
        return -1;
    }

    /// <summary>The available tile <paramref name="rows"/> rows away, nearest the horizontal
    /// centre of the start tile; -1 keeps the cursor put.</summary>
    private int RowAvailable(int from, int rows)
    {
        if (from < 0 || from >= _galleryTiles.Count) return -1;
        var start = _galleryTiles[from];
        var last = _galleryTiles[^1].Row;
        var centre = start.X + start.Width / 2;
        int direction = Math.Sign(rows);
        // The target is clamped to the grid. For example, start row 2 with PageUp by 5 gives row
        // 0. When the clamp leaves it on the start row, as with Up on the first row, nothing
        // moves.
        int target = Math.Clamp(start.Row + rows, 0, last);
        if (target == start.Row) return -1;
        for (int row = target; row >= 0 && row <= last; row += direction)
        {
            if (row == start.Row) continue;
            // A row the sorted pictures have thinned still has to reach the ones left on it.
            int i = NearestAvailableInRow(row, centre);
            if (i >= 0) return i;
        }
        // Nothing available from the target onwards: look back between the target and the
        // start row.
        for (int row = target - direction; (row - start.Row) * direction > 0; row -= direction)
        {
            int i = NearestAvailableInRow(row, centre);
            if (i >= 0) return i;
        }
        return -1;
    }

    /// <summary>The available tile of <paramref name="row"/> whose centre lies closest to x;
    /// -1 when the whole row is holes.</summary>
    private int NearestAvailableInRow(int row, double centre)
    {
        int best = -1;
        double gap = double.MaxValue;
        for (int i = 0; i < _galleryTiles.Count; i++)
        {
            var t = _galleryTiles[i];
            if (t.Row != row || !SortAvailable(i)) continue;
            double d = Math.Abs(t.X + t.Width / 2 - centre);
            // On equal distance the tile with the lower index wins.
            if (d >= gap) continue;
            gap = d;
            best = i;
        }
        return best;
    }

    /// <summary>Move the sort cursor to <paramref name="target"/> -- the one place the grid's
    /// jump keys land, so plain, <b>Ctrl</b> and <b>Shift</b> are a single mapping each:
    /// plain selects just that tile, <b>Ctrl</b> keeps what is selected,
    /// <b>Shift</b> is a range from the anchor.</summary>
    private void MoveSortCursor(int target, ModifierKeys modifiers)
    {
        if (target < 0 || _sort is not { } s) return;
        bool toggle = (modifiers & ModifierKeys.Control) != 0;
        bool ranged = (modifiers & ModifierKeys.Shift) != 0;
        // Shift moves take no snapshot, so extending a range never pushes an undo step.
        var before = ranged ? null : SnapshotSelection();
        SelectGallery(target, true);
        // Without an anchor, Shift falls through to the plain or Ctrl handling below.
        if (ranged && s.Anchor >= 0) SelectSortRange(target, toggle);
        else if (!toggle) { s.Selected.Clear(); s.Selected.Add(target); s.Anchor = target; }
        KeepIfLost(before);
        RedecorateSort();
        UpdateGalleryCaption(target);
    }

    // -------------------------------------------------------------
    // Sort selection
    // -------------------------------------------------------------

    /// <summary>Capture the current selection of two or more tiles so a change that is about
    /// to replace it can be undone; null otherwise.</summary>
    private SelectionStep? SnapshotSelection()
    {
        if (_sort is not { } s) return null;
        // Only available tiles are recorded, in index order. A selection of one tile is not worth
        // an undo step.
        var order = s.Selected.Where(SortAvailable).Order().ToList();
        if (order.Count < 2) return null;
        var paths = new List<string>();
        foreach (var i in order) paths.Add(_galleryFiles[i]);
        return new SelectionStep(paths, PathAt(_gallerySelected), PathAt(s.Anchor));

        string? PathAt(int i) => i >= 0 && i < _galleryFiles.Count ? _galleryFiles[i] : null;
    }

    /// <summary>Push the snapshot onto the undo stack unless every file in it is still
    /// selected.</summary>
    private void KeepIfLost(SelectionStep? before)
    {
        if (before is null || _sort is not { } s) return;
        // The indexes are checked against the file list before lookup, and paths compare
        // case-insensitively.
        var now = s.Selected.Where(i => i >= 0 && i < _galleryFiles.Count)
                            .Select(i => _galleryFiles[i])
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A step is pushed only when at least one file left the selection; pure additions push
        // nothing.
        if (before.Paths.Any(p => !now.Contains(p))) s.Undo.Push(before);
    }

    /// <summary>Put the selection back from a snapshot, naming the files rather than their
    /// indexes: some of them may have moved away since. Returns false when nothing
    /// survived.</summary>
    private bool RestoreSelection(SelectionStep step)
    {
        if (_sort is not { } s) return false;

        var paths = step.Paths.Select(p => IndexOf(_galleryFiles, p))
                              .Where(SortAvailable).Order().ToList();
        if (paths.Count == 0) return false;

        int cursor = step.Cursor is null ? -1 : IndexOf(_galleryFiles, step.Cursor);
        // If the cursor's file is missing or has moved away, the cursor lands on the first
        // restored tile.
        if (cursor < 0 || s.Gone.ContainsKey(cursor)) cursor = paths[0];
        int anchor = step.Anchor is null ? -1 : IndexOf(_galleryFiles, step.Anchor);
        s.Selected.Clear();
        s.Selected.UnionWith(paths);
        s.Anchor = anchor >= 0 ? anchor : paths[0];
        SelectGallery(cursor, true);
        RedecorateSort();
        UpdateGalleryCaption(cursor);
        return true;
    }

    /// <summary>Shift+cursor / Shift+click range from the anchor. Ctrl keeps the earlier tiles (an empty
    /// stretch between them is simply not selected); otherwise the selection becomes the range.</summary>
    private void SelectSortRange(int index, bool keep)
    {
        if (_sort is not { } s || s.Anchor < 0) return;
        // Base is captured once, from the selection as it stood before the first Shift step. Later
        // Shift moves from the same anchor are rebuilt against it rather than piling up earlier
        // ranges.
        if (s.Base is null)
        {
            s.Base = [];
            foreach (var i in s.Selected) s.Base.Add(i);
        }
        // Without Ctrl the kept tiles are dropped from Base as well, so a later Ctrl+Shift step no
        // longer brings them back.
        if (!keep) s.Base.Clear();
        s.Selected.Clear();
        s.Selected.UnionWith(s.Base.Where(SortAvailable));
        // The range runs either way from the anchor. For example, anchor 9 and index 4 cover tiles
        // 4 to 9, skipping any that are not available.
        int from = Math.Min(s.Anchor, index), to = Math.Max(s.Anchor, index);
        for (int i = from; i <= to; i++) if (SortAvailable(i)) s.Selected.Add(i);
    }

    /// <summary>Ctrl+Space: add or remove the tile under the cursor and make it the anchor.</summary>
    private void ToggleSortAtCursor()
    {
        if (_sort is not { } s || !SortAvailable(_gallerySelected)) return;
        var before = SnapshotSelection();
        if (!s.Selected.Remove(_gallerySelected)) s.Selected.Add(_gallerySelected);
        s.Anchor = _gallerySelected;
        KeepIfLost(before);
        RedecorateSort();
        UpdateGalleryCaption(_gallerySelected);
    }

    internal void ClickSortTile(int index)
    {
        // Clicks on holes are ignored.
        if (_sort is not { } s || index < 0 || index >= _galleryFiles.Count || s.Gone.ContainsKey(index)) return;
        var modifiers = ReadModifiers();
        bool toggle = (modifiers & ModifierKeys.Control) != 0;
        bool ranged = (modifiers & ModifierKeys.Shift) != 0;
        var before = SnapshotSelection();
        SelectGallery(index, false);
        // A tile set aside never joins the selection. Clicking it empties the selection and
        // anchors there.
        if (s.Aside.Contains(index)) { s.Selected.Clear(); s.Anchor = index; }
        else if (ranged && s.Anchor >= 0) SelectSortRange(index, toggle);
        else if (toggle) { if (!s.Selected.Remove(index)) s.Selected.Add(index); s.Anchor = index; }
        else { s.Selected.Clear(); s.Selected.Add(index); s.Anchor = index; }
        KeepIfLost(before);
        RedecorateSort();
        UpdateGalleryCaption(index);
    }

    /// <summary>Ctrl+A: every tile the sort may record; holes and tiles set aside stay out.</summary>
    private void SelectAllSort()
    {
        if (_sort is not { } s) return;
        s.Selected.Clear();
        // Ctrl+A replaces the selection without a snapshot, so it adds no undo step.
        for (int i = 0; i < _galleryFiles.Count; i++) if (SortAvailable(i)) s.Selected.Add(i);
        RedecorateSort();
        UpdateGalleryCaption(_gallerySelected);
    }

    /// <summary>A placeholder where a picture was moved away, labelled with where it went.</summary>
    private void RealizeSortHole(GalleryTile tile, string where)
    {
        var hole = new Border
        {
            Width = tile.Width,
            Height = tile.Height,
            CornerRadius = new CornerRadius(4),
            Background = (Brush)FindResource("SortHoleFill"),
            BorderBrush = (Brush)FindResource("SortHoleEdge"),
            BorderThickness = new Thickness(1),
            Tag = tile.Index,
            Opacity = 0,
            IsHitTestVisible = false,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
        };
        // An empty destination leaves the hole unlabelled.
        if (where.Length > 0)
            hole.Child = new TextBlock
            {
                Text = "→ " + where,
                Foreground = (Brush)FindResource("TextFaint"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6),
            };
        Canvas.SetLeft(hole, GalleryMargin + tile.X);
        Canvas.SetTop(hole, _galleryTop + tile.Y);
        GalleryPlane.Children.Add(hole);
        // Holes join the realized map, so RedecorateSort reaches them too. DecorateSortTile then
        // leaves them alone because their child is never a Grid.
        _galleryRealized[tile.Index] = hole;
        // A hole the cursor already sits on lands in step with its selection outline.
        Reveal(hole, tile.Index, 1, _galleryWave == null ? 0 : GalleryRevealAt(tile.Index));
        if (tile.Index == _gallerySelected) PlaceGallerySelection();
    }

    /// <summary>Freeze a shared decoration geometry -- frozen objects may be touched from any thread and
    /// let WPF skip change tracking.</summary>
    private static Geometry Frozen(Geometry geometry) { geometry.Freeze(); return geometry; }

    /// <summary>The sorting-mode decorations of one realized tile, reconciled against the current
    /// state: rings while selected, a dimming and "Out" label while aside, and the
    /// selection tick in the corner.</summary>
    private void DecorateSortTile(Border cell, int index)
    {
        if (_sort is not { } s || cell.Child is not Grid grid) return;
        var wanted = (selected: s.Selected.Contains(index), aside: s.Aside.Contains(index));
        // The selected/aside pair is cached per cell. A cell whose state is unchanged keeps its
        // elements, which makes calling RedecorateSort often cheap.
        if (_sortDecorated.TryGetValue(cell, out var prior) && prior.Value == wanted) return;
        _sortDecorated.AddOrUpdate(cell, new StrongBox<(bool, bool)>(wanted));
        // Only elements tagged SortDecor are removed, so the thumbnail and other children stay.
        // Walking backwards keeps the unvisited indexes valid while removing.
        for (int i = grid.Children.Count - 1; i >= 0; i--)
            if (grid.Children[i] is FrameworkElement f && ReferenceEquals(f.Tag, SortDecor))
                grid.Children.RemoveAt(i);

        bool aside = s.Aside.Contains(index);
        var thumb = TileImage(cell);
        // Aside tiles show their picture at 0.22 opacity. Every other state restores full opacity.
        if (thumb != null) thumb.Opacity = aside ? 0.22 : 1;
        if (aside)
        {
            grid.Children.Add(new TextBlock
            {
                Tag = SortDecor,
                Text = LocalizationService.Get("str_Sort_OutTile"),
                Foreground = (Brush)FindResource("TextMuted"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            });
        }

        // Rings and tick are drawn only for selected tiles. An aside tile keeps just the dimming
        // and label.
        if (!s.Selected.Contains(index)) return;
        // The rings nest without gaps. The outer ring is 1.5 px, the light band runs from 1.5 to
        // 4.5 px, and the inner accent starts at 4.5 px, with corner radii 4, 3 and 2 following
        // inward.
        grid.Children.Add(new Grid
        {
            Tag = SortDecor,
            IsHitTestVisible = false,
            Children =
            {
                // A dark outer ring, a light band inside it and a thin inner accent.
                new Border
                {
                    BorderBrush = (Brush)FindResource("SortRingDark"),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(4),
                },
                new Border
                {
                    BorderBrush = (Brush)FindResource("SortRingLight"),
                    BorderThickness = new Thickness(3),
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(1.5),
                },
                new Border
                {
                    BorderBrush = (Brush)FindResource("SortRingInner"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(4.5),
                },
            },
        });
        grid.Children.Add(new Grid
        {
            Tag = SortDecor,
            IsHitTestVisible = false,
            Width = 20, Height = 20,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 9, 9, 0),
            Children =
            {
                new System.Windows.Shapes.Ellipse
                {
                    Fill = (Brush)FindResource("SortTickFill"),
                    Stroke = (Brush)FindResource("SortRingDark"), StrokeThickness = 1.5,
                },
                new System.Windows.Shapes.Path
                {
                    Data = SortTick,
                    Stroke = (Brush)FindResource("SortTickMark"), StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                },
            },
        });
    }

    /// <summary>Bring every realized tile's sorting decorations in line with the current state.</summary>
    private void RedecorateSort()
    {
        foreach (var (index, cell) in _galleryRealized.ToArray()) DecorateSortTile(cell, index);
    }

    /// <summary>A frozen greyscale copy of a bitmap; anything else is returned as it is.</summary>
    private static ImageSource Grey(ImageSource source)
    {
        if (source is not BitmapSource bitmap) return source;
        // Gray8 drops the colour. Freezing lets the copy be shared across threads.
        var grey = new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0);
        grey.Freeze();
        return grey;
    }

    internal IReadOnlyDictionary<int, double>? LastSortWave { get; private set; }

    /// <summary>Start delays for a batch of tiles, rippling out from <paramref name="origin"/>:
    /// nearest first, ties by index, the whole wave at most 0.24 s long.</summary>
    internal Dictionary<int, double> SortWave(IReadOnlyCollection<int> batch, int origin)
    {
        var tiles = batch.Where(i => i >= 0 && i < _galleryTiles.Count).ToList();
        // An empty batch returns no delays and leaves LastSortWave as it was.
        if (tiles.Count == 0) return new Dictionary<int, double>();
        // An out-of-range origin ripples from the first or last tile.
        var start = _galleryTiles[Math.Clamp(origin, 0, _galleryTiles.Count - 1)];
        var order = tiles.OrderBy(i =>
        {
            var t = _galleryTiles[i];
            double dx = t.X + t.Width / 2 - (start.X + start.Width / 2);
            double dy = t.Y + t.Height / 2 - (start.Y + start.Height / 2);
            return dx * dx + dy * dy;
        }).ThenBy(i => i).ToList();
        // The stagger shrinks so the whole wave fits in 0.24 s. For example, 7 tiles give 0.24 / 6
        // = 0.04 s per step unless VanishStagger is smaller. A single tile starts at 0.
        double step = order.Count > 1 ? Math.Min(VanishStagger, 0.24 / (order.Count - 1)) : 0;
        var delays = new Dictionary<int, double>();
        for (int k = 0; k < order.Count; k++) delays[order[k]] = k * step;
        LastSortWave = delays;
        return delays;
    }

    /// <summary>Replace a realized tile with a freshly realized one. The old face flies away after
    /// <paramref name="vanishAfter"/>, fades out when the tile lands after <paramref name="landAfter"/>,
    /// or is removed at once.</summary>
    private void Rerealize(int index, double? vanishAfter = null, double? landAfter = null)
    {
        if (!_galleryRealized.TryGetValue(index, out var old) || index >= _galleryTiles.Count) return;
        // Playback tied to the old element is stopped before that element is discarded.
        if (index == _hoverPlaying) StopHoveredGif();
        if (index == ClipIndex && !_clipInPeek) StopClip();
        // The old element leaves the map before RealizeGalleryTile runs, so the fresh one takes
        // its index.
        _galleryRealized.Remove(index);
        ForgetTileThumb(index);
        if (vanishAfter is { } vanish) FlyAway(old, vanish);
        else if (landAfter.HasValue) FadeOut(old, 0.15);
        else GalleryPlane.Children.Remove(old);
        // The landing time is stored in TickCount64 milliseconds. For example, land 0.3 gives now
        // + 300.
        if (landAfter is { } land) _sortLanding[index] = Environment.TickCount64 + (long)(land * 1000);
        RealizeGalleryTile(_galleryTiles[index]);
        // The fresh face fades in over 260 ms, starting 0.16 s after the old one starts flying.
        // For example, vanish 0.1 starts the fade at 0.26 s.
        if (vanishAfter is { } delay && _galleryRealized.TryGetValue(index, out var fresh))
        {
            fresh.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
            {
                BeginTime = TimeSpan.FromSeconds(delay + 0.16),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
        }
    }
}
