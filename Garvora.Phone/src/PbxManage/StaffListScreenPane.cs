    /*
     * Builds and refreshes a staff list screen: a header with a title and an add action, a search
     * box, a row of filter radio chips, and a list of staff rows. The constructor creates the
     * shell once and connects the search box to the actions object. Each `Render` call clears and
     * rebuilds the header, the chips and the rows from a `PmStaffListView`, and picks a loading,
     * unavailable, revoked, empty, nothing-found or list layout. Rows are indexed by staff id in
     * `_rowById`, and both `Render` and `FocusSelected` use that index to move keyboard focus.
     * `_view` holds the last rendered view, which the chip handlers and `FocusSelected` read.
     */
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Garvora.Phone.Compat;
    using Garvora.Phone.Manage.Pbx;
    using Garvora.Phone.Strings;
    using Garvora.Phone.Ui.SelfServe;
    using Garvora.Phone.UiModel;
    using Garvora.UI.Controls;
    using static Garvora.Phone.Compat.WpfCompat;

    namespace Garvora.Phone.Ui.PbxManage;

    /// <summary>Staff screen pane. `Root` is
    ///     the stable shell: the WpfTextBox search and the chips wrap
    ///     are long-lived controls, so `Render` updates their items
    ///     in place instead of recreating them. The rows are a pure
    ///     projection; the keyboard focus that existed before a
    ///     re-render but not after is restored by element id.
    ///     <para>The strings bind at every render — the rows and
    ///     the DockPanel header are rebuilt on any state change.</para></summary>
    internal sealed class StaffListScreenPane
    {
        /// <summary>
        /// Receives every user event from this pane: search, filter, add, the why action, retry and
        /// select.
        /// </summary>
        private readonly PmStaffListActions _a;

        /// <summary>The header Back glyph.</summary>
        public const string HeaderBack = "\uF15C";

        /// <summary>The screen root — a StackPanel carrying the
        ///     staff test id.</summary>
        public StackPanel Root { get; }

        private readonly StackPanel _head = new();
        private readonly WpfTextBox _search;
        private readonly WrapPanel _chips = new IdWrap { Margin = new Thickness(0, 6, 0, 6) };
        private readonly StackPanel _rows = new IdStack();
        /// <summary>
        /// Maps a staff id to its row button. It is cleared and refilled on each render, so it only
        /// holds rows that are shown now.
        /// </summary>
        private readonly Dictionary<string, Button> _rowById = new(StringComparer.Ordinal);
        /// <summary>
        /// Null until the first `Render`, so until then `FocusSelected` falls back to the search
        /// box.
        /// </summary>
        private PmStaffListView? _view;

        public StaffListScreenPane(PmStaffListActions actions)
        {
            _a = actions;
            Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }
                .TestId(PhoneUiElements.Id(PhoneUiElement.PmStaff));
            Root.Children.Add(_head);
            _search = PmKit.Field("", "pm_staff_search", 64);
            AutomationProperties.SetName(_search, SsText.T("pmStaffSearch"));
            set_ToolTip(_search, SsText.T("pmStaffSearch"));
            // Every text change sends the whole current text, with null passed as an empty string.
            _search.TextChanged += (_, _) => _a.Search(_search.Text ?? "");
            Root.Children.Add(_search);
            Root.Children.Add(_chips.TestId("pm_staff_filters"));
            Root.Children.Add(_rows.TestId("pm_staff_rows")
                .A11yName(SsText.T("pmStaffTitle")));
        }

        /// <summary>Render — idempotent; values bind at this call.</summary>
        public void Render(PmStaffListView v)
        {
            _view = v;
            _head.Children.Clear();
            _chips.Children.Clear();
            // The focused row's id is read before the rows are cleared, because after clearing no
            // row can hold focus. When no row matches, `FirstOrDefault` returns a default pair
            // whose `Key` is null.
            var focusedId = _rows.IsKeyboardFocusWithin
                ? _rowById.FirstOrDefault(kv => kv.Value.IsKeyboardFocusWithin).Key
                : null;

            _rows.Children.Clear();
            _rowById.Clear();
            // One state value serves both the header add button and the add button in the empty
            // layout.
            var addState =
                PbxStaffModel.State("staff.add", v.Ctx, v.Overview);
            var head = new DockPanel { LastChildFill = true };
            var addBtn = PmKit.Action(SsText.T("pmStaffAdd"), addState,
                PhoneUiElements.Id(PhoneUiElement.PmStaffAdd),
                true, _a.Add, _a.Why);
            // The add button is docked right before the title is added, so with `LastChildFill`
            // the title takes the remaining width.
            DockPanel.SetDock(addBtn, Dock.Right);
            head.Children.Add(addBtn);
            head.Children.Add(PmKit.Title(SsText.T("pmStaffTitle")));
            _head.Children.Add(head);

            // Adds one radio chip for each `PbxStaffFilter` value, in the order the enum declares
            // them.
            foreach (var f in Enum.GetValues<PbxStaffFilter>())
            {
                var radio = new WpfRadioButton();
                ((ContentControl)radio).Content =
                    SsText.T(f switch
                    {
                        PbxStaffFilter.Problem => "pmFilterProblem",
                        PbxStaffFilter.Offline => "pmFilterOffline",
                        PbxStaffFilter.NoPhone => "pmFilterNoPhone",
                        _ => "pmFilterAll",
                    });
                radio.GroupName = "pm_staff_filter";
                radio.IsChecked = f == v.Filter;
                radio.Margin = new Thickness(0, 0, 14, 4);
                var pick = f;
                var tb = Kit.Radio(radio
                    .TestId("pm_staff_filter_" + f.ToString().ToLowerInvariant()));
                // Calls `Filter` only when no view has been rendered yet or the rendered view has
                // a different filter, so checking the chip that is already active sends no
                // request.
                tb.Checked += (_, _) =>
                {
                    if (_view is not { Filter: var vf } || vf != pick)
                    {
                        _a.Filter(pick);
                    }
                };
                _chips.Children.Add(tb);
            }

            // `Loading` shows a bar, `Unavailable` shows a text and a retry button, and
            // `AccessRevoked` shows only a text. Any other load state shows the list.
            switch (v.Load)
            {
                case PbxHubLoad.Loading:
                    _rows.Children.Add(new ProgressBar
                        { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }
                        .TestId("pm_staff_loading"));
                    break;
                case PbxHubLoad.Unavailable:
                    _rows.Children.Add(
                        Kit.Text(PhoneStrings.ManageUnavailable, "Garvora.Text.Body", 8)
                            .TestId("pm_staff_unavailable"));
                    _rows.Children.Add(Kit.Button(SsText.T("pmRetry"), true,
                        "pm_staff_retry", _a.Retry));
                    break;
                case PbxHubLoad.AccessRevoked:
                    _rows.Children.Add(
                        Kit.Text(SsText.T("pmErrAccessRevoked"), "Garvora.Text.Body", 8)
                            .TestId("pm_staff_revoked"));
                    break;
                default:
                    var shown =
                        PbxStaffModel.Filter(v.Rows, v.Query, v.Filter);
                    // Separates having no staff at all, which shows the empty text and an
                    // add-first action, from a search or filter that hides every row. For example,
                    // 5 rows and a query that matches none of them give the nothing-found caption.
                    if (v.Rows.Count == 0)
                    {
                        _rows.Children.Add(
                            Kit.Text(SsText.T("pmStaffEmpty"), "Garvora.Text.Body", 12)
                                .TestId("pm_staff_empty"));
                        _rows.Children.Add(PmKit.Action(SsText.T("pmHubAddFirstStaff"),
                            addState, "pm_staff_empty_add", true,
                            _a.Add, _a.Why));
                    }
                    else if (shown.Count == 0)
                    {
                        _rows.Children.Add(
                            Kit.Caption(SsText.T("pmNothingFound"), 12)
                                .TestId("pm_staff_nothing"));
                    }
                    else
                    {
                        foreach (var r in shown)
                        {
                            _rows.Children.Add(RowOf(r, v));
                        }
                    }
                    // Restore keyboard focus onto the rebuilt row with
                    // the same id.
                    if (focusedId is not null && _rowById.TryGetValue(focusedId, out var refocus))
                    {
                        refocus.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
                    }
                    break;
            }
        }

        /// <summary>Focus the row of the currently selected staff, or
        ///     the search box on the list root.</summary>
        public void FocusSelected()
        {
            // Falls back to the search box when there is no view, when nothing is selected, or
            // when the selected staff member has no row in the current filtered list.
            if (_view?.Selected is { } id && _rowById.TryGetValue(id, out var b))
            {
                b.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            }
            else
            {
                _search.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            }
        }

        /// <summary>A staff row — a button whose whole surface selects
        ///     the staff member.</summary>
        private Button RowOf(PbxStaffRow r, PmStaffListView v)
        {
            // --- Content: line 1 "extension · display name" ---
            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(Kit.Text(
                r.Op.Extension + " · " + r.Op.Display, "Garvora.Text.Body"));
            // Joins the person text and the state text with " · " and drops empty parts. If one
            // part is empty, the other appears without a separator. If both are empty, the result
            // is "" and no caption is added.
            var sub = string.Join(" · ",
                new[] { PbxStaffModel.PersonText(r, PmKit.T),
                    PbxStaffModel.StateText(r, PmKit.T, v.Zone) }
                .Where(s => !string.IsNullOrEmpty(s)));
            if (sub.Length > 0)
            {
                content.Children.Add(Kit.Caption(sub));
            }
            var dr = r.Devices;
            var devs = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            // Each device entry is split into a platform and a level, and each one gets a small
            // dot and a platform label. The device panel is added only when there is at least one
            // entry.
            foreach (var (platform, level) in dr)
            {
                var one = new StackPanel { Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 10, 0) };
                var dot = PmKit.Dot(level, 8);
                dot.Margin = new Thickness(0, 0, 4, 0);
                one.Children.Add(dot);
                one.Children.Add(Kit.Caption(PmKit.Platform(platform)));
                devs.Children.Add(one);
            }
            if (devs.Children.Count > 0)
            {
                content.Children.Add(devs);
            }

            // --- The row — a Button; the whole surface is the action --
            var inner = new DockPanel();
            // The row-level status dot is 12 in size, while each device dot is 8.
            var statusLight = PmKit.Dot(r.Level, 12);
            statusLight.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(statusLight, Dock.Left);
            inner.Children.Add(statusLight);
            inner.Children.Add(content);

            var btn = new Button();
            ((ContentControl)btn).Content = inner;
            ((ContentControl)btn).HorizontalContentAlignment = HorizontalAlignment.Stretch;
            ((TemplatedControl)btn).Padding = new Thickness(8, 6, 8, 6);
            ((Layoutable)btn).Margin = new Thickness(0, 2, 0, 2);
            ((TemplatedControl)btn).Background = Brushes.Transparent;
            ((TemplatedControl)btn).BorderThickness = new Thickness(r.Op.Id == v.Selected ? 2 : 0);
            btn.SetResourceReference(TemplatedControl.BorderBrushProperty,
                "Garvora.Brand.Brand.Brush");
            // The accessible name holds the extension, the display name and the subline, so screen
            // readers get the same text that is shown on screen.
            AutomationProperties.SetName(btn, r.Op.Extension + " " + r.Op.Display
                + (sub.Length > 0 ? ", " + sub : ""));
            // The item status is the lowercase name of the row's level.
            AutomationProperties.SetItemStatus(btn, r.Level.ToString().ToLowerInvariant());
            var id = r.Op.Id;
            // `id` is captured once here, so a click selects this row's staff member.
            btn.Click += (_, _) => _a.Select(id);
            // If two rows share an id, the later row replaces the earlier one in the index.
            _rowById[id] = btn;
            // The test id is built from the extension, not from the staff id.
            return btn.TestId("pm_staff_row_" + r.Op.Extension);
        }
    }
