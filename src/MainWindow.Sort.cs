/*
 * Runs the gallery's sort mode. It sets tiles aside, moves the cursor past them, undoes steps and
 * moves files back, rebuilds the grid when files change, and drives an enlarged "peek" overlay.
 * Reversible steps are kept on the session's Undo stack. File moves and folder reads are chained
 * on _sortQueue off the UI thread, and each follow-up is dispatched back to it with _sortPending
 * counting what is still in flight. Gone, Aside and Selected hold grid indices, while AsidePaths
 * and Departed hold paths so they survive a rebuild. ReplaceSortFiles clears the index sets and
 * rebuilds the selection by path. Follow-ups check that the session is still current and sorting
 * is still on before they touch the grid.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using LookAtThis.Services;

namespace LookAtThis;

// The sorter.
public partial class MainWindow
{
    /// <summary>
    /// Expects a non-empty batch in ascending order, since batch[^1] and batch[0] are taken as its
    /// ends. For a batch of [3,4,5], the search steps forward from 5 first, and only if that
    /// returns a negative index does it step back from 3.
    /// </summary>
    void AdvanceSortCursor(IReadOnlyList<int> batch)
    {
        var session = _sort;
        if (session is null) return;

        // Forward first, so what the eye already passed stays settled; back only
        // when nothing lies beyond.
        var next = StepAvailable(batch[^1], 1);
        if (next < 0) next = StepAvailable(batch[0], -1);

        // The selection collapses to the single tile found. If there is none, the anchor is set to
        // -1 and no tile is selected.
        session.Selected.Clear();
        if (next >= 0) { SelectGallery(next, true); session.Selected.Add(next); session.Anchor = next; }
        else { session.Anchor = -1; PlaceGallerySelection(); }
        RedecorateSort();
    }

    // A disk refusing a single file must not undo the rest.
    void AfterMove(SortSession session, MoveStep step)
    {
        // A null To marks a file the move could not place. Such files are dropped from the step so
        // undo only reverses moves that landed. They also leave Departed, so the next refresh
        // lists them again.
        var failed = step.Items.Where(m => m.To is null).Select(m => m.From).ToList();
        if (failed.Count == 0) return;

        step.Items.RemoveAll(m => m.To is null);
        foreach (var path in failed) session.Departed.Remove(path);

        // An emptied step is popped only while it is still on top. If something was pushed after
        // it, it stays, and UndoSort skips empty moves when it reaches them.
        if (step.Items.Count == 0 && session.Undo.TryPeek(out var top) && top == step)
            session.Undo.Pop();

        var note = string.Format(LocalizationService.Get("str_Sort_Failed"), FilesLabel(failed.Count));
        // If this session is no longer current or sorting has ended, the grid belongs to something
        // else. Only the session's Gone marks are cleared (when peeking), and the note goes to the
        // legend instead of the gallery caption.
        if (!ReferenceEquals(_sort, session) || !_sorting)
        {
            if (session.Peeking) UnGone(session, failed);
            FlashLegend(note, SortNoticeSeconds);
            return;
        }
        RestoreToGrid(failed);
        FlashGalleryCaption(note, SortNoticeSeconds);
    }

    /// <summary>
    /// Works as a toggle. If the current tile is already aside, that one tile is brought back.
    /// Otherwise the available selected tiles, or the current tile alone, are set aside.
    /// </summary>
    void ToggleAside()
    {
        var session = _sort;
        if (session is null) return;

        if (session.Aside.Contains(_gallerySelected))
        {
            var i = _gallerySelected;
            var path = _galleryFiles[i];
            session.Aside.Remove(i);
            session.AsidePaths.Remove(path);
            // A SetAside of false records a bring-back, so UndoSort's second AsideStep case sets
            // these paths aside again.
            session.Undo.Push(new AsideStep([path], false));
            Rerealize(i);
            session.Selected.Clear(); session.Selected.Add(i); session.Anchor = i;
            RedecorateSort();
            UpdateSortCounter();
            UpdateGalleryCaption(i);
        }
        else
        {
            // Sorted ascending so that AdvanceSortCursor can treat the first and last entries as
            // the batch's ends.
            var batch = session.Selected.Where(SortAvailable).Order().ToList();
            if (batch.Count == 0 && SortAvailable(_gallerySelected)) batch.Add(_gallerySelected);
            if (batch.Count == 0) return;

            var paths = batch.Select(i => _galleryFiles[i]).ToList();
            // Aside is by index and only holds for the current grid. AsidePaths is by path, so
            // RefreshSort can keep these files out after a reread.
            foreach (var i in batch) session.Aside.Add(i);
            foreach (var path in paths) session.AsidePaths.Add(path);
            session.Undo.Push(new AsideStep(paths, true));

            foreach (var i in batch) Rerealize(i);
            AdvanceSortCursor(batch);
            UpdateSortCounter();
            UpdateGalleryCaption(_gallerySelected);
        }
    }

    // Backs out the newest reversible step, passing over moves whose files all
    // failed and selections that can no longer be restored.
    internal void UndoSort()
    {
        var session = _sort;
        if (session is null) return;

        // Pops until a step is usable. A SelectionStep is undone by RestoreSelection inside the
        // loop itself; when that succeeds the switch below has no case for it, and when it fails
        // the step is thrown away. Empty moves are discarded. Any popped step is gone for good,
        // since there is no redo.
        SortStep? popped = null;
        while (session.Undo.TryPop(out var step))
        {
            if (step is SelectionStep selection && !RestoreSelection(selection)) continue;
            if (step is MoveStep move && move.Items is { Count: 0 }) continue;
            popped = step;
            break;
        }
        switch (popped)
        {
            // Reverses a set-aside: the paths return to the grid and become the selection.
            case AsideStep { SetAside: true } raised:
                RestoreToGrid(raised.Paths);
                SelectRestored(raised.Paths);
                break;

            // Reverses a bring-back by setting each path aside again. Paths no longer on the grid,
            // or no longer available, are skipped.
            case AsideStep lowered:
                foreach (var path in lowered.Paths)
                {
                    var i = IndexOf(_galleryFiles, path);
                    if (i >= 0 && SortAvailable(i))
                    {
                        session.Aside.Add(i);
                        session.AsidePaths.Add(path);
                        session.Selected.Remove(i);
                        Rerealize(i);
                    }
                }
                RedecorateSort();
                UpdateSortCounter();
                break;

            case MoveStep move:
                // The item list is copied for the background work. The Moved objects themselves
                // are shared, so the Back values written there reach AfterUndo.
                var items = move.Items.ToArray();
                EnqueueSort(
                    () =>
                    {
                        foreach (var it in items)
                        {
                            // Items that never arrived are skipped. Each remaining file is moved
                            // from To back into From's folder under From's name, and the result is
                            // kept in Back. IO and access failures leave Back null, which
                            // AfterUndo counts as a file that could not return.
                            if (it.To is null) continue;
                            try { it.Back = FileMover.Move(it.To, Path.GetDirectoryName(it.From)!, Path.GetFileName(it.From)); }
                            catch (IOException) { it.Back = null; }
                            catch (UnauthorizedAccessException) { it.Back = null; }
                        }
                    },
                    () => AfterUndo(session, items));
                break;
        }
    }

    void AfterUndo(SortSession session, IReadOnlyList<Moved> items)
    {
        // For example, three items where one has a null To and one fails to return give put = 1
        // and gone = 1. The failure note then names one file.
        var put = items.Where(m => m.Back is not null).Select(m => m.Back!).ToList();
        var gone = items.Count(m => m.To is not null && m.Back is null);
        // Only files that actually came back leave Departed. The rest stay hidden from refreshes.
        foreach (var m in items)
            if (m.Back is not null) session.Departed.Remove(m.From);

        var note = gone == 0
            ? string.Format(LocalizationService.Get("str_Sort_Back"), FilesLabel(put.Count))
            : string.Format(LocalizationService.Get("str_Sort_UndoFailed"), FilesLabel(gone));

        if (!ReferenceEquals(_sort, session) || !_sorting)
        {
            if (session.Peeking) UnGone(session, put);
            FlashLegend(note, gone == 0 ? SortMovedSeconds : SortNoticeSeconds);
            return;
        }
        // land: true makes the returning tiles animate in as a wave.
        RestoreToGrid(put, land: true);
        SelectRestored(put);
        FlashGalleryCaption(note, gone == 0 ? SortMovedSeconds : SortNoticeSeconds);
    }

    static void UnGone(SortSession session, IEnumerable<string> paths)
    {
        // Indices are resolved against the session's Files list rather than the current gallery
        // list.
        var files = IndexMap(session.Files);
        foreach (var path in paths)
            if (files.TryGetValue(path, out var i)) session.Gone.Remove(i);
    }

    static Dictionary<string, int> IndexMap(IReadOnlyList<string> files)
    {
        // Matching ignores case, and the first index wins for duplicates. For example, ["a.jpg",
        // "A.JPG"] maps to a.jpg → 0.
        var map = new Dictionary<string, int>(files.Count, StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < files.Count; i++) map.TryAdd(files[i], i);
        return map;
    }

    void SelectRestored(IEnumerable<string> paths)
    {
        var session = _sort;
        if (session is null) return;

        var at = IndexMap(_galleryFiles);
        // Paths not on the grid become -1 and stay only if SortAvailable accepts them. The lowest
        // surviving index becomes the anchor and the cursor.
        var restored = paths.Select(p => at.GetValueOrDefault(p, -1)).Where(SortAvailable).Order().ToList();
        if (restored.Count == 0) return;

        session.Selected.Clear();
        foreach (var i in restored) session.Selected.Add(i);
        session.Anchor = restored[0];
        SelectGallery(restored[0], true);
        RedecorateSort();
        UpdateGalleryCaption(restored[0]);
    }

    // Puts files taken off the grid back into the series, whether gone or set
    // aside. Paths the grid no longer holds are laid back in with the rest.
    void RestoreToGrid(IEnumerable<string> paths, bool land = false)
    {
        var session = _sort;
        if (session is null) return;

        var fresh = new List<string>();
        var held = new List<int>();
        var files = IndexMap(_galleryFiles);
        foreach (var path in paths)
        {
            // AsidePaths is cleared for every path, including paths the grid no longer holds.
            session.AsidePaths.Remove(path);
            if (!files.TryGetValue(path, out var i)) { fresh.Add(path); continue; }
            // The non-short-circuit | makes sure both Gone and Aside are cleared. The index counts
            // as held if either set had it.
            if (session.Gone.Remove(i) | session.Aside.Remove(i)) held.Add(i);
        }

        // The wave is built only when landing, and it is centred on the lowest returning index.
        // Each tile gets its own entry from the wave, or null.
        var wave = land && held.Count > 0 ? SortWave(held, held.Min()) : null;
        foreach (var i in held) Rerealize(i, landAfter: wave?.GetValueOrDefault(i));
        // Paths missing from the grid force a full re-layout that adds them back in.
        if (fresh.Count > 0) CompactSort(fresh);
        RedecorateSort();
        UpdateSortCounter();
    }

    // Re-lays the series out from what is still on the grid, joining any paths
    // added back in natural order.
    void CompactSort(IEnumerable<string>? add = null)
    {
        var session = _sort;
        if (session is null) return;

        _sortLanding.Clear();
        // Aspect ratios are keyed by path from the current grid, with 1.5 used when the aspects
        // array is shorter than the file list.
        var aspects = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < _galleryFiles.Count; i++)
            aspects[_galleryFiles[i]] = i < _galleryAspects.Length ? _galleryAspects[i] : 1.5;

        // Keeps the tiles that are neither gone nor aside, in their grid order.
        var files = _galleryFiles.Where((_, i) => !session.Gone.ContainsKey(i) && !session.Aside.Contains(i)).ToList();
        var seen = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        var joined = false;
        // Added paths are appended only if they are not already present, ignoring case. Their
        // aspect ratio is read from the file when it is not yet known.
        foreach (var path in add ?? [])
            if (seen.Add(path))
            {
                files.Add(path);
                joined = true;
                if (!aspects.ContainsKey(path)) aspects[path] = AspectOf(path);
            }
        // The list is re-sorted only when something was added, so a plain compaction keeps the
        // current order.
        if (joined) files.Sort(NaturalSort.Instance);

        ReplaceSortFiles(files, files.Select(p => aspects[p]).ToArray());
    }

    // Re-reads the folder and its targets in the background, leaving out files
    // set aside or already moved away.
    void RefreshSort()
    {
        var session = _sort;
        if (session is null || !_sortLaidOut) return;

        var folder = session.Folder;
        // The aside paths are snapshotted on the UI thread so the background read never touches
        // the live set.
        var outside = new HashSet<string>(session.AsidePaths, StringComparer.OrdinalIgnoreCase);
        _sortPending++;
        // Chaining onto _sortQueue makes the read wait behind pending moves. ContinueWith with no
        // options still runs after a faulted predecessor, so one failure does not stall the queue.
        var read = _sortQueue.ContinueWith(_ =>
        {
            var setup = SortTargets.Load(folder);
            var files = SeriesBuilder.Images(folder).Where(p => !outside.Contains(p)).ToList();
            return (setup, files, Aspects(files));
        }, TaskScheduler.Default);
        _sortQueue = read;
        _ = read.ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            // The counter and SortSettled are handled before the validity check, so a failed read
            // or a stale session still settles the count.
            _sortPending--;
            SortSettled();
            if (!read.IsCompletedSuccessfully || !ReferenceEquals(_sort, session) || !_sorting) return;
            var (setup, files, aspects) = read.Result;

            // The targets are replaced only when they allow sorting. Otherwise SayNoSort reports
            // it, but the file list is still refreshed.
            if (setup.CanSort) session.Setup = setup;
            else SayNoSort(setup);
            if (session.Departed.Count > 0)
            {
                // Departed files are filtered out with their aspects kept in step. For example,
                // files [a,b,c] with b departed give kept [0,2] and aspects [a0,a2].
                var kept = Enumerable.Range(0, files.Count).Where(i => !session.Departed.Contains(files[i])).ToList();
                aspects = kept.Select(i => aspects[i]).ToArray();
                files = kept.Select(i => files[i]).ToList();
            }
            ReplaceSortFiles(files, aspects);
        }), TaskScheduler.Default);
    }

    void ReplaceSortFiles(List<string> files, double[] aspects)
    {
        var session = _sort;
        if (session is null) return;

        var byPath = IndexMap(files);
        string? path = null;
        var cursor = -1;
        // Looks for the cursor's replacement: first forward from the selection, then backward,
        // taking the first available tile whose path survives. Math.Max and Math.Min keep a
        // selection of -1, or one past the end, inside bounds.
        for (var i = Math.Max(0, _gallerySelected); i < _galleryFiles.Count && path is null; i++)
            if (SortAvailable(i) && byPath.ContainsKey(_galleryFiles[i])) { path = _galleryFiles[i]; cursor = i; }
        for (var i = Math.Min(_gallerySelected, _galleryFiles.Count) - 1; i >= 0 && path is null; i--)
            if (SortAvailable(i) && byPath.ContainsKey(_galleryFiles[i])) { path = _galleryFiles[i]; cursor = i; }
        var selectedPaths = session.Selected.Where(SortAvailable).Select(i => _galleryFiles[i]).ToList();
        // The cursor tile's on-screen Y (top, plus tile Y, minus scroll) is passed to
        // RelayoutGallery as an anchor.
        double? anchor = cursor >= 0 && cursor < _galleryTiles.Count ? _galleryTop + _galleryTiles[cursor].Y - _galleryScrollY : null;

        StopHoveredGif();
        StopClip();
        _sortLanding.Clear();
        // Index sets refer to the old list, so they are cleared here, and the selection is rebuilt
        // from the saved paths.
        session.Gone.Clear();
        session.Aside.Clear();
        session.Selected.Clear();
        _galleryFiles = files;
        _galleryAspects = aspects;
        _galleryWave = null;
        _galleryHover = -1;

        if (files.Count == 0)
        {
            GalleryPlane.Children.Clear();
            _galleryRealized.Clear();
            ForgetTileThumbs();
            _galleryTiles = [];
            session.Anchor = -1;
            GalleryCaptionText.Text = "";
            UpdateSortCounter();
            return;
        }
        // Falls back to index 0 if no surviving tile was found near the cursor.
        var index = path is not null && byPath.TryGetValue(path, out var won) ? won : 0;
        foreach (var p in selectedPaths)
            if (byPath.TryGetValue(p, out var i)) session.Selected.Add(i);
        // There is always at least one selected tile once the list is non-empty.
        if (session.Selected.Count == 0) session.Selected.Add(index);
        session.Anchor = index;
        _gallerySelected = index;
        RelayoutGallery(index, false, anchor);
        SelectGallery(index, scroll: true);
        RedecorateSort();
        UpdateSortCounter();
        UpdateGalleryCaption(index);
        // Resetting _sortPeekIndex to -1 makes FollowSortPeek redraw even when the cursor index is
        // unchanged.
        if (_sortPeekOpen) { _sortPeekIndex = -1; FollowSortPeek(); }
    }

    static double AspectOf(string path)
    {
        var info = ImageFormats.IsVideo(path) ? VideoProbe.Read(path) : ImageHeader.Read(path);
        // Files whose header cannot be read default to the same 1.5 ratio that CompactSort uses.
        if (!info.IsValid) return 1.5;
        return (double)info.DisplayWidth / info.DisplayHeight;
    }

    // File work runs in order off the UI thread; the follow-up comes back to it.
    void EnqueueSort(Action work, Action after)
    {
        // The pending count rises at once on the UI thread. Each job waits for the one before it,
        // and ContinueWith runs even if that job threw. The follow-up runs on the dispatcher, and
        // finally still settles the count if it throws.
        _sortPending++;
        var queued = _sortQueue.ContinueWith(_ => work(), TaskScheduler.Default);
        _sortQueue = queued;
        _ = queued.ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            _sortPending--;
            try { after(); }
            finally { SortSettled(); }
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Only true when the play badge has been created and is showing.
    /// </summary>
    internal bool SortPeekHasPlay => _sortPeekPlay is { Visibility: Visibility.Visible };

    internal void ClickSortPeekPlay()
    {
        if (_sortPeekPlay is { Visibility: Visibility.Visible } && _sortPeekPlayGlyph is not null)
            ToggleClip(_sortPeekIndex, SortPeekImage, true, SortPeekImage.Width, _sortPeekPlayGlyph);
    }

    internal bool SortPeekOpen => _sortPeekOpen;

    /// <summary>
    /// Null whenever the peek is closed or its index lies outside the current file list.
    /// </summary>
    internal string? SortPeekPath =>
        !_sortPeekOpen || _sortPeekIndex < 0 || _sortPeekIndex >= _galleryFiles.Count
            ? null
            : _galleryFiles[_sortPeekIndex];

    internal Rect SortPeekBounds =>
        new(Canvas.GetLeft(SortPeekImage), Canvas.GetTop(SortPeekImage), SortPeekImage.Width, SortPeekImage.Height);

    /// <summary>
    /// Returns true only when the key was consumed. While the peek is closed, only a plain Z opens
    /// it, and only on a peekable tile. While it is open, Z, Escape and Space close it, and P
    /// toggles media.
    /// </summary>
    bool HandleSortPeekKey(Key key, bool ctrl)
    {
        if (!_sortPeekOpen)
        {
            if (key != Key.Z || ctrl || _galleryTiles.Count == 0 || !SortPeekable(_gallerySelected)) return false;
            OpenSortPeek();
            return true;
        }
        if ((key == Key.Z && !ctrl) || key == Key.Escape || (key == Key.Space && !ctrl))
        {
            CloseSortPeek();
            return true;
        }
        if (key == Key.P && !ctrl)
        {
            ToggleSortPeekMedia();
            return true;
        }

        // Moving through the grid keeps the peek; anything else drops it at once.
        var keeps = key is >= Key.PageUp and <= Key.Down or Key.Delete
            || (ctrl && key is Key.Space or Key.A or Key.Z);
        if (!keeps) CloseSortPeek(true);
        return false;
    }

    void FollowSortPeek()
    {
        if (!_sortPeekOpen) return;
        // Tiles that are gone cannot be peeked, so landing on one closes the peek. The peek only
        // redraws when the cursor has actually moved.
        if (!SortPeekable(_gallerySelected))
        {
            CloseSortPeek();
            return;
        }
        if (_gallerySelected != _sortPeekIndex) ShowSortPeek();
    }

    bool SortPeekable(int index)
    {
        var session = _sort;
        // Aside tiles stay peekable; only gone ones are excluded.
        return session is not null && index >= 0 && index < _galleryFiles.Count && !session.Gone.ContainsKey(index);
    }

    void OpenSortPeek()
    {
        WireSortPeek();
        StopClip();
        _sortPeekOpen = true;
        // The content is set before the overlay is made visible, so the fade-in starts with the
        // right image.
        ShowSortPeek();
        SortPeek.Visibility = Visibility.Visible;

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(160);
        // A 160 ms ease-out fade combined with a scale from 0.94 to 1 around the centre.
        SortPeek.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        var scale = new ScaleTransform(0.94, 0.94);
        SortPeekImage.RenderTransformOrigin = new Point(0.5, 0.5);
        SortPeekImage.RenderTransform = scale;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.94, 1, duration) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.94, 1, duration) { EasingFunction = ease });
    }

    internal void CloseSortPeek(bool instant = false)
    {
        if (!_sortPeekOpen) return;
        _sortPeekOpen = false;
        _sortPeekIndex = -1;
        // The generation counter is bumped on every close.
        _sortPeekGeneration++;
        if (_clipInPeek) StopClip();
        StopPeekGif();

        if (instant)
        {
            // Clearing the animation first lets the local Opacity of 0 take effect, because an
            // active WPF animation overrides local values.
            SortPeek.BeginAnimation(OpacityProperty, null);
            SortPeek.Opacity = 0;
            SortPeek.Visibility = Visibility.Collapsed;
            SortPeekImage.Source = null;
            return;
        }
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(120));
        fade.Completed += (_, _) =>
        {
            // If the peek was reopened during the 120 ms fade, it must not be collapsed.
            if (_sortPeekOpen) return;
            SortPeek.Visibility = Visibility.Collapsed;
            SortPeekImage.Source = null;
        };
        SortPeek.BeginAnimation(OpacityProperty, fade);
    }

    void WireSortPeek()
    {
        // Handlers are attached once, guarded by the flag, so reopening never stacks them.
        if (_sortPeekWired) return;
        _sortPeekWired = true;

        SortPeekShadow.Fill = new SolidColorBrush((Color)FindResource("ColorShadow"));
        SortPeekShadow.Effect = new BlurEffect { Radius = GalleryMargin };
        SortPeek.MouseLeftButtonUp += (_, e) => { e.Handled = true; CloseSortPeek(); };
        // Handling the press keeps the click from reaching the grid beneath. The release closes
        // the peek.
        SortPeek.MouseLeftButtonDown += (_, e) => e.Handled = true;

        _sortPeekPlay = ClipBadge(TileIcon, PictogramRadius, out var glyph);
        _sortPeekPlayGlyph = glyph;
        _sortPeekPlay.Visibility = Visibility.Collapsed;
        // The badge handles both press and release, so clicking play does not also close the peek.
        _sortPeekPlay.MouseLeftButtonDown += (_, e) => e.Handled = true;
        _sortPeekPlay.MouseLeftButtonUp += (_, e) => { e.Handled = true; ClickSortPeekPlay(); };
        SortPeekCanvas.Children.Add(_sortPeekPlay);

        GalleryLayer.SizeChanged += (_, _) =>
        {
            if (_sortPeekOpen) PlaceSortPeek();
        };
    }
}
