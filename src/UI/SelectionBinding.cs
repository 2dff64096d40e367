using System;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalnoNia.Models.Steel;
using GalnoNia.Services.Steel;

namespace GalnoNia.UI;

/// <summary>
/// Drives one selection session from a dialog's toggle: starts and stops it, and mirrors the
/// current selection into a status label.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SelectionBinding
{
    private readonly Form _owner;
    private readonly InventorSelectionSession _session;
    private readonly CheckBox _toggle;
    private readonly Label _status;
    private readonly Func<string> _describe;

    public SelectionBinding(
        Form owner,
        InventorSelectionSession session,
        CheckBox toggle,
        Label status,
        Func<string> describe)
    {
        _owner = owner;
        _session = session;
        _toggle = toggle;
        _status = status;
        _describe = describe;

        // Status refresh also raises Changed, so listeners follow every selection change.
        _session.SelectionChanged += (_, _) => UpdateStatus();
        // Stopped may be raised from outside the UI thread's normal flow, so Release marshals back
        // through BeginInvoke.
        _session.Stopped += (_, _) => Release();
        _toggle.CheckedChanged += (_, _) =>
        {
            if (_toggle.Checked)
                Start();
            else
            {
                // Unticking stops the session; Start is not called again since the checkbox is
                // already clear.
                _session.Stop();
                UpdateStatus();
            }
        };
    }

    public event EventHandler Changed;

    public bool IsActive => _session.IsActive;

    public void Start(bool reportModally = true)
    {
        if (_session.IsActive)
            return;

        try
        {
            _session.Start();
            // Setting Checked fires CheckedChanged, which calls Start again; the IsActive guard
            // above makes that a no-op.
            _toggle.Checked = true;
            UpdateStatus();
        }
        catch (Exception exception)
        {
            // Unticking after a failed start runs Stop on a session that never started.
            _toggle.Checked = false;
            if (reportModally)
                MessageBox.Show(_owner, exception.Message, _owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // The error stays on the status line in red until the next plain refresh.
            UpdateStatus(exception.Message);
        }
    }

    public void Stop() => _session.Stop();

    public void ClearSelection()
    {
        _session.ClearSelection();
        UpdateStatus();
    }

    /// <summary>Refreshes the status line from the current selection.</summary>
    public void UpdateStatus(string message = null)
    {
        if (_status == null || _status.IsDisposed)
            return;

        if (!string.IsNullOrEmpty(message))
        {
            // Error text is shown without raising Changed, since the selection itself has not
            // changed.
            _status.ForeColor = System.Drawing.Color.Firebrick;
            _status.Text = message;
            return;
        }

        _status.ForeColor = System.Drawing.Color.DimGray;
        _status.Text = _describe?.Invoke() ?? string.Empty;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Refreshes a shared readout from the current selection, or this binding's own status line when
    /// none is given. Generic, so that a bare UpdateStatus(null) still means the message overload.
    /// </summary>
    public void UpdateStatus<TReadout>(TReadout readout) where TReadout : ToolStripItem
    {
        if (readout == null)
        {
            UpdateStatus();
            return;
        }

        readout.Text = _describe?.Invoke() ?? string.Empty;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The selection ended on its own (a click in another window); untick without stopping again.</summary>
    private void Release()
    {
        // A form without a handle cannot take BeginInvoke, which would throw; closing forms are
        // skipped.
        if (_owner.IsDisposed || _owner.Disposing || !_owner.IsHandleCreated)
            return;

        _owner.BeginInvoke(new Action(() =>
        {
            // A session started again meanwhile (a run with "+") keeps its toggle on.
            if (_session.IsActive)
                return;
            _toggle.Checked = false;
            UpdateStatus();
        }));
    }
}
