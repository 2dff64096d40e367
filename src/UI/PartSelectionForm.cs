/*
 * Runs a modal dialog in which the user assembles a screw, washer and nut from standard-part
 * families served by one shared ContentCenterService. Each PartTab fills cascading combo boxes
 * from publisher down to diameter (and, for the screw, length) and raises Changed at the end of
 * each cascade. The form answers each Changed by rebuilding the stack list and repainting the
 * preview from the tabs' current rows. Apply runs before any tab loads and only records the
 * preferred diameter and earlier picks, which take effect when the combos are filled. Calc. length
 * and Default mountings drive the tabs from code, and Accept returns OK only when all three parts
 * are chosen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalnoNia.Models.Steel;
using GalnoNia.Services.Steel;

namespace GalnoNia.UI
{
    /// <summary>
    /// The three-part picker for a bolted connection, one tab per part:
    ///
    /// - Screw - publisher, standard, nominal diameter and nominal length;
    ///   Calc. length picks the shortest length that spans the stack
    /// - Washer - publisher, standard and diameter
    /// - Nut - publisher, standard and diameter
    ///
    /// The screw tab loads on the dialog's Shown event; the other tabs load
    /// when they are first selected or when the default mountings are applied.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class PartSelectionForm : Form
    {
        private readonly BoltService _boltService;
        /// <summary>
        /// A single content service shared by all three tabs; each tab keeps it after Load so it
        /// can fetch rows whenever its standard changes.
        /// </summary>
        private readonly ContentCenterService _contentCenter = new ContentCenterService();
        /// <summary>
        /// Grip length in millimetres. It is shown in the stack box, passed to the preview drawing
        /// and used as the base of the length calculation.
        /// </summary>
        private readonly double _gripMm;

        /// <summary>
        /// Replaced only by Accept, and only with a complete selection; a cancelled dialog leaves
        /// the empty initial value.
        /// </summary>
        public BoltSelection Selection { get; private set; } = new BoltSelection();

        /// <summary>
        /// One picker per part. Only the screw tab gets a Length row, so only it can take part in
        /// Calc. length.
        /// </summary>
        private readonly PartTab _screw;
        private readonly PartTab _washer;
        private readonly PartTab _nut;

        private ListBox _stack;
        private Label _status;
        private Panel _preview;

        /// The allowance added to the stack for the screw's thread, as a
        /// fraction of the nominal diameter.
        private const double ThreadOvershootFactor = 0.3;

        /// <summary>
        /// No content is queried here. Apply only stores the preferred diameter and any earlier
        /// picks, and the screw tab loads in OnShown.
        /// </summary>
        public PartSelectionForm(
            BoltService boltService, BoltSelection? current, double gripMm, double holeDiameterMm)
        {
            _boltService = boltService ?? throw new ArgumentNullException(nameof(boltService));
            _gripMm = gripMm;

            Text = "Part selection";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowIcon = false;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(700, 600);
            Font = new Font("Segoe UI", 9F);

            _screw = new PartTab("Screw", ContentCenterService.HexBolts, withLength: true);
            _washer = new PartTab("Washer", ContentCenterService.PlainWashers, withLength: false);
            _nut = new PartTab("Nut", ContentCenterService.HexNuts, withLength: false);

            // Tabs are built first so their combos exist. Their Changed handlers call
            // RefreshStack, which needs _stack from BuildStackPanel, but no Changed fires until a
            // tab loads after the constructor.
            Controls.Add(BuildTabs());
            Controls.Add(BuildStackPanel());
            Controls.Add(BuildPreview());
            Controls.Add(BuildFooter());

            Apply(current, holeDiameterMm);
        }

        private Control BuildTabs()
        {
            var tabs = new TabControl { Location = new Point(10, 10), Size = new Size(390, 290) };
            foreach (var tab in new[] { _screw, _washer, _nut })
            {
                // Build creates the combos that Load later fills, so it must run before any
                // EnsureLoaded.
                tab.Build();
                // Each cascade step of a tab ends by raising Changed, so the stack list and
                // preview follow every pick.
                tab.Changed += (_, _) => RefreshStack();
                tabs.TabPages.Add(tab.Page);
            }
            // The first tab is selected from the start without raising this event, which is why
            // OnShown loads the screw tab. Other tabs load on first selection, and EnsureLoaded
            // ignores repeat visits.
            tabs.SelectedIndexChanged += (_, _) => EnsureLoaded(TabAt(tabs.SelectedIndex));
            return tabs;
        }

        /// <summary>
        /// Index 0 and every other value, including -1 when nothing is selected, map to the screw
        /// tab.
        /// </summary>
        private PartTab TabAt(int index) => index switch
        {
            1 => _washer, 2 => _nut, _ => _screw,
        };

        private Control BuildStackPanel()
        {
            var box = new GroupBox { Text = "Assembled stack", Location = new Point(410, 10), Size = new Size(280, 290) };

            _stack = new ListBox
            {
                Location = new Point(10, 22),
                Size = new Size(260, 150),
                IntegralHeight = false,
            };
            box.Controls.Add(_stack);

            // The grip does not change while the dialog is open, so this text is formatted once;
            // the format 0.# shows 12.5 as 12.5 and 12.0 as 12.
            box.Controls.Add(new Label
            {
                Text = $"Grip length: {_gripMm:0.#} mm",
                AutoSize = true,
                Location = new Point(10, 182),
            });

            var calc = new Button { Text = "Calc. length", Size = new Size(120, 26), Location = new Point(10, 204) };
            calc.Click += (_, _) => CalculateLength();
            DialogControls.StyleSecondary(calc);
            box.Controls.Add(calc);

            var defaults = new Button { Text = "Default mountings", Size = new Size(136, 26), Location = new Point(136, 204) };
            defaults.Click += (_, _) => DefaultMountings();
            DialogControls.StyleSecondary(defaults);
            box.Controls.Add(defaults);

            // Shared message line. Errors turn it Firebrick, and a successful length calculation
            // sets it back to DimGray.
            _status = new Label
            {
                AutoSize = false,
                Size = new Size(260, 48),
                Location = new Point(10, 236),
                ForeColor = Color.DimGray,
            };
            box.Controls.Add(_status);

            return box;
        }

        private Control BuildPreview()
        {
            var box = new GroupBox { Text = "Preview", Location = new Point(10, 306), Size = new Size(680, 230) };
            _preview = new Panel
            {
                Location = new Point(8, 18),
                Size = new Size(664, 204),
                BackColor = Color.FromArgb(250, 250, 251),
            };
            // Each repaint builds the stack afresh from the tabs' current picks; RefreshStack
            // triggers this by invalidating the panel.
            _preview.Paint += (_, e) => FastenerDrawing.Draw(e.Graphics, _preview!.ClientRectangle, CurrentStack());
            box.Controls.Add(_preview);
            return box;
        }

        /// The stack as currently picked, for the preview drawing.
        private FastenerDrawing.Stack CurrentStack() => new()
        {
            GripMm = _gripMm,
            HasScrew = _screw.HasPick,
            HasWasher = _washer.HasPick,
            HasNut = _nut.HasPick,
            ScrewDiameterMm = _screw.DiameterMm,
            ScrewLengthMm = _screw.LengthMm,
            ScrewThreadLengthMm = _screw.ThreadLengthMm,
            ScrewAcrossFlatsMm = _screw.AcrossFlatsMm,
            ScrewHeadHeightMm = _screw.HeadHeightMm,
            WasherOuterMm = _washer.OuterDiameterMm,
            WasherThicknessMm = _washer.HeightMm,
            NutAcrossFlatsMm = _nut.AcrossFlatsMm,
            NutThicknessMm = _nut.HeightMm,
            OvershootMm = _screw.DiameterMm * ThreadOvershootFactor,
        };

        /// Selects the default screw, washer and nut standards on each tab
        /// and, when all three are found, calculates the screw length.
        private void DefaultMountings()
        {
            // All three tabs are loaded before any standard is selected.
            foreach (var tab in new[] { _screw, _washer, _nut })
            {
                // SelectFamilyLike returns false for any tab that is still not loaded after this,
                // so a failed load simply counts as a missing standard.
                EnsureLoaded(tab);
            }

            // Collects the display names of the standards that matched; only their count is used
            // below.
            var applied = new List<string>();
            // Selecting a family cascades through the tab's combo events down to Changed, so the
            // stack refreshes for each part that matched.
            if (_screw.SelectFamilyLike(BoltService.DefaultScrewFamilies))
            {
                applied.Add(_screw.FamilyName);
            }

            if (_washer.SelectFamilyLike(BoltService.DefaultWasherFamilies))
            {
                applied.Add(_washer.FamilyName);
            }

            if (_nut.SelectFamilyLike(BoltService.DefaultNutFamilies))
            {
                applied.Add(_nut.FamilyName);
            }

            // Refreshes explicitly as well, because a tab whose selection did not change raises no
            // event.
            RefreshStack();
            // The length is calculated only when all three standards matched, since the needed
            // length adds the washer and nut heights.
            if (applied.Count < 3)
            {
                _status.ForeColor = Color.Firebrick;
                _status.Text = $"Only {applied.Count} of the three default standards are published on this machine.";
            }
            else
            {
                CalculateLength();
            }
        }

        private Control BuildFooter()
        {
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                Width = ClientSize.Width,
                Padding = new Padding(10),
                BackColor = Color.FromArgb(246, 246, 246),
            };

            // OK goes through Accept, which keeps the dialog open when the selection is
            // incomplete.
            var ok = new Button { Text = "OK", Size = new Size(110, 28), Location = new Point(460, 11) };
            DialogControls.StylePrimary(ok);
            ok.Click += (_, _) => Accept();

            var cancel = new Button { Text = "Cancel", Size = new Size(100, 28), Location = new Point(580, 11) };
            DialogControls.StyleSecondary(cancel);
            cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            footer.Controls.Add(ok);
            footer.Controls.Add(cancel);
            // Lets the Escape key trigger the Cancel button.
            CancelButton = cancel;
            return footer;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The theme is applied and the screw content queried only after the form is shown, so
            // the dialog is already visible while the first query runs under a wait cursor.
            DialogTheme.Apply(this);
            EnsureLoaded(_screw);
        }

        private void EnsureLoaded(PartTab? tab)
        {
            // A tab that is already loaded returns at once, so switching back and forth queries
            // each category only once.
            if (tab == null || tab.Loaded)
            {
                return;
            }

            var previous = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // If GetFamilies throws, Loaded stays false and the next call retries. A failure
                // after that point leaves the tab marked as loaded.
                tab.Load(_contentCenter);
                RefreshStack();
            }
            catch (Exception ex)
            {
                // Load errors appear in the status line instead of escaping into the event handler
                // that triggered the load.
                _status.ForeColor = Color.Firebrick;
                _status.Text = ex.Message;
            }
            finally
            {
                Cursor.Current = previous;
            }
        }

        private void Apply(BoltSelection? current, double holeDiameterMm)
        {
            // The preferred size is the hole diameter less 2 mm clearance.
            _screw.PreferredDiameterMm = Math.Max(1.0, holeDiameterMm - 2.0);
            // Washer and nut share the screw's preferred diameter. An 18 mm hole gives 16 for all
            // three, and a hole of 3 mm or less is clamped to 1.
            _washer.PreferredDiameterMm = _screw.PreferredDiameterMm;
            _nut.PreferredDiameterMm = _screw.PreferredDiameterMm;

            // Without an earlier selection, the wanted family and designation stay null. Each tab
            // then falls back to its default names or to the first entry when it loads.
            if (current == null)
            {
                return;
            }

            // Preselect only records the names; they are applied when the tab's combos are filled.
            _screw.Preselect(current.ScrewFamily, current.ScrewDesignation);
            _washer.Preselect(current.WasherFamily, current.WasherDesignation);
            _nut.Preselect(current.NutFamily, current.NutDesignation);
        }

        private void RefreshStack()
        {
            // The list is rebuilt whole on every change rather than updated in place.
            _stack.Items.Clear();
            foreach (var tab in new[] { _screw, _washer, _nut })
            {
                _stack.Items.Add(tab.Describe());
            }

            // A picked washer is listed a second time, before the nut.
            if (_washer.HasPick)
            {
                // Index 2 falls between the washer and the nut, giving the order screw, washer,
                // washer (second), nut. This matches the two washer heights counted in
                // CalculateLength.
                _stack.Items.Insert(2, _washer.Describe() + "  (second)");
            }

            _preview?.Invalidate();
        }

        /// <summary>
        /// Selects the shortest screw that spans the grip, two washers, the
        /// nut and a thread allowance of 30% of the nominal diameter.
        /// </summary>
        private void CalculateLength()
        {
            // Without a screw pick there are no lengths to choose from, and the diameter would
            // read 0.
            if (!_screw.HasPick)
            {
                _status.ForeColor = Color.Firebrick;
                _status.Text = "Pick a screw standard and diameter first.";
                return;
            }

            // Adds the grip, two washers, the nut and 0.3 d. For example, grip 20, washer Height
            // 3, nut 13 and M16 give 20 + 3 + 3 + 13 + 4.8 = 43.8 mm. A washer or nut with no
            // current row adds 0.
            var needed = _gripMm + _washer.HeightMm + _washer.HeightMm + _nut.HeightMm + (_screw.DiameterMm * ThreadOvershootFactor);
            // Lengths are listed in ascending order, so the first one at or above the need is the
            // shortest. With lengths 40, 45 and 50 and a need of 43.8, the 45 is picked.
            if (!_screw.SelectShortestLengthAtLeast(needed))
            {
                _status.ForeColor = Color.Firebrick;
                _status.Text = $"No length in this family reaches the {needed:0.#} mm this stack needs.";
                return;
            }

            _status.ForeColor = Color.DimGray;
            _status.Text = $"Shortest screw that spans {needed:0.#} mm selected.";
            // Called explicitly because Changed fires only when the selected length actually
            // changes.
            RefreshStack();
        }

        private void Accept()
        {
            // A part with nothing picked contributes empty strings for both its family and its
            // designation.
            var selection = new BoltSelection
            {
                ScrewFamily = _screw.FamilyName,
                ScrewDesignation = _screw.Designation,
                WasherFamily = _washer.FamilyName,
                WasherDesignation = _washer.Designation,
                NutFamily = _nut.FamilyName,
                NutDesignation = _nut.Designation,
            };

            // On an incomplete selection the dialog stays open and Selection keeps its previous
            // value.
            if (!selection.IsComplete)
            {
                _status.ForeColor = Color.Firebrick;
                _status.Text = "All three parts must be chosen, or the connection has no stack to place.";
                return;
            }

            Selection = selection;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// One picker for one category of standard parts, shown as a TabPage.
        /// Rows cascade: Publisher, then the Standards of that publisher, then
        /// the Diameters of that standard, then (for a screw) the Lengths at
        /// that diameter.
        /// </summary>
        private sealed class PartTab
        {
            /// <summary>
            /// The category path handed to GetFamilies; it decides which kind of part this tab
            /// lists.
            /// </summary>
            private readonly string[] _categoryPath;
            private readonly bool _withLength;
            /// <summary>
            /// _families holds every family of the category across all publishers. _rows holds only
            /// the rows of the selected standard and is refilled on each standard change.
            /// </summary>
            private readonly List<ContentFamilyRef> _families = new();
            private readonly List<ContentRowRef> _rows = new();

            private ComboBox? _organization;
            private ComboBox? _standard;
            private ComboBox? _diameter;
            private ComboBox? _length;
            /// <summary>
            /// Stored by Load; until then RebuildDiameters leaves the rows empty.
            /// </summary>
            private ContentCenterService? _contentCenter;
            /// <summary>
            /// Set while code clears and refills a combo, so the handlers attached in AddRow do not
            /// start a nested cascade. Each rebuild method then calls the next step itself.
            /// </summary>
            private bool _suspend;
            /// <summary>
            /// Names given by Preselect. They are never cleared, so every later rebuild prefers
            /// them again whenever they appear in the new list.
            /// </summary>
            private string? _wantedFamily;
            private string? _wantedDesignation;

            public PartTab(string title, string[] categoryPath, bool withLength)
            {
                _categoryPath = categoryPath;
                _withLength = withLength;
                Page = new TabPage(title)
                {
                    BackColor = SystemColors.Control,
                    Padding = new Padding(8),
                };
            }

            public TabPage Page { get; }

            public bool Loaded { get; private set; }

            /// The diameter preselected when a standard's diameters are listed,
            /// if that standard has it.
            public double PreferredDiameterMm { get; set; }

            public event EventHandler? Changed;

            public string FamilyName =>
                (_standard?.SelectedItem as ContentFamilyRef)?.DisplayName ?? string.Empty;

            /// <summary>
            /// Empty unless a diameter is selected. For a washer or nut, which have no Length row,
            /// it is the designation of the first row at that diameter.
            /// </summary>
            public string Designation =>
                (_diameter?.SelectedItem == null ? null : CurrentRow()?.Designation) ?? string.Empty;

            /// <summary>
            /// Both strings must be non-empty, so a chosen standard that has no diameters does not
            /// count as a pick.
            /// </summary>
            public bool HasPick => !string.IsNullOrEmpty(FamilyName) && !string.IsNullOrEmpty(Designation);

            /// <summary>
            /// This and the numeric properties below read 0 when there is no current row, for
            /// example before loading or when the standard has no rows.
            /// </summary>
            public double DiameterMm => CurrentRow()?.GetNumber("Nominal Diameter") ?? 0;

            public double LengthMm => CurrentRow()?.GetNumber("Nominal Length") ?? 0;

            /// The screw's thread length.
            public double ThreadLengthMm => CurrentRow()?.GetNumber("Thread Length") ?? 0;

            /// Width across flats of the selected part.
            public double AcrossFlatsMm => CurrentRow()?.GetNumber("Width Across Flats") ?? 0;

            /// The washer's outside diameter.
            public double OuterDiameterMm => CurrentRow()?.GetNumber("Outside Diameter") ?? 0;

            /// The screw's head height.
            public double HeadHeightMm => CurrentRow()?.GetNumber("Head Height") ?? 0;

            /// The selected part's thickness: its `Height`, or its
            /// `Head Height` where no height is published.
            public double HeightMm
            {
                // Height is used only when it is positive; a row with Height 0 falls back to Head
                // Height. With no current row the thickness is 0.
                get
                {
                    var row = CurrentRow();
                    if (row == null)
                    {
                        return 0;
                    }

                    var height = row.GetNumber("Height");
                    return height > 0
                        ? height
                        : row.GetNumber("Head Height");
                }
            }

            /// <summary>
            /// Must run before Load, which fills these combos. Each row's handler rebuilds the row
            /// below it, and the Length row, which exists only withLength, just raises Changed.
            /// </summary>
            public void Build()
            {
                _organization = AddRow("Publisher", 0, (_, _) => RebuildStandards());
                _standard = AddRow("Standard", 1, (_, _) => RebuildDiameters());
                _diameter = AddRow("Diameter", 2, (_, _) => RebuildLengths());
                if (_withLength)
                {
                    _length = AddRow("Length", 3, (_, _) => Changed?.Invoke(this, EventArgs.Empty));
                }
            }

            private ComboBox AddRow(string caption, int index, EventHandler onChanged)
            {
                const int left = 8;
                const int rowHeight = 32;
                // Rows sit 32 px apart from a top of 16, at 16, 48, 80 and 112. Each label sits 4
                // px lower to line up with the combo text.
                var top = 16 + (index * rowHeight);

                Page.Controls.Add(new Label
                {
                    Text = caption,
                    AutoSize = true,
                    Location = new Point(left, top + 4),
                });
                var combo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new Point(96, top),
                    Width = 260,
                    MaxDropDownItems = 18,
                    IntegralHeight = false,
                };
                // User picks run the handler; changes made by code while _suspend is set are
                // ignored.
                combo.SelectedIndexChanged += (s, e) =>
                {
                    if (!_suspend)
                    {
                        onChanged(s, e);
                    }
                };
                Page.Controls.Add(combo);
                return combo;
            }

            /// <summary>
            /// Tries the fragments in order and stops at the first one whose family can be
            /// selected. Matching is a case-insensitive substring test against the display name.
            /// </summary>
            public bool SelectFamilyLike(params string[] fragments)
            {
                // Returns false before loading, because the family list and the combos are still
                // empty.
                if (!Loaded || _organization == null || _standard == null)
                {
                    return false;
                }

                foreach (var fragment in fragments)
                {
                    // Only the first family that contains the fragment is tried, even if others
                    // also contain it.
                    var family = _families.FirstOrDefault(
                        f => f.DisplayName.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (family == null)
                    {
                        continue;
                    }

                    // Blank organisations map to "Other" here, twice in Load and in RebuildStandards.
                    // All three must stay the same or the publisher lookups fail.
                    var org = string.IsNullOrWhiteSpace(family.StandardOrganization) ? "Other" : family.StandardOrganization;
                    var orgIndex = _organization.Items.IndexOf(org);
                    if (orgIndex < 0)
                    {
                        continue;
                    }

                    // With _suspend clear, this fires RebuildStandards, which refills _standard
                    // for that publisher. If the publisher was already selected, no event fires,
                    // and the list already holds that publisher's families.
                    _organization.SelectedIndex = orgIndex;
                    // Looked up in the refilled list, so it is found only if the publisher mapping
                    // matches the one used there.
                    var standardIndex = IndexOfFamily(family.DisplayName);
                    if (standardIndex >= 0)
                    {
                        // Fires RebuildDiameters and the rest of the cascade down to Changed,
                        // unless this family was already selected.
                        _standard.SelectedIndex = standardIndex;
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Only stores the names, so it can be called before or after loading; it takes effect
            /// at the next rebuild of the combos.
            /// </summary>
            public void Preselect(string family, string designation)
            {
                _wantedFamily = family;
                _wantedDesignation = designation;
            }

            public void Load(ContentCenterService contentCenter)
            {
                _contentCenter = contentCenter;

                // Clearing first lets Load run again without duplicating families.
                _families.Clear();
                _families.AddRange(contentCenter.GetFamilies(_categoryPath));
                Loaded = true;

                // Event suppression covers the whole publisher fill and selection;
                // RebuildStandards is then called once by hand.
                _suspend = true;
                _organization!.Items.Clear();
                // Publishers are made unique and sorted case-insensitively; families with no
                // organisation are grouped under Other.
                foreach (var org in _families
                    .Select(f => string.IsNullOrWhiteSpace(f.StandardOrganization) ? "Other" : f.StandardOrganization)
                    .Distinct()
                    .OrderBy(o => o, StringComparer.CurrentCultureIgnoreCase))
                {
                    _organization.Items.Add(org);
                }

                // The preselected family's publisher wins, then DIN, then the first entry. With no
                // families the index stays -1 and nothing is selected.
                var wanted = _families.Where(
                    f => string.Equals(f.DisplayName, _wantedFamily, StringComparison.OrdinalIgnoreCase))
                    .Select(f => string.IsNullOrWhiteSpace(f.StandardOrganization) ? "Other" : f.StandardOrganization)
                    .FirstOrDefault();
                var index = wanted != null ? _organization.Items.IndexOf(wanted) : -1;
                if (index < 0)
                {
                    index = _organization.Items.IndexOf("DIN");
                }

                if (index < 0 && _organization.Items.Count > 0)
                {
                    index = 0;
                }

                _organization.SelectedIndex = index;
                _suspend = false;
                RebuildStandards();
            }

            private void RebuildStandards()
            {
                // Null when no publisher is selected. No family then matches, and the standard
                // list stays empty.
                var org = _organization!.SelectedItem as string;

                _suspend = true;
                _standard!.Items.Clear();
                foreach (var family in _families
                    .Where(f => string.Equals(
                        string.IsNullOrWhiteSpace(f.StandardOrganization) ? "Other" : f.StandardOrganization,
                        org,
                        StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                {
                    _standard.Items.Add(family);
                }

                // The order of preference is the preselected family, then DIN EN 14399-4, then DIN
                // EN 14399-6, then the first standard of the publisher.
                var index = IndexOfFamily(_wantedFamily);
                if (index < 0)
                {
                    index = IndexOfFamily("DIN EN 14399-4");
                }

                if (index < 0)
                {
                    index = IndexOfFamily("DIN EN 14399-6");
                }

                if (index < 0 && _standard.Items.Count > 0)
                {
                    index = 0;
                }

                _standard.SelectedIndex = index;
                _suspend = false;
                // Called directly because the selection above was made with _suspend set.
                RebuildDiameters();
            }

            private int IndexOfFamily(string? displayName)
            {
                // Blank names never match, so a null preselection falls through to the next
                // preference.
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    return -1;
                }

                for (var i = 0; i < _standard!.Items.Count; i++)
                {
                    var family = _standard.Items[i] as ContentFamilyRef;
                    if (family != null
                        && string.Equals(family.DisplayName, displayName, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }

                return -1;
            }

            private void RebuildDiameters()
            {
                // Rows are cleared even when no standard is selected, so the diameter and length
                // lists empty out as well.
                _rows.Clear();
                var family = _standard!.SelectedItem as ContentFamilyRef;
                if (family != null && _contentCenter != null)
                {
                    // Only these columns are requested; the tab's numeric properties read them
                    // back by name through GetNumber.
                    _rows.AddRange(_contentCenter.GetRows(
                        family,
                        new[]
                        {
                            "Nominal Diameter",
                            "Nominal Length",
                            "Height",
                            "Head Height",
                            "Thread Length",
                            "Width Across Flats",
                            "Outside Diameter",
                        }));
                }

                _suspend = true;
                _diameter!.Items.Clear();
                // Diameters of 0 or less are dropped, duplicates removed and the rest sorted
                // ascending. Each is wrapped so the combo shows a value such as M16.
                foreach (var d in _rows
                    .Select(r => r.GetNumber("Nominal Diameter"))
                    .Where(d => d > 0)
                    .Distinct()
                    .OrderBy(d => d))
                {
                    _diameter.Items.Add(new DiameterItem(d));
                }

                // The preferred diameter must match within 0.01 mm; otherwise the smallest
                // diameter is taken.
                var index = IndexOfDiameter(PreferredDiameterMm);
                if (index < 0 && _diameter.Items.Count > 0)
                {
                    index = 0;
                }

                _diameter.SelectedIndex = index;
                _suspend = false;
                RebuildLengths();
            }

            private int IndexOfDiameter(double diameterMm)
            {
                for (var i = 0; i < _diameter!.Items.Count; i++)
                {
                    var item = _diameter.Items[i] as DiameterItem;
                    // The 0.01 mm tolerance absorbs small floating-point differences between the
                    // computed preferred size and the published value.
                    if (item != null && Math.Abs(item.Value - diameterMm) < 0.01)
                    {
                        return i;
                    }
                }

                return -1;
            }

            private void RebuildLengths()
            {
                // Washer and nut tabs stop at the diameter, so only Changed is raised.
                if (_length == null)
                {
                    Changed?.Invoke(this, EventArgs.Empty);
                    return;
                }

                _suspend = true;
                _length.Items.Clear();
                // Sorted by Nominal Length ascending; SelectShortestLengthAtLeast depends on this
                // order.
                foreach (var row in RowsAtDiameter().OrderBy(r => r.GetNumber("Nominal Length")))
                {
                    _length.Items.Add(new RowItem(row));
                }

                // The preselected designation is looked for first; otherwise the shortest length
                // is selected.
                var index = -1;
                for (var i = 0; i < _length.Items.Count; i++)
                {
                    var item = _length.Items[i] as RowItem;
                    if (item != null && string.Equals(item.Row.Designation, _wantedDesignation, StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }

                if (index < 0 && _length.Items.Count > 0)
                {
                    index = 0;
                }

                _length.SelectedIndex = index;
                _suspend = false;
                // Changed is raised once, after the whole cascade, rather than once per combo.
                Changed?.Invoke(this, EventArgs.Empty);
            }

            private IEnumerable<ContentRowRef> RowsAtDiameter()
            {
                // With no diameter selected there are no rows, which makes CurrentRow null.
                if (_diameter?.SelectedItem is not DiameterItem selected)
                {
                    return Enumerable.Empty<ContentRowRef>();
                }

                // A deferred query over _rows, evaluated each time it is enumerated, so it always
                // reflects the current diameter.
                return _rows.Where(r => Math.Abs(r.GetNumber("Nominal Diameter") - selected.Value) < 0.01);
            }

            private ContentRowRef? CurrentRow()
            {
                // For a screw the length pick decides the row. Otherwise the first row at the
                // diameter stands for the part, which is all a washer or nut has.
                if (_length?.SelectedItem is RowItem item)
                {
                    return item.Row;
                }

                return RowsAtDiameter().FirstOrDefault();
            }

            /// Shortest length in the selected family and diameter that is at
            /// least the given length.
            public bool SelectShortestLengthAtLeast(double neededMm)
            {
                // Washer and nut tabs have no lengths, so this returns false for them.
                if (_length == null)
                {
                    return false;
                }

                for (var i = 0; i < _length.Items.Count; i++)
                {
                    var item = _length.Items[i] as RowItem;
                    if (item != null && item.Row.GetNumber("Nominal Length") >= neededMm)
                    {
                        // Setting the index raises the Length row's Changed, unless that row was
                        // already selected.
                        _length.SelectedIndex = i;
                        return true;
                    }
                }

                // A false result leaves the current length selection as it was.
                return false;
            }

            public string Describe()
            {
                if (!Loaded)
                {
                    // Uses the tab title, for example "Screw: not loaded yet".
                    return $"{Page.Text}: not loaded yet";
                }

                if (!HasPick)
                {
                    return $"{Page.Text}: nothing chosen";
                }

                return $"{FamilyName} - {Designation}";
            }

            private sealed class DiameterItem
            {
                public DiameterItem(double value) => Value = value;

                public double Value { get; }

                /// <summary>
                /// The format 0.## drops trailing zeros, so 16 shows as M16 and 1.6 as M1.6.
                /// </summary>
                public override string ToString() => "M" + Value.ToString("0.##");
            }

            private sealed class RowItem
            {
                public RowItem(ContentRowRef row) => Row = row;

                public ContentRowRef Row { get; }

                /// <summary>
                /// The length combo lists designations rather than bare length numbers.
                /// </summary>
                public override string ToString() => Row.Designation;
            }
        }
    }
}
