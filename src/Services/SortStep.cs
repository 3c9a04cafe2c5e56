using System.Runtime.CompilerServices;

namespace LookAtThis.Services;

/// <summary>
/// One step of a sort that Ctrl+Z can take back. Steps name files by path, not by index, because
/// a re-read of the folder renumbers the grid.
/// </summary>
public abstract record SortStep;

/// <summary>A selection of two or more files that a later change replaced.</summary>
/// <param name="Cursor">The file under the cursor then; null when the cursor was off the grid.</param>
/// <param name="Anchor">The file the Shift range started from; null when there was none.</param>
public sealed record SelectionStep(IReadOnlyList<string> Paths, string? Cursor, string? Anchor) : SortStep;

/// <param name="SetAside">True when the files were set aside, false when they were taken back: undo
/// does the opposite.</param>
public sealed record AsideStep(IReadOnlyList<string> Paths, bool SetAside) : SortStep;

/// <summary>
/// Files moved into the folder <see cref="Name"/>. Its items are filled in by the background move
/// after the step is pushed, so a step is only ever the same object, never an equal one: equality
/// is by reference.
/// </summary>
public sealed record MoveStep(string Name) : SortStep
{
    public List<Moved> Items { get; } = [];

    public bool Equals(MoveStep? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}

/// <summary>
/// One file of a <see cref="MoveStep"/>. <see cref="To"/> is where it went, null when the move
/// failed; <see cref="Back"/> is where undo put it back, null while it is still at <see cref="To"/>.
/// </summary>
public sealed class Moved(string from)
{
    public string From { get; } = from;

    public string? To { get; set; }

    public string? Back { get; set; }
}
