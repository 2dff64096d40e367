/*
 * Runs a Windows Forms tool window that creates beams on picked sketch lines, changes picked beams
 * or deletes them, through FrameStructureService. Each tab's options panel and its selection
 * session feed BeamPreviewService, which draws a live preview. The Change and Delete tabs share
 * one member selection session, so every tab switch stops both sessions, clears the member
 * selection and restarts selection for the new tab. Each run stops its session, acts on a snapshot
 * of the selection, clears it and restarts the session only if it had been running. SyncToggle
 * brings the toggles back in line when a session stops on its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalnoNia.Core;
using GalnoNia.Models.Steel;
using GalnoNia.Services;
using GalnoNia.Services.Steel;

namespace GalnoNia.UI;

// Beam tool window: one Create page (series + size -> toggle sketch line selection -> Create on the selected lines),
// one Change page (toggle member selection -> Change the selected beams), one Delete page. Selection lifetime is owned by
// InventorSelectionSession, the preview by BeamPreviewService.
[SupportedOSPlatform("windows")]
public sealed class CreateBeamForm : Form
{
    /// <summary>
    /// Options are saved in DialogMemory under this key only after a Create run builds at least one
    /// beam, and they are read back into the Create panel at construction.
    /// </summary>
    private const string MemoryKey = "CreateBeam";
    private readonly ProfileLibraryService _profileLibrary;
    private readonly MaterialService _materialService;
    private readonly FrameStructureService _frameStructureService;
    /// <summary>
    /// The preview service and both sessions belong to this form and are disposed in OnFormClosed.
    /// </summary>
    private readonly BeamPreviewService _previewService = new();
    private readonly BeamSketchSelectionSession _lineSession = new();
    /// <summary>
    /// Shared by the Change and Delete tabs, so a selection made on one tab is cleared before the
    /// other tab uses it.
    /// </summary>
    private readonly BeamMemberSelectionSession _memberSession = new();
    private readonly ToolTip _toolTip = new();

    private TabControl _tabs = null!;
    private TabPage _createPage = null!;
    private TabPage _changePage = null!;
    private TabPage _deletePage = null!;
    private BeamOptionsPanel _createOptions = null!;
    private BeamOptionsPanel _changeOptions = null!;
    private CheckBox _lineSelectionToggle = null!;
    private CheckBox _changeSelectionToggle = null!;
    private CheckBox _deleteSelectionToggle = null!;
    private CheckBox _deleteFilesCheck = null!;
    private Label _lineStatusLabel = null!;
    private Label _changeStatusLabel = null!;
    private Label _deleteStatusLabel = null!;
    private Button _executeButton = null!;
    private Button _applyButton = null!;
    /// <summary>
    /// True once the Change panel has been filled from a selected beam; it is reset on each tab
    /// switch and after each Change run, so the next selected beam fills the panel again.
    /// </summary>
    private bool _changeOptionsLoaded;

    public CreateBeamForm(
        ProfileLibraryService profileLibrary,
        MaterialService materialService,
        FrameStructureService frameStructureService)
    {
        _profileLibrary = profileLibrary ?? throw new ArgumentNullException(nameof(profileLibrary));
        _materialService = materialService ?? throw new ArgumentNullException(nameof(materialService));
        _frameStructureService = frameStructureService ?? throw new ArgumentNullException(nameof(frameStructureService));

        // These handlers read the toggle and label fields when they fire, not when they are
        // subscribed, so it does not matter that InitializeUi assigns those fields later.
        _lineSession.SelectionChanged += (_, _) => OnLineSelectionChanged();
        _lineSession.HoverChanged += (_, _) => RefreshPreview();
        _lineSession.Stopped += (_, _) =>
            SyncToggle(UpdateLineStatus, _lineSession, _lineSelectionToggle);
        _memberSession.SelectionChanged += (_, _) => OnMemberSelectionChanged();
        // Both toggles are passed because the Change and Delete tabs share this session.
        _memberSession.Stopped += (_, _) =>
            SyncToggle(UpdateMemberStatus, _memberSession, _changeSelectionToggle, _deleteSelectionToggle);

        InitializeUi();
        // The preview is attached before the saved options are loaded, so any refresh started by
        // loading them already has an assembly to draw in.
        AttachPreview();
        _createOptions.LoadFrom(DialogMemory.Load<BeamPlacementOptions>(MemoryKey));
        UpdateLineStatus();
        UpdateMemberStatus();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        DialogTheme.Apply(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Selection starts only once the window is visible, so the first tab opens with its
        // selection toggle already on.
        StartSelectionForActiveTab();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _lineSession.Dispose();
        _memberSession.Dispose();
        _previewService.Dispose();
        base.OnFormClosed(e);
    }

    private void InitializeUi()
    {
        Text = "Beam";
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        ShowIcon = false;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(346, 620);
        // Both sizes are fixed because the border style and the missing maximize box keep the
        // window from being resized.
        Font = new Font("Segoe UI", 9F);
        Location = new Point(80, 180);

        _tabs = new TabControl { Dock = DockStyle.Fill };
        // Create is added first, so it is the tab selected when the window opens.
        _tabs.TabPages.Add(_createPage = BuildCreatePage());
        _tabs.TabPages.Add(_changePage = BuildChangePage());
        _tabs.TabPages.Add(_deletePage = BuildDeletePage());
        _tabs.SelectedIndexChanged += (_, _) => OnTabChanged();

        Controls.Add(_tabs);
        // The footer is added last, so it docks to the bottom first and the tab control fills the
        // space that remains.
        Controls.Add(BuildFooter());
    }

    private TabPage BuildCreatePage()
    {
        var page = new TabPage("Create") { BackColor = SystemColors.Control, Padding = new Padding(8) };

        _createOptions = new BeamOptionsPanel(_profileLibrary, _materialService) { Dock = DockStyle.Fill };
        _createOptions.OptionsChanged += (_, _) => RefreshPreview();

        _lineSelectionToggle = DialogControls.CreateSelectionToggle("Line selection");
        // StartSession sets Checked itself, which raises this handler again; the IsActive guard in
        // StartSession ends that second call.
        _lineSelectionToggle.CheckedChanged += (_, _) => ToggleSession(_lineSession, _lineSelectionToggle);
        _lineStatusLabel = DialogControls.CreateStatusLabel();

        page.Controls.Add(_createOptions);
        page.Controls.Add(DialogControls.CreateSelectionHeader("Select lines", _lineSelectionToggle, _lineStatusLabel));
        return page;
    }

    private TabPage BuildChangePage()
    {
        var page = new TabPage("Change") { BackColor = SystemColors.Control, Padding = new Padding(8) };

        _changeOptions = new BeamOptionsPanel(_profileLibrary, _materialService) { Dock = DockStyle.Fill };
        _changeOptions.OptionsChanged += (_, _) => RefreshPreview();

        _changeSelectionToggle = DialogControls.CreateSelectionToggle("Beam selection");
        _changeSelectionToggle.CheckedChanged += (_, _) => ToggleSession(_memberSession, _changeSelectionToggle);
        _changeStatusLabel = DialogControls.CreateStatusLabel();

        page.Controls.Add(_changeOptions);
        page.Controls.Add(DialogControls.CreateSelectionHeader("Select beams", _changeSelectionToggle, _changeStatusLabel));
        return page;
    }

    private TabPage BuildDeletePage()
    {
        var page = new TabPage("Delete") { BackColor = SystemColors.Control, Padding = new Padding(8) };

        var options = new Panel { Dock = DockStyle.Fill };
        _deleteFilesCheck = new CheckBox
        {
            Text = "Also delete the member part files",
            AutoSize = true,
            Checked = true,
            Location = new Point(4, 12)
        };
        options.Controls.Add(_deleteFilesCheck);
        options.Controls.Add(new Label
        {
            Text = "Only beams created with GalnoNia can be picked.",
            ForeColor = Color.DimGray,
            AutoSize = false,
            Size = new Size(250, 34),
            Location = new Point(4, 40)
        });

        _deleteSelectionToggle = DialogControls.CreateSelectionToggle("Beam selection");
        _deleteSelectionToggle.CheckedChanged += (_, _) => ToggleSession(_memberSession, _deleteSelectionToggle);
        _deleteStatusLabel = DialogControls.CreateStatusLabel();

        page.Controls.Add(options);
        page.Controls.Add(DialogControls.CreateSelectionHeader("Select beams", _deleteSelectionToggle, _deleteStatusLabel));
        return page;
    }

    private Control BuildFooter()
    {
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            Width = ClientSize.Width,
            Padding = new Padding(10),
            BackColor = Color.FromArgb(246, 246, 246)
        };

        _executeButton = new Button { Text = "Execute", Size = new Size(118, 28), Location = new Point(10, 10) };
        DialogControls.StylePrimary(_executeButton);
        // Execute closes the window only when the run reports success; a warning or an exception
        // keeps it open.
        _executeButton.Click += (_, _) => { if (RunActiveTab()) Close(); };

        var closeButton = new Button { Text = "Close", Size = new Size(110, 28), Location = new Point(136, 10) };
        DialogControls.StyleSecondary(closeButton);
        closeButton.Click += (_, _) => Close();

        _applyButton = new Button
        {
            Text = "+",
            Size = new Size(30, 28),
            Location = new Point(ClientSize.Width - 40, 10),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        DialogControls.StyleAdd(_applyButton);
        // The result is ignored, so the window stays open whether the run succeeds or fails.
        _applyButton.Click += (_, _) => RunActiveTab();

        _toolTip.SetToolTip(_applyButton, "Run and keep this dialog open.");
        _toolTip.SetToolTip(_executeButton, "Run and close this dialog.");

        footer.Controls.Add(closeButton);
        footer.Controls.Add(_executeButton);
        footer.Controls.Add(_applyButton);

        // Enter runs the active tab and keeps the window open, and Escape closes it.
        AcceptButton = _applyButton;
        CancelButton = closeButton;
        return footer;
    }

    private void OnTabChanged()
    {
        // The member selection is cleared because Change and Delete share it, so beams picked for
        // a change never carry over into a delete.
        _lineSession.Stop();
        _memberSession.Stop();
        _memberSession.ClearSelection();
        _changeOptionsLoaded = false;
        RefreshPreview();
        StartSelectionForActiveTab();
    }

    private void StartSelectionForActiveTab()
    {
        // Create uses the line session, and every other tab uses the member session with that
        // tab's toggle.
        if (ReferenceEquals(_tabs.SelectedTab, _createPage))
        {
            StartSession(_lineSession, _lineSelectionToggle);
        }
        else
        {
            StartSession(_memberSession, ActiveMemberToggle());
        }
    }

    private CheckBox ActiveMemberToggle()
        => _tabs?.SelectedTab == _deletePage ? _deleteSelectionToggle : _changeSelectionToggle;

    private void ToggleSession(InventorSelectionSession session, CheckBox toggle)
    {
        if (toggle.Checked)
        {
            StartSession(session, toggle);
        }
        else
        {
            session.Stop();
        }
    }

    private void StartSession(InventorSelectionSession session, CheckBox toggle)
    {
        // This guard keeps a running session from being started twice, including the re-entry
        // caused by setting toggle.Checked below.
        if (session.IsActive)
        {
            return;
        }

        try
        {
            session.Start();
            toggle.Checked = true;
        }
        catch (Exception ex)
        {
            // Unchecking raises CheckedChanged, so ToggleSession calls Stop on the session that
            // failed to start.
            toggle.Checked = false;
            ShowWarning(ex.Message);
        }

        // Both status labels are refreshed because either session may have been started here.
        UpdateLineStatus();
        UpdateMemberStatus();
    }

    // Selection can end for reasons no dialog control owns; flip the toggles back off so they never show a stale "on" state.
    private void SyncToggle(Action updateStatus, InventorSelectionSession session, params CheckBox[] toggles)
    {
        // BeginInvoke needs a live window handle, so a closing or not-yet-shown form skips the
        // sync.
        if (IsDisposed || Disposing || !IsHandleCreated)
        {
            return;
        }

        // Deferring the work to the UI thread lets the session finish stopping before IsActive is
        // checked.
        BeginInvoke(new Action(() =>
        {
            // A session started again meanwhile (a run with "+") keeps its toggle on.
            if (session.IsActive)
            {
                return;
            }

            foreach (var toggle in toggles)
            {
                if (toggle is not null)
                {
                    // Each uncheck goes through ToggleSession, which calls Stop on a session that
                    // is already inactive.
                    toggle.Checked = false;
                }
            }

            updateStatus();
        }));
    }

    private void OnLineSelectionChanged()
    {
        UpdateLineStatus();
        RefreshPreview();
    }

    private void OnMemberSelectionChanged()
    {
        UpdateMemberStatus();

        // On the Change tab, load the panel from the first selected beam once. Later selections only update counts and the preview.
        if (_changeOptionsLoaded || _tabs.SelectedTab != _changePage)
        {
            return;
        }

        // This is null when nothing is selected, and then the else branch only refreshes the
        // preview.
        var first = _memberSession.SelectedMembers.FirstOrDefault();
        if (first is not null && FrameStructureService.TryReadMember(first, out var member))
        {
            // The panel is filled at most once per selection round, so edits made after loading
            // are not overwritten by later picks.
            _changeOptions.LoadFrom(member.Options);
            _changeOptionsLoaded = true;
        }
        else
        {
            RefreshPreview();
        }
    }

    private bool RunActiveTab()
    {
        try
        {
            // Exceptions from any run are caught here and shown as warnings, so a failure returns
            // false and Execute keeps the window open.
            if (ReferenceEquals(_tabs.SelectedTab, _createPage))
            {
                return RunCreate();
            }

            return ReferenceEquals(_tabs.SelectedTab, _changePage) ? RunChange() : RunDelete();
        }
        catch (Exception ex)
        {
            ShowWarning(ex.Message);
            return false;
        }
    }

    private bool RunCreate()
    {
        // Only the combined options are needed to build beams; the series and size outputs are
        // discarded.
        if (!_createOptions.TryGetOptions(out _, out _, out var options))
        {
            ShowWarning("Choose a series and a size first.");
            return false;
        }

        // The selection is copied to a list before the session is stopped and cleared, so the
        // service works on a fixed set of lines.
        var lines = _lineSession.SelectedLines.ToList();
        if (lines.Count == 0)
        {
            ShowWarning("Turn on Line selection and pick one or more sketch lines in the graphics window.");
            return false;
        }

        // The session is stopped and the preview cleared before beams are built; the session
        // restarts afterwards only if it was running, which is why SyncToggle leaves an active
        // session's toggle on.
        var wasSelecting = _lineSession.IsActive;
        _lineSession.Stop();
        _previewService.ClearAndRefresh();
        var created = _frameStructureService.CreateBeamsOnLines(lines, options);
        _lineSession.ClearSelection();
        UpdateLineStatus();
        // For example, if two of three lines yield beams, created is 2 and the options are saved;
        // if created is 0, the last saved options stay as they were.
        if (created > 0)
        {
            DialogMemory.Save(MemoryKey, options);
        }

        if (wasSelecting)
        {
            StartSession(_lineSession, _lineSelectionToggle);
        }

        // The warning comes after selection is restarted, so the user can pick again right after
        // closing it.
        if (created == 0)
        {
            ShowWarning("No beam could be created from the selected lines.");
            return false;
        }

        return true;
    }

    private bool RunChange()
    {
        if (!_changeOptions.TryGetOptions(out _, out _, out var options))
        {
            ShowWarning("Choose a series and a size first.");
            return false;
        }

        var members = _memberSession.SelectedMembers.ToList();
        if (members.Count == 0)
        {
            ShowWarning("Turn on Beam selection and pick one or more beams in the graphics window.");
            return false;
        }

        var wasSelecting = _memberSession.IsActive;
        _memberSession.Stop();
        var changed = _frameStructureService.ChangeMembers(members, options);
        _memberSession.ClearSelection();
        // This reset lets the next selected beam fill the panel again for a new change.
        _changeOptionsLoaded = false;
        UpdateMemberStatus();

        if (wasSelecting)
        {
            StartSession(_memberSession, _changeSelectionToggle);
        }

        if (changed == 0)
        {
            ShowWarning("No beam could be changed.");
            return false;
        }

        return true;
    }

    private bool RunDelete()
    {
        var members = _memberSession.SelectedMembers.ToList();
        if (members.Count == 0)
        {
            ShowWarning("Turn on Beam selection and pick one or more beams in the graphics window.");
            return false;
        }

        var wasSelecting = _memberSession.IsActive;
        _memberSession.Stop();
        // The checkbox value is read at run time and decides whether the member part files are
        // deleted along with the beams.
        var deleted = _frameStructureService.DeleteMembers(members, _deleteFilesCheck.Checked);
        _memberSession.ClearSelection();
        UpdateMemberStatus();

        if (wasSelecting)
        {
            StartSession(_memberSession, _deleteSelectionToggle);
        }

        if (deleted == 0)
        {
            ShowWarning("No beam could be deleted.");
            return false;
        }

        return true;
    }

    private void AttachPreview()
    {
        try
        {
            // If the active document is not an assembly, the preview is never attached, and later
            // refresh calls have nothing to draw in.
            if (AddInContext.App.ActiveDocument is Inventor.AssemblyDocument assembly)
            {
                _previewService.Attach(assembly);
            }
        }
        catch
        {
            // No host / no assembly — the preview simply stays inactive.
        }
    }

    private void RefreshPreview()
    {
        try
        {
            // On the Change tab the preview is built from the source lines of the selected beams,
            // not from sketch lines.
            if (ReferenceEquals(_tabs.SelectedTab, _changePage))
            {
                RefreshChangePreview();
                return;
            }

            // This covers the Delete tab and a Create panel with no series or size chosen; both
            // clear the preview.
            if (!ReferenceEquals(_tabs.SelectedTab, _createPage) || !_createOptions.TryGetOptions(out var family, out var size, out var options))
            {
                _previewService.ClearAndRefresh();
                return;
            }

            // The hover line lets the user see a beam on a line before clicking it.
            _previewService.UpdatePreview(_lineSession.SelectedLines, _lineSession.HoverLine, family, size, options);
        }
        catch
        {
            // Preview is cosmetic; never let it break the form.
            _previewService.ClearAndRefresh();
        }
    }

    private void RefreshChangePreview()
    {
        // The preview is cleared when no beam is selected or when the Change panel has no series
        // and size.
        if (_memberSession.SelectedMembers.Count == 0 || !_changeOptions.TryGetOptions(out var family, out var size, out var options))
        {
            _previewService.ClearAndRefresh();
            return;
        }

        var lines = new List<BeamLine>();
        foreach (var occurrence in _memberSession.SelectedMembers)
        {
            // Beams that cannot be read or have no source line are skipped; for example, with
            // three beams selected and one unreadable, two lines are previewed.
            if (FrameStructureService.TryReadMember(occurrence, out var member) && member.SourceLine is not null)
            {
                lines.Add(member.SourceLine);
            }
        }

        if (lines.Count == 0)
        {
            _previewService.ClearAndRefresh();
            return;
        }

        // Beam selection has no hover line, so null is passed.
        _previewService.UpdatePreview(lines, null, family, size, options);
    }

    private void UpdateLineStatus()
    {
        var count = _lineSession.SelectedLines.Count;
        // For example, count 0 shows the picking hint while the session is active and the "off"
        // text otherwise, and count 4 shows "4 lines selected."
        _lineStatusLabel.Text = count switch
        {
            0 => _lineSession.IsActive ? "Pick sketch lines in the graphics window." : "Line selection is off.",
            1 => "1 line selected.",
            _ => $"{count} lines selected."
        };
    }

    private void UpdateMemberStatus()
    {
        var count = _memberSession.SelectedMembers.Count;
        var text = count switch
        {
            0 => _memberSession.IsActive ? "Pick beams in the graphics window." : "Beam selection is off.",
            1 => "1 beam selected.",
            _ => $"{count} beams selected."
        };
        // Both labels get the same text because the Change and Delete tabs share one member
        // session.
        _changeStatusLabel.Text = text;
        _deleteStatusLabel.Text = text;
    }

    private void ShowWarning(string message)
        => MessageBox.Show(this, message, "Beam", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
