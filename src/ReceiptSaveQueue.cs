using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace FateDiagnostics;

/// <summary>
/// Receipts wait for the game's own save: each callback runs once a save that began after it was
/// requested has completed. A failed save is reported, and its receipts wait for the next try.
/// </summary>
internal sealed class ReceiptSaveQueue
{
    private readonly Func<bool> isSaving;
    private readonly Action<Action<bool>> requestSave;
    private readonly Action<Exception> failed;
    private readonly List<Action> waiting = new List<Action>();
    private List<Action> saving;
    private float retryAt;

    internal ReceiptSaveQueue(Func<bool> isSaving, Action<Action<bool>> requestSave, Action<Exception> failed)
    {
        this.isSaving = isSaving; this.requestSave = requestSave; this.failed = failed;
    }

    internal bool Pending => waiting.Count != 0 || saving != null;

    internal void Request(Action saved) { waiting.Add(saved); Tick(); }

    /// <summary>
    /// A save already running began before the waiting receipts, so it is let finish first; after
    /// a failure the next try waits five seconds.
    /// </summary>
    internal void Tick()
    {
        if (saving != null || waiting.Count == 0 || Time.realtimeSinceStartup < retryAt) return;
        var batch = new List<Action>(waiting);
        try
        {
            if (isSaving()) return;
            saving = batch; waiting.Clear();
            requestSave(ok => Completed(batch, ok ? null : new IOException("The game's save failed")));
        }
        catch (Exception exception) { if (saving == batch) Completed(batch, exception); else Failed(exception); }
    }

    private void Completed(List<Action> batch, Exception error)
    {
        if (batch != saving) return;
        saving = null;
        if (error == null) { foreach (var saved in batch) saved(); return; }
        waiting.InsertRange(0, batch);
        Failed(error);
    }

    private void Failed(Exception error)
    {
        retryAt = Time.realtimeSinceStartup + 5f;
        failed(error);
    }
}
