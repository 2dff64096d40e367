/*
 * Hosts a WinForms panel where the user narrows a steel profile catalogue through four cascading
 * combo boxes (category, standard, family, size) and sets parallel offsets, flip, rotation and
 * material. A change in each cascading list rebuilds the lists below it, and each rebuild ends by
 * raising OptionsChanged. The shared _suspendEvents flag mutes that event while lists are refilled
 * or a saved configuration is restored, so a caller sees one notification per user-visible change.
 * TryGetOptions turns the current selections into a BeamPlacementOptions, and LoadFrom does the
 * reverse. InitializeUi must run before any loader, because the loaders fill the combos it
 * creates.
 */
namespace GalnoNia.UI
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using GalnoNia.Models.Steel;
    using GalnoNia.Services;
    using GalnoNia.Services.Steel;

    /// <summary>
    /// Panel for picking a beam profile and its placement offsets.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class BeamOptionsPanel : UserControl
    {
        /// <summary>
        /// Text of the first standard entry; it disables standard filtering in
        /// FilterByCategoryAndStandard.
        /// </summary>
        private const string AnyStandardOption = "-";
        /// <summary>
        /// First material entry; TryGetOptions turns it into an empty MaterialName.
        /// </summary>
        private const string NoMaterialOption = "(none)";
        private const int GroupWidth = 300;

        private readonly ProfileLibraryService _profileLibrary;
        private readonly MaterialService _materialService;

        private ComboBox _standardCombo;
        private ComboBox _typeCombo;
        private ComboBox _seriesCombo;
        private ComboBox _sizeCombo;
        private ComboBox _heightOffsetCombo;
        private ComboBox _widthOffsetCombo;
        private CheckBox _flippedCheck;
        private NumericUpDown _rotationInput;
        private ComboBox _materialCombo;

        /// <summary>
        /// While true, RaiseOptionsChanged does nothing. The cascade methods save and restore this
        /// flag rather than clearing it, so an outer suppression (LoadFrom, LoadStandards) survives
        /// the nested calls.
        /// </summary>
        private bool _suspendEvents;

        public BeamOptionsPanel(ProfileLibraryService profileLibrary, MaterialService materialService)
        {
            _profileLibrary = profileLibrary ?? throw new ArgumentNullException(nameof(profileLibrary));
            _materialService = materialService ?? throw new ArgumentNullException(nameof(materialService));

            // The combos must exist before LoadStandards and LoadMaterials fill them.
            InitializeUi();

            // The wait cursor covers only the catalogue load, and the finally block restores it
            // even if reading the families throws.
            var previous = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                LoadStandards();
            }
            finally
            {
                Cursor.Current = previous;
            }

            // Materials are loaded after the catalogue. The OptionsChanged raised at the end of
            // the catalogue cascade happens inside the constructor, before any handler can be
            // attached.
            LoadMaterials();
        }

        /// <summary>
        /// Raised after any selection or input change, unless _suspendEvents is set.
        /// </summary>
        public event EventHandler OptionsChanged;

        /// <summary>
        /// Returns false with all three outputs null when no family or size is selected, for
        /// example when the filters leave the family list empty. Otherwise it builds the options
        /// from the current controls.
        /// </summary>
        public bool TryGetOptions(
            out SteelProfileFamily family,
            out SteelProfileSize size,
            out BeamPlacementOptions options)
        {
            family = null;
            size = null;
            options = null;

            var familyItem = _seriesCombo.SelectedItem as FamilyItem;
            var sizeItem = _sizeCombo.SelectedItem as SizeItem;
            if (familyItem == null || sizeItem == null)
            {
                return false;
            }

            family = familyItem.Family;
            size = sizeItem.Size;

            // The offset combos only store a position name. The profile's preview width and height
            // are the extents that turn the Top/Bottom/Left/Right choice into millimetres.
            BeamLineGeometry.GetPreviewBounds(family, size, out var widthMm, out var heightMm);

            var materialName = _materialCombo.SelectedItem as string;
            // Both the "(none)" entry and a missing selection (null from the cast) end up as an
            // empty material name.
            if (string.Equals(materialName, NoMaterialOption, StringComparison.Ordinal))
            {
                materialName = string.Empty;
            }

            options = new BeamPlacementOptions
            {
                FamilyId = family.Id,
                Designation = size.Designation,
                RotationDeg = (double)_rotationInput.Value,
                OffsetWidthMm = ResolveParallelOffset(_widthOffsetCombo.SelectedItem as string, widthMm),
                OffsetHeightMm = ResolveParallelOffset(_heightOffsetCombo.SelectedItem as string, heightMm),
                Flipped = _flippedCheck.Checked,
                MaterialName = materialName ?? string.Empty
            };
            return true;
        }

        /// <summary>Restore the panel to a saved configuration; silently ignores unknown catalog entries.</summary>
        public void LoadFrom(BeamPlacementOptions options)
        {
            // A null or unknown family returns before any control is touched, so no OptionsChanged
            // is raised.
            if (options == null) return;

            var family = _profileLibrary.GetFamilies().FirstOrDefault(
                candidate => string.Equals(candidate.Id, options.FamilyId, StringComparison.OrdinalIgnoreCase));
            if (family == null) return;

            // Suppression spans the whole restore, so the cascades triggered by each selection
            // stay silent. The single RaiseOptionsChanged after the finally block reports the
            // result.
            _suspendEvents = true;
            try
            {
                // Item lists cascade; each selection must apply before the next combo is filled.
                SelectItem(_typeCombo, item => item is TypeItem type && !type.IsAll && type.SectionType == family.SectionType);
                CascadeFromCategory();
                // The standard is matched through ShortStandard, as the list was built. A family
                // with a blank standard has no entry here, so the list stays on "-" and the family
                // still appears unfiltered.
                SelectItem(_standardCombo, item => (item as string) == ShortStandard(family.Standard));
                CascadeFromStandard();
                SelectItem(_seriesCombo, item => (item as FamilyItem)?.Family.Id == family.Id);
                CascadeFromSeries();
                SelectItem(_sizeCombo, item => item is SizeItem size
                    && string.Equals(size.Size.Designation, options.Designation, StringComparison.OrdinalIgnoreCase));

                // Offsets can only be restored once a size is known, because they are stored in
                // millimetres and depend on that size's extents.
                if (_sizeCombo.SelectedItem is SizeItem sizeItem)
                {
                    BeamLineGeometry.GetPreviewBounds(family, sizeItem.Size, out var widthMm, out var heightMm);
                    // The stored millimetres are turned back into a position name that must equal
                    // a combo item ("Center", "Top", "Bottom"). If none matches, the combo keeps
                    // its previous choice.
                    SelectItem(_heightOffsetCombo, item => (item as string) == DescribeParallelOffset(
                        options.OffsetHeightMm, heightMm,
                        ParallelOffset.Top, ParallelOffset.Bottom));
                    SelectItem(_widthOffsetCombo, item => (item as string) == DescribeParallelOffset(
                        options.OffsetWidthMm, widthMm,
                        ParallelOffset.Left, ParallelOffset.Right));
                }

                _flippedCheck.Checked = options.Flipped;
                // Clamped because assigning a NumericUpDown value outside Minimum/Maximum throws.
                _rotationInput.Value = ClampRotation(options.RotationDeg);
                // An empty material leaves the combo on its current entry instead of selecting
                // "(none)".
                if (!string.IsNullOrEmpty(options.MaterialName))
                {
                    SelectItem(_materialCombo, item => (item as string) == options.MaterialName);
                }
            }
            finally
            {
                _suspendEvents = false;
            }

            RaiseOptionsChanged();
        }

        #region UI construction
        private void InitializeUi()
        {
            AutoScroll = false;
            // 300 + 14 = 314 pixels, leaving room for the groups' margins.
            Width = GroupWidth + 14;

            // The stack scrolls vertically when the panel is shorter than the three groups;
            // WrapContents is off, so the groups never flow into a second column.
            var stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(0, 0, 0, 4)
            };
            stack.Controls.Add(BuildChooseBeamGroup());
            stack.Controls.Add(BuildParallelOffsetGroup());
            stack.Controls.Add(BuildFreeOffsetGroup());
            Controls.Add(stack);
        }

        private Control BuildChooseBeamGroup()
        {
            // The height covers four combo rows plus 26 pixels for the link row placed at
            // RowTop(4).
            var group = DialogControls.CreateGroup("Choose beam", DialogControls.GroupHeight(4) + 26);

            _typeCombo = DialogControls.AddComboRow(group, "Category", 0);
            // Owner drawing lets each category show a 16-pixel glyph; the 18-pixel item height
            // fits it with a 1-pixel margin.
            _typeCombo.DrawMode = DrawMode.OwnerDrawFixed;
            _typeCombo.ItemHeight = 18;
            _typeCombo.DrawItem += DrawCategoryItem;
            // Each cascading combo's handler rebuilds the lists below it. The size combo only
            // reports the change, since nothing depends on it.
            _typeCombo.SelectedIndexChanged += (_, _) => CascadeFromCategory();

            _standardCombo = DialogControls.AddComboRow(group, "Standard", 1);
            _standardCombo.SelectedIndexChanged += (_, _) => CascadeFromStandard();

            _seriesCombo = DialogControls.AddComboRow(group, "Family", 2);
            _seriesCombo.SelectedIndexChanged += (_, _) => CascadeFromSeries();

            _sizeCombo = DialogControls.AddComboRow(group, "Size", 3);
            _sizeCombo.SelectedIndexChanged += (_, _) => RaiseOptionsChanged();

            // Browse / refresh sit below the parameter rows.
            var linkY = DialogControls.RowTop(4) + 4;
            var browse = new LinkLabel
            {
                Text = "Custom library...",
                AutoSize = true,
                Location = new Point(8, linkY)
            };
            browse.LinkClicked += (_, _) => BrowseCustomLibrary();
            group.Controls.Add(browse);

            var refresh = new LinkLabel
            {
                Text = "Refresh catalogue",
                AutoSize = true,
                Location = new Point(DialogControls.FieldColumnLeft, linkY)
            };
            refresh.LinkClicked += (_, _) => RefreshCatalogue();
            group.Controls.Add(refresh);

            return group;
        }

        /// <summary>
        /// Reloads the catalogue from the library service and rebuilds every list. This resets the
        /// user's selections to the defaults LoadStandards chooses.
        /// </summary>
        private void RefreshCatalogue()
        {
            var previous = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                var count = _profileLibrary.RefreshContentCenter();
                LoadStandards();
                // A count of zero is reported as a warning rather than an error. The lists were
                // still rebuilt, possibly empty.
                MessageBox.Show(this, count > 0
                    ? $"{count} profile families available."
                    : "No profile families were found. Check the libraries attached to this project.",
                    "Refresh catalogue", MessageBoxButtons.OK,
                    count > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Refresh catalogue",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor.Current = previous;
            }
        }

        /// <summary>
        /// The dialog opens on the current custom library path. Cancelling changes nothing. A
        /// chosen file is stored and the catalogue reloaded, and any exception from either step is
        /// shown as a warning.
        /// </summary>
        private void BrowseCustomLibrary()
        {
            using (var dialog = new OpenFileDialog
            {
                Title = "Custom profile library",
                Filter = "Profile library (*.json)|*.json|All files (*.*)|*.*",
                FileName = _profileLibrary.GetCustomLibraryPath()
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    _profileLibrary.SetCustomLibraryPath(dialog.FileName);
                    LoadStandards();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Custom library",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private Control BuildParallelOffsetGroup()
        {
            var group = DialogControls.CreateGroup("Parallel offset", 76);

            _heightOffsetCombo = DialogControls.AddComboRow(group, "Height-offset", 0);
            // These strings must match the cases in ParsePosition and the output of
            // DescribeParallelOffset. "Center" reaches Centre through the default arm.
            _heightOffsetCombo.Items.AddRange(new object[] { "Center", "Top", "Bottom" });
            // The default is set before the handler is attached, so construction raises no event
            // here.
            _heightOffsetCombo.SelectedIndex = 0;
            _heightOffsetCombo.SelectedIndexChanged += (_, _) => RaiseOptionsChanged();

            _widthOffsetCombo = DialogControls.AddComboRow(group, "Width-offset", 1);
            _widthOffsetCombo.Items.AddRange(new object[] { "Center", "Left", "Right" });
            _widthOffsetCombo.SelectedIndex = 0;
            _widthOffsetCombo.SelectedIndexChanged += (_, _) => RaiseOptionsChanged();

            return group;
        }

        private Control BuildFreeOffsetGroup()
        {
            var group = DialogControls.CreateGroup("Free offset", 104);

            group.Controls.Add(new Label
            {
                Text = "Flipped",
                AutoSize = true,
                Location = new Point(8, DialogControls.RowTop(0) + 3)
            });
            // The checkbox's left edge sits 18 pixels left of the field column's right edge,
            // lining the box up with the right-aligned fields.
            _flippedCheck = new CheckBox
            {
                AutoSize = true,
                Location = new Point(DialogControls.FieldColumnRight - 18, DialogControls.RowTop(0) + 2)
            };
            _flippedCheck.CheckedChanged += (_, _) => RaiseOptionsChanged();
            group.Controls.Add(_flippedCheck);

            group.Controls.Add(new Label
            {
                Text = "Rotation",
                AutoSize = true,
                Location = new Point(8, DialogControls.RowTop(1) + 3)
            });
            // The range -360 to 360 matches ClampRotation. Each arrow click changes the value by
            // 15 degrees, and one decimal place is shown.
            _rotationInput = new NumericUpDown
            {
                Minimum = -360,
                Maximum = 360,
                Increment = 15,
                DecimalPlaces = 1,
                TextAlign = HorizontalAlignment.Right,
                Location = new Point(DialogControls.FieldColumnRight - DialogControls.NumericFieldWidth, DialogControls.RowTop(1)),
                Width = DialogControls.NumericFieldWidth
            };
            _rotationInput.ValueChanged += (_, _) => RaiseOptionsChanged();
            group.Controls.Add(_rotationInput);

            _materialCombo = DialogControls.AddComboRow(group, "Material", 2);
            _materialCombo.SelectedIndexChanged += (_, _) => RaiseOptionsChanged();

            return group;
        }

        /// <summary>
        /// Draws each category entry as a glyph followed by its label, using the highlight text
        /// colour when the entry is selected.
        /// </summary>
        private void DrawCategoryItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            // The index can be -1 when the combo paints with nothing selected; only the background
            // is drawn then.
            if (e.Index < 0 || e.Index >= _typeCombo.Items.Count) return;

            var item = _typeCombo.Items[e.Index] as TypeItem;
            // The "All" entry, or any item that is not a TypeItem, gets the generic glyph.
            var thumb = item == null || item.IsAll ? ProfileGlyphs.All() : ProfileGlyphs.For(item.SectionType);
            if (thumb != null)
            {
                // The glyph is centred vertically: with an 18-pixel row, the top is Bounds.Top +
                // (18 - 16) / 2 = Top + 1.
                e.Graphics.DrawImage(thumb, e.Bounds.Left + 3, e.Bounds.Top + (e.Bounds.Height - 16) / 2, 16, 16);
            }

            using var textBrush = new SolidBrush((e.State & DrawItemState.Selected) == DrawItemState.Selected
                ? SystemColors.HighlightText
                : SystemColors.ControlText);
            // Text starts 23 pixels in, which is the 3-pixel margin, the 16-pixel glyph and a
            // 4-pixel gap.
            e.Graphics.DrawString(
                item?.ToString() ?? string.Empty,
                _typeCombo.Font,
                textBrush,
                e.Bounds.Left + 23,
                e.Bounds.Top + (e.Bounds.Height - _typeCombo.Font.Height) / 2);
            e.DrawFocusRectangle();
        }
        #endregion

        #region Cascades
        private void RaiseOptionsChanged()
        {
            if (_suspendEvents) return;
            OptionsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rebuilds the category list from the library's section types, then cascades through every
        /// dependent list with reporting enabled. The caller therefore gets exactly one
        /// OptionsChanged at the end.
        /// </summary>
        private void LoadStandards()
        {
            _suspendEvents = true;
            try
            {
                _typeCombo.Items.Clear();
                _typeCombo.Items.Add(TypeItem.All);
                // Categories are de-duplicated and ordered by SortKey: I, U, L, T, Shs, Rhs, Chs,
                // Round, Flat, then any other type.
                foreach (var type in _profileLibrary.GetFamilies().Select(family => family.SectionType).Distinct().OrderBy(TypeItem.SortKey))
                {
                    _typeCombo.Items.Add(new TypeItem(type));
                }

                // Start on the I-beams category.
                var iType = IndexOf(_typeCombo, item => item is TypeItem type && !type.IsAll && type.SectionType == SteelProfileSectionType.I);
                _typeCombo.SelectedIndex = iType >= 0 ? iType : 0;
            }
            finally
            {
                // Cleared even when reading the families throws, so later changes are reported.
                _suspendEvents = false;
            }

            // Runs outside the suppressed block, so the final RaiseOptionsChanged of the chain is
            // reported.
            CascadeFromCategory();
        }

        /// <summary>
        /// The selection change below also fires CascadeFromStandard through the combo handler, but
        /// while muted. The explicit call afterwards runs with the caller's suppression state
        /// restored.
        /// </summary>
        private void CascadeFromCategory()
        {
            // Standard list filtered by the chosen beam category; includes the any-standard entry.
            var previous = _suspendEvents;
            _suspendEvents = true;
            _standardCombo.Items.Clear();
            _standardCombo.Items.Add(AnyStandardOption);
            // Each family's standard is reduced to its short code, blanks are dropped and
            // duplicates merged. The result is sorted after the "-" entry, so index 0 is always
            // "any standard".
            foreach (var standard in FilterByCategory()
                         .Select(family => ShortStandard(family.Standard))
                         .Where(standard => !string.IsNullOrWhiteSpace(standard))
                         .Distinct()
                         .OrderBy(standard => standard))
            {
                _standardCombo.Items.Add(standard);
            }
            _standardCombo.SelectedIndex = 0;
            _suspendEvents = previous;

            CascadeFromStandard();
        }

        /// <summary>
        /// Lists the families passing both filters in library order and selects the first. An empty
        /// result leaves no family selected, which empties the size list.
        /// </summary>
        private void CascadeFromStandard()
        {
            var previous = _suspendEvents;
            _suspendEvents = true;
            _seriesCombo.Items.Clear();
            foreach (var family in FilterByCategoryAndStandard())
            {
                _seriesCombo.Items.Add(new FamilyItem(family));
            }
            if (_seriesCombo.Items.Count > 0)
            {
                _seriesCombo.SelectedIndex = 0;
            }
            _suspendEvents = previous;

            CascadeFromSeries();
        }

        private void CascadeFromSeries()
        {
            var previous = _suspendEvents;
            _suspendEvents = true;
            _sizeCombo.Items.Clear();

            // Families with no sizes are skipped; repeat until one with sizes is found.
            while (_seriesCombo.SelectedItem is FamilyItem pick && pick.Family.Sizes.Count == 0)
            {
                var index = _seriesCombo.SelectedIndex;
                _seriesCombo.Items.RemoveAt(index);
                if (_seriesCombo.Items.Count == 0)
                {
                    break;
                }
                _seriesCombo.SelectedIndex = Math.Min(index, _seriesCombo.Items.Count - 1);
            }

            // Nothing is selected here when the filters matched no family or every family lacked
            // sizes, so the size list stays empty.
            if (_seriesCombo.SelectedItem is FamilyItem family)
            {
                foreach (var size in family.Family.Sizes)
                {
                    _sizeCombo.Items.Add(new SizeItem(size));
                }
            }
            if (_sizeCombo.Items.Count > 0)
            {
                _sizeCombo.SelectedIndex = 0;
            }
            _suspendEvents = previous;

            RaiseOptionsChanged();
        }

        /// <summary>
        /// With no category selected or "All" selected, every family is returned unfiltered.
        /// </summary>
        private IEnumerable<SteelProfileFamily> FilterByCategory()
        {
            var families = _profileLibrary.GetFamilies();
            if (_typeCombo.SelectedItem is not TypeItem type || type.IsAll)
            {
                return families;
            }
            return families.Where(family => family.SectionType == type.SectionType);
        }

        private IEnumerable<SteelProfileFamily> FilterByCategoryAndStandard()
        {
            var standard = _standardCombo.SelectedItem as string;
            // A null or empty selection, or "-", disables the standard filter. Otherwise families
            // must match it exactly (ordinal) after shortening.
            if (!string.IsNullOrEmpty(standard) && standard != AnyStandardOption)
            {
                return FilterByCategory().Where(family =>
                    string.Equals(ShortStandard(family.Standard), standard, StringComparison.Ordinal));
            }
            return FilterByCategory();
        }

        /// <summary>Short standard code from a full standard name: "AISC 15th Edition" -> "AISC".</summary>
        private static string ShortStandard(string standard)
        {
            if (string.IsNullOrWhiteSpace(standard))
            {
                return string.Empty;
            }

            // Cuts at the first space or slash, so "EN/10365" gives "EN". A separator at position
            // 0 gives cut = 0, and the whole string is returned.
            var cut = standard.IndexOfAny(new[] { ' ', '/' });
            return cut > 0 ? standard.Substring(0, cut) : standard;
        }

        /// <summary>
        /// Fills the material list behind "(none)" and preselects "Steel, Mild" if the service
        /// offers it, otherwise "(none)". OptionsChanged is not raised.
        /// </summary>
        private void LoadMaterials()
        {
            _suspendEvents = true;
            _materialCombo.Items.Clear();
            _materialCombo.Items.Add(NoMaterialOption);
            // Any exception from the material service is swallowed. The list then holds "(none)"
            // plus whatever names were added before the failure.
            try
            {
                foreach (var name in _materialService.GetAvailableMaterialNames())
                {
                    _materialCombo.Items.Add(name);
                }
            }
            catch
            {
            }

            var mildSteel = _materialCombo.Items.IndexOf("Steel, Mild");
            _materialCombo.SelectedIndex = mildSteel >= 0 ? mildSteel : 0;
            _suspendEvents = false;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// The mode is the offset combo text; null or unrecognised text is treated as Centre.
        /// </summary>
        private static double ResolveParallelOffset(string mode, double extentMm)
        {
            return BeamPlacementMath.ParallelOffsetMm(ParsePosition(mode), extentMm);
        }

        private static ParallelOffset ParsePosition(string mode)
        {
            return mode switch
            {
                "Top" => ParallelOffset.Top,
                "Bottom" => ParallelOffset.Bottom,
                "Left" => ParallelOffset.Left,
                "Right" => ParallelOffset.Right,
                _ => ParallelOffset.Centre
            };
        }

        /// <summary>
        /// The positive and negative arguments pick the pair of names (Top/Bottom or Left/Right)
        /// used for one axis. Centre maps to the combo's spelling "Center"; the other positions use
        /// their enum names, which match the combo items.
        /// </summary>
        private static string DescribeParallelOffset(double offsetMm, double extentMm, ParallelOffset positive, ParallelOffset negative)
        {
            var position = BeamPlacementMath.DescribeParallelOffset(offsetMm, extentMm, positive, negative);
            return position == ParallelOffset.Centre ? "Center" : position.ToString();
        }

        /// <summary>
        /// Example: 450 gives 360, -400 gives -360, and 30.5 passes through as 30.5.
        /// </summary>
        private static decimal ClampRotation(double rotationDeg)
        {
            if (rotationDeg < -360) return -360;
            if (rotationDeg > 360) return 360;
            return (decimal)rotationDeg;
        }

        /// <summary>
        /// Leaves the current selection when nothing matches. A change of index fires the combo's
        /// SelectedIndexChanged handler, which is how LoadFrom drives the cascades.
        /// </summary>
        private static void SelectItem(ComboBox combo, Func<object, bool> predicate)
        {
            var index = IndexOf(combo, predicate);
            if (index >= 0)
            {
                combo.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Returns the index of the first item satisfying the predicate, or -1 if none does.
        /// </summary>
        private static int IndexOf(ComboBox combo, Func<object, bool> predicate)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (predicate(combo.Items[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Category combo entry: either the single All sentinel or one section type.
        /// </summary>
        private sealed class TypeItem
        {
            /// <summary>
            /// The sentinel's SectionType is the enum's default value. Code checks IsAll before
            /// reading SectionType.
            /// </summary>
            public static readonly TypeItem All = new TypeItem();

            private TypeItem()
            {
                IsAll = true;
            }

            public TypeItem(SteelProfileSectionType sectionType)
            {
                SectionType = sectionType;
            }

            public SteelProfileSectionType SectionType { get; }
            public bool IsAll { get; }

            /// <summary>
            /// Orders categories for the combo; any type not listed sorts last with key 9.
            /// </summary>
            public static int SortKey(SteelProfileSectionType sectionType)
            {
                return sectionType switch
                {
                    SteelProfileSectionType.I => 0,
                    SteelProfileSectionType.U => 1,
                    SteelProfileSectionType.L => 2,
                    SteelProfileSectionType.T => 3,
                    SteelProfileSectionType.Shs => 4,
                    SteelProfileSectionType.Rhs => 5,
                    SteelProfileSectionType.Chs => 6,
                    SteelProfileSectionType.Round => 7,
                    SteelProfileSectionType.Flat => 8,
                    _ => 9
                };
            }

            public override string ToString()
            {
                if (IsAll) return "All";
                return SectionType switch
                {
                    SteelProfileSectionType.I => "I-Beams",
                    SteelProfileSectionType.U => "Channels",
                    SteelProfileSectionType.L => "Angles",
                    SteelProfileSectionType.T => "Tees",
                    SteelProfileSectionType.Shs => "Square Tubes",
                    SteelProfileSectionType.Rhs => "Rectangular Tubes",
                    SteelProfileSectionType.Chs => "Round Tubes",
                    SteelProfileSectionType.Flat => "Flats",
                    SteelProfileSectionType.Round => "Round Bars",
                    _ => SectionType.ToString()
                };
            }
        }

        private sealed class FamilyItem
        {
            public FamilyItem(SteelProfileFamily family)
            {
                Family = family;
            }

            public SteelProfileFamily Family { get; }

            /// <summary>
            /// Shows the full standard before the family name, for example "AISC" plus the name, or
            /// the name alone when the standard is blank.
            /// </summary>
            public override string ToString()
            {
                return string.IsNullOrWhiteSpace(Family.Standard)
                    ? Family.Name
                    : $"{Family.Standard} {Family.Name}";
            }
        }

        private sealed class SizeItem
        {
            public SizeItem(SteelProfileSize size)
            {
                Size = size;
            }

            public SteelProfileSize Size { get; }

            /// <summary>
            /// The size combo shows the bare designation, which LoadFrom compares
            /// case-insensitively when restoring.
            /// </summary>
            public override string ToString()
            {
                return Size.Designation;
            }
        }
        #endregion
    }
}
