/*
 * Keeps one lazily created, shared history of undo and redo action pairs. The history is a list
 * plus a cursor at the last applied step, where -1 means nothing is applied. Add discards any
 * steps after the cursor, while Undo and Redo move the cursor and run the matching action. Each of
 * these operations recomputes IsCanUndo and IsCanRedo, and the setters raise property-change
 * notifications.
 */
using System;
using System.Collections.Generic;
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Program.UndoableHelper;

public class UndoableHelper : ViewModelBase
{
    private static UndoableHelper? _instance;
    public Action<bool>? IsUndo;
    public Action<bool>? IsRedo;
    private List<Step> _steps = new();
    private int index = -1;
    private bool isCanUndo;
    private bool isCanRedo;

    public static UndoableHelper GetInstance()
    {
        _instance ??= new UndoableHelper();

        return _instance;
    }

    private UndoableHelper()
    {
    }

    public void Undo()
    {
        if (index > -1)
        {
            // The post-decrement undoes the current step first and then moves the cursor back.
            _steps[index--].Undo();
        }

        SetState();
    }

    public void Redo()
    {
        if (index < _steps.Count - 1)
        {
            // The pre-increment moves the cursor to the next step before redoing it.
            _steps[++index].Redo();
        }

        SetState();
    }

    public void SetState()
    {
        // The setters raise notifications even when the value has not changed.
        IsCanRedo = _steps.Count > 0 && index < _steps.Count - 1;
        IsCanUndo = _steps.Count > 0 && index > -1;
    }

    public void Clear()
    {
        _steps.Clear();
        index = -1;
        SetState();
    }

    public void Add(Action undo, Action redo)
    {
        // With 3 steps and the cursor at 0, the cursor moves to 1, steps 1 and 2 are removed, and
        // the new step is appended, leaving 2 steps with the cursor at 1.
        index++;
        if (index < _steps.Count)
        {
            _steps.RemoveRange(index, _steps.Count - index);
        }

        _steps.Add(new Step { Undo = undo, Redo = redo });
        SetState();
    }

    public bool IsCanUndo
    {
        get => isCanUndo;
        set
        {
            isCanUndo = value;
            this.RaisePropertyChanged("IsCanUndo");
        }
    }

    public bool IsCanRedo
    {
        get => isCanRedo;
        set
        {
            isCanRedo = value;
            this.RaisePropertyChanged("IsCanRedo");
        }
    }


    class Step
    {
        public Action Redo { get; set; }
        public Action Undo { get; set; }
    }
}
