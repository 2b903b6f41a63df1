/*
 * Keeps two stacks of reversal closures. Running an undo entry is expected to register its own
 * reversal, which RegisterUndo routes to the redo stack because IsUndoing is set. Running a redo
 * entry registers back onto the undo stack without clearing the redo history. Names are set
 * through SetActionName or copied from the entry just run, and Changed fires after every change.
 */
namespace BrideZo.Core;

/// <summary>
/// Undo and redo for the editing tools: each change is recorded as a
/// closure that reverses it, with an optional name for the Edit menu
/// ("Undo &lt;name&gt;"). An unnamed action undoes invisibly.
/// </summary>
public sealed class UndoManager
{
    private sealed class Entry
    {
        public Entry(Action undo) => Undo = undo;
        public Action Undo { get; }
        public string Name { get; set; } = "";
    }

    private readonly List<Entry> undoStack = [];
    private readonly List<Entry> redoStack = [];
    /// <summary>
    /// This is cleared before an undo or redo runs, so SetActionName can name only an entry
    /// registered by that closure. If the closure registers nothing, naming does nothing.
    /// </summary>
    private Entry? lastRegistered;

    /// <summary>True while an undo closure runs; re-registering is then a redo.</summary>
    public bool IsUndoing { get; private set; }

    public bool IsRedoing { get; private set; }

    public bool CanUndo => undoStack.Count > 0;

    public bool CanRedo => redoStack.Count > 0;

    public string UndoActionName => undoStack.Count > 0 ? undoStack[^1].Name : "";

    public string RedoActionName => redoStack.Count > 0 ? redoStack[^1].Name : "";

    public event Action? Changed;

    /// <summary>
    /// Records a reversal. Recorded while undoing, it becomes part of
    /// the redo history; recorded normally, it clears that history.
    /// </summary>
    public void RegisterUndo(Action undo)
    {
        var entry = new Entry(undo);
        lastRegistered = entry;
        if (IsUndoing)
        {
            redoStack.Add(entry);
        }
        else
        {
            undoStack.Add(entry);
            // A reversal registered during a redo keeps the remaining redo history; only a fresh
            // edit discards it.
            if (!IsRedoing)
            {
                redoStack.Clear();
            }
        }
        Changed?.Invoke();
    }

    /// <summary>Names the action most recently registered, for the Edit menu.</summary>
    public void SetActionName(string name)
    {
        if (lastRegistered == null)
        {
            return;
        }
        lastRegistered.Name = name;
        Changed?.Invoke();
    }

    public void Undo()
    {
        // A call made from inside a running closure is ignored, which prevents nested undo or
        // redo.
        if (IsUndoing || IsRedoing || undoStack.Count == 0)
        {
            return;
        }
        var entry = undoStack[^1];
        // The entry is removed before it runs, so the reversal it registers lands on the top of
        // the other stack.
        undoStack.RemoveAt(undoStack.Count - 1);
        lastRegistered = null;
        IsUndoing = true;
        try
        {
            entry.Undo();
        }
        finally
        {
            // The flag is reset even if the closure throws, so later registrations are not routed
            // to redo.
            IsUndoing = false;
        }
        // The reversal this undo registered takes on its name when it has none.
        if (lastRegistered != null && redoStack.Count > 0 && redoStack[^1].Name.Length == 0)
        {
            redoStack[^1].Name = entry.Name;
        }
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (IsUndoing || IsRedoing || redoStack.Count == 0)
        {
            return;
        }
        var entry = redoStack[^1];
        redoStack.RemoveAt(redoStack.Count - 1);
        lastRegistered = null;
        IsRedoing = true;
        try
        {
            entry.Undo();
        }
        finally
        {
            IsRedoing = false;
        }
        // This mirrors Undo: an unnamed reversal registered during the redo takes the redone
        // entry's name.
        if (lastRegistered != null && undoStack.Count > 0 && undoStack[^1].Name.Length == 0)
        {
            undoStack[^1].Name = entry.Name;
        }
        Changed?.Invoke();
    }

    public void RemoveAllActions()
    {
        // lastRegistered is also cleared, so a later SetActionName cannot rename an entry that has
        // been removed.
        undoStack.Clear();
        redoStack.Clear();
        lastRegistered = null;
        Changed?.Invoke();
    }
}
