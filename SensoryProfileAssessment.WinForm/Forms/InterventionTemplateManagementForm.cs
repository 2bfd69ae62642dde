/*
 * Manages intervention-suggestion templates for users whose session flag marks them as super
 * admin, with a read-only grid on the left and an editor on the right. The grid shows only the
 * templates of the assessment type chosen in the left filter. Clicking a row copies that record
 * into the editor and stores its id in _currentTemplateId. Save sends the editor's values under
 * that id, and the new-version button sends only the id; each stores the id the service returns
 * and reloads the grid. The age-group and dimension lists depend on the assessment type, so they
 * are rebuilt whenever the type in play changes. Every service call passes AppSession.CurrentUser,
 * and any failure is shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.WinForm.Helpers;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Forms
{
    public class InterventionTemplateManagementForm : Form
    {
        /// <summary>
        /// A single service instance is used for the whole life of the form; its list, save and
        /// new-version calls each return a result whose Success, Message and Data this form reads.
        /// </summary>
        private readonly InterventionTemplateService _service = new InterventionTemplateService();
        private DataGridView _grid;

        private ComboBox _cboFilterAssessment;
        private ComboBox _cboSeverity;
        private ComboBox _cboAgeGroup;
        private ComboBox _cboDimension;
        private NumericUpDown _numVersion;
        private CheckBox _chkActive;
        private TextBox _txtTitle;
        private TextBox _txtContent;
        private Button _btnNew;
        private Button _btnSave;
        private Button _btnNewVersion;
        private Button _btnRefresh;

        /// <summary>
        /// Id of the record in the editor. Zero means a new record, so Save sends TemplateId 0. It
        /// is set by a grid click, replaced by the id the service returns after Save or
        /// CreateNewVersion, and reset to zero by ClearEditor and by a change of the filter.
        /// </summary>
        private long _currentTemplateId;

        /// <summary>
        /// The order of these calls matters: LoadOptions needs the controls that InitializeLayout
        /// creates, and LoadData reads the filter value that LoadOptions sets.
        /// </summary>
        public InterventionTemplateManagementForm()
        {
            // The check runs before any control is built, so a caller opening this form for
            // another user gets an InvalidOperationException instead of a window.
            if (!AppSession.CurrentUser.IsSuperAdmin)
            {
                throw new InvalidOperationException("仅超级管理员可打开模板管理。");
            }

            InitializeLayout();
            LoadOptions();
            LoadData();
        }

        private void InitializeLayout()
        {
            Text = "干预建议模板管理";
            Width = 1380;
            Height = 860;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9F);

            // The left panel has a fixed width of 760 and the right panel fills whatever width is
            // left.
            var left = new Panel { Dock = DockStyle.Left, Width = 760, Padding = new Padding(10) };
            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            var pageTitleBar = CreatePageTitleBar("干预建议模板管理");

            // Columns are declared by hand, so only these eight properties appear, and each
            // DataPropertyName must match an InterventionTemplate property. Cells are read-only
            // because all editing goes through the right-hand panel.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AutoGenerateColumns = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "TemplateId", HeaderText = "ID", Width = 70 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "AssessmentType", HeaderText = "评估类型", Width = 80 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "SeverityLevel", HeaderText = "等级", Width = 70 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "AgeGroup", HeaderText = "年龄段", Width = 70 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "DimensionCode", HeaderText = "维度编码", Width = 80 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "VersionNo", HeaderText = "版本", Width = 55 });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "IsActive", HeaderText = "启用", Width = 55 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "TemplateTitle", HeaderText = "标题", Width = 240 });
            _grid.CellClick += GridOnCellClick;
            _grid.CellFormatting += GridOnCellFormatting;

            var filterPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, FlowDirection = FlowDirection.LeftToRight };
            filterPanel.Controls.Add(new Label { Text = "筛选评估类型", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(0, 9, 0, 0) });
            _cboFilterAssessment = new ComboBox { Width = 180, Height = 32, DropDownStyle = ComboBoxStyle.DropDownList };
            filterPanel.Controls.Add(_cboFilterAssessment);
            _btnRefresh = new Button { Text = "刷新", Width = 90, Height = 32 };
            _btnRefresh.Click += (s, e) => LoadData();
            filterPanel.Controls.Add(_btnRefresh);

            // WinForms docks the last-added control first, so the filter bar claims the top strip
            // and the grid, added earlier, fills the space below it.
            left.Controls.Add(_grid);
            left.Controls.Add(filterPanel);

            var form = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 9,
                AutoScroll = true
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _cboSeverity = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboAgeGroup = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboDimension = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // The version box accepts values from 1 to 999, and the grid-click handler raises
            // stored versions below 1 to 1 so they fit.
            _numVersion = new NumericUpDown { Dock = DockStyle.Left, Width = 100, Minimum = 1, Maximum = 999 };
            _chkActive = new CheckBox { Text = "当前版本启用", Dock = DockStyle.Left, Width = 180 };
            _txtTitle = new TextBox { Dock = DockStyle.Fill };
            _txtContent = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };

            AddRow(form, 0, "严重等级", _cboSeverity);
            AddRow(form, 1, "年龄段", _cboAgeGroup);
            AddRow(form, 2, "维度编码", _cboDimension);
            AddRow(form, 3, "版本号", _numVersion);
            AddRow(form, 4, "启用状态", _chkActive);
            AddRow(form, 5, "模板标题", _txtTitle);
            // Passing true for fillHeight gives the content box a percentage row, so it takes all
            // the height the fixed rows leave free.
            AddRow(form, 6, "模板内容", _txtContent, true);

            // The actions bar is added after the editor table, so it docks at the bottom first and
            // the table fills the rest.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.LeftToRight };
            _btnNew = new Button { Text = "新建", Width = 90, Height = 32 };
            _btnSave = new Button { Text = "保存", Width = 90, Height = 32 };
            _btnNewVersion = new Button { Text = "另存为新版本", Width = 130, Height = 32 };
            _btnNew.Click += (s, e) => ClearEditor();
            _btnSave.Click += (s, e) => SaveTemplate();
            _btnNewVersion.Click += (s, e) => CreateNewVersion();
            actions.Controls.Add(_btnNew);
            actions.Controls.Add(_btnSave);
            actions.Controls.Add(_btnNewVersion);

            right.Controls.Add(form);
            right.Controls.Add(actions);

            // The panels are added in this order so the title bar docks at the top first, then the
            // left panel, and the right panel fills what remains.
            Controls.Add(right);
            Controls.Add(left);
            Controls.Add(pageTitleBar);
        }

        private static Panel CreatePageTitleBar(string title)
        {
            return new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = Color.White,
                Padding = new Padding(12, 12, 12, 8),
                Controls =
                {
                    new Label
                    {
                        Text = title,
                        Dock = DockStyle.Fill,
                        Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
                        ForeColor = Color.FromArgb(31, 41, 55),
                        TextAlign = ContentAlignment.MiddleLeft
                    }
                }
            };
        }

        /// <summary>
        /// Row styles are added as 38-pixel fixed rows until rowIndex has one. For example, the
        /// first call with rowIndex 0 adds one style. A call with fillHeight replaces that row's
        /// style with a 100 percent row. The label goes in column 0, right-aligned, and the control
        /// goes in column 1.
        /// </summary>
        private static void AddRow(TableLayoutPanel panel, int rowIndex, string label, Control control, bool fillHeight = false)
        {
            while (panel.RowStyles.Count <= rowIndex)
            {
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            }

            if (fillHeight)
            {
                panel.RowStyles[rowIndex] = new RowStyle(SizeType.Percent, 100);
            }

            var lbl = new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight
            };
            panel.Controls.Add(lbl, 0, rowIndex);
            panel.Controls.Add(control, 1, rowIndex);
        }

        private void LoadOptions()
        {
            // Options with a blank Value are dropped, which removes the "全部" (all) entry. Save
            // refuses a blank assessment type, so the filter must always hold a concrete type.
            var assessmentTypes = UiTextMapper.GetAssessmentTypeOptions()
                .Where(o => !string.IsNullOrWhiteSpace(o.Value))
                .ToList();
            _cboFilterAssessment.DataSource = assessmentTypes;
            _cboFilterAssessment.DisplayMember = nameof(EnumOption<string>.Text);
            _cboFilterAssessment.ValueMember = nameof(EnumOption<string>.Value);
            // The change handler is attached after this assignment, so the initial selection does
            // not trigger a reload; the constructor calls LoadData itself.
            _cboFilterAssessment.SelectedValue = "Dyspraxia";
            _cboFilterAssessment.SelectedValueChanged += (s, e) =>
            {
                // Changing the filter rebuilds the age-group and dimension lists for the new type
                // and resets both to their first entry, then reloads the grid. The editor no longer
                // shows the clicked record's key, so a save then creates a new record.
                _currentTemplateId = 0;
                BindAgeGroupOptionsByAssessmentType(_cboFilterAssessment.SelectedValue as string, null);
                BindDimensionOptionsByAssessmentType(_cboFilterAssessment.SelectedValue as string, null);
                LoadData();
            };

            // Unlike the assessment types, the severity list keeps all of its options, and
            // Borderline is preselected, which is the same default ClearEditor restores.
            _cboSeverity.DataSource = UiTextMapper.GetSeverityLevelOptions();
            _cboSeverity.DisplayMember = nameof(EnumOption<string>.Text);
            _cboSeverity.ValueMember = nameof(EnumOption<string>.Value);
            _cboSeverity.SelectedValue = "Borderline";

            // The editor lists start out matching the default filter type, with no preferred
            // value, so each list begins at its first entry.
            BindAgeGroupOptionsByAssessmentType(_cboFilterAssessment.SelectedValue as string, null);
            BindDimensionOptionsByAssessmentType(_cboFilterAssessment.SelectedValue as string, null);
        }

        private void LoadData()
        {
            // A missing selection is sent to the service as an empty string. If the call fails,
            // the grid keeps its previous rows, and the editor and _currentTemplateId are left
            // untouched.
            var assessmentType = _cboFilterAssessment.SelectedValue == null
                ? string.Empty
                : _cboFilterAssessment.SelectedValue.ToString();
            var result = _service.GetList(AppSession.CurrentUser, assessmentType);
            if (!result.Success)
            {
                MessageBox.Show(result.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _grid.DataSource = result.Data;
        }

        private void GridOnCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks report a RowIndex of -1 and are ignored here.
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count)
            {
                return;
            }

            // Rows whose bound item is not an InterventionTemplate leave the editor unchanged.
            if (!(_grid.Rows[e.RowIndex].DataBoundItem is InterventionTemplate item))
            {
                return;
            }

            _currentTemplateId = item.TemplateId;
            // Both lists are rebuilt for the record's own assessment type before any value is
            // selected, because a code such as age group 7+ exists only in some types' lists. A
            // null age group is matched as the blank entry.
            BindAgeGroupOptionsByAssessmentType(item.AssessmentType, item.AgeGroup);
            BindDimensionOptionsByAssessmentType(item.AssessmentType, item.DimensionCode);
            _cboSeverity.SelectedValue = item.SeverityLevel;
            // The selection is set only when the value exists in the list, so an unknown code
            // keeps the entry that the rebuild chose.
            if (_cboAgeGroup.Items.Contains(item.AgeGroup ?? string.Empty))
            {
                _cboAgeGroup.SelectedItem = item.AgeGroup ?? string.Empty;
            }
            if (_cboDimension.Items.Contains(item.DimensionCode))
            {
                _cboDimension.SelectedItem = item.DimensionCode;
            }
            // A stored version of 0 or less is shown as 1, because assigning a value below the
            // control's minimum of 1 would throw.
            _numVersion.Value = item.VersionNo <= 0 ? 1 : item.VersionNo;
            _chkActive.Checked = item.IsActive;
            // Title and content pass through the service's NormalizeTemplateText before they are
            // displayed.
            _txtTitle.Text = InterventionTemplateService.NormalizeTemplateText(item.TemplateTitle);
            _txtContent.Text = InterventionTemplateService.NormalizeTemplateText(item.TemplateContent);
        }

        private void SaveTemplate()
        {
            // The assessment type comes from the left filter, which is the loaded record's own type:
            // switching the filter makes the editor a new record of the filter's type.
            var assessmentType = _cboFilterAssessment.SelectedValue == null
                ? string.Empty
                : _cboFilterAssessment.SelectedValue.ToString();
            if (string.IsNullOrWhiteSpace(assessmentType))
            {
                MessageBox.Show("请先在左侧筛选中选择具体评估类型（不能为“全部”）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Severity and dimension become an empty string when nothing is selected. The blank
            // age-group entry is sent as null through NormalizeAgeGroup, and the title and content
            // are trimmed.
            var item = new InterventionTemplate
            {
                TemplateId = _currentTemplateId,
                AssessmentType = assessmentType,
                SeverityLevel = _cboSeverity.SelectedValue == null ? string.Empty : _cboSeverity.SelectedValue.ToString(),
                AgeGroup = NormalizeAgeGroup(_cboAgeGroup.SelectedItem),
                DimensionCode = _cboDimension.SelectedItem == null ? string.Empty : _cboDimension.SelectedItem.ToString(),
                VersionNo = Convert.ToInt32(_numVersion.Value),
                IsActive = _chkActive.Checked,
                TemplateTitle = _txtTitle.Text.Trim(),
                TemplateContent = _txtContent.Text.Trim()
            };

            var result = _service.Save(AppSession.CurrentUser, item);
            // The service's message is shown for both outcomes; only the caption and icon change
            // between success and failure.
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (!result.Success)
            {
                return;
            }

            // Keeping the returned id means a second Save sends this id rather than 0.
            _currentTemplateId = result.Data;
            LoadData();
        }

        /// <summary>
        /// Only the stored id goes to the service, so edits in the editor that have not been saved
        /// are not part of the new version.
        /// </summary>
        private void CreateNewVersion()
        {
            if (_currentTemplateId <= 0)
            {
                MessageBox.Show("请先选择一个模板记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var result = _service.CreateNewVersion(AppSession.CurrentUser, _currentTemplateId);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (!result.Success)
            {
                return;
            }

            // After this, the editor refers to the id the service returned. Its fields keep their
            // current values until the new row is clicked in the grid.
            _currentTemplateId = result.Data;
            LoadData();
        }

        /// <summary>
        /// The filter's type is kept, and the lists are rebuilt with no preference, so the age
        /// group starts blank and the dimension starts at its type's first code. Version 1, active
        /// and Borderline are the defaults for a new record.
        /// </summary>
        private void ClearEditor()
        {
            _currentTemplateId = 0;
            BindAgeGroupOptionsByAssessmentType(_cboFilterAssessment.SelectedValue as string, null);
            BindDimensionOptionsByAssessmentType(_cboFilterAssessment.SelectedValue as string, null);
            _cboSeverity.SelectedValue = "Borderline";
            _numVersion.Value = 1;
            _chkActive.Checked = true;
            _txtTitle.Text = string.Empty;
            _txtContent.Text = string.Empty;
        }

        /// <summary>
        /// Every age list starts with a blank entry, so a null or whitespace preference always
        /// lands on it. The fallback to index 0 runs only for a non-blank code missing from the
        /// list; for example, 7+ under Posture falls back to the blank entry.
        /// </summary>
        private void BindAgeGroupOptionsByAssessmentType(string assessmentType, string preferredAgeGroup)
        {
            var options = GetAgeGroupOptions(assessmentType);

            _cboAgeGroup.Items.Clear();
            // Plain strings are added as items rather than bound, so SelectedItem is the code
            // itself, and SaveTemplate reads it back through SelectedItem.
            _cboAgeGroup.Items.AddRange(options.Cast<object>().ToArray());

            var selected = string.IsNullOrWhiteSpace(preferredAgeGroup) ? string.Empty : preferredAgeGroup;
            if (_cboAgeGroup.Items.Contains(selected))
            {
                _cboAgeGroup.SelectedItem = selected;
                return;
            }

            if (_cboAgeGroup.Items.Count > 0)
            {
                _cboAgeGroup.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The type is trimmed and null is treated as empty. Only Posture and Dyspraxia have age
        /// ranges; every other type offers only the blank entry, which is saved as null.
        /// </summary>
        private static List<string> GetAgeGroupOptions(string assessmentType)
        {
            switch ((assessmentType ?? string.Empty).Trim())
            {
                case "Posture":
                    return new List<string>
                    {
                        string.Empty, "3-4", "5-6", "6+"
                    };
                case "Dyspraxia":
                    return new List<string>
                    {
                        string.Empty, "3-4", "5-6", "7+"
                    };
                default:
                    return new List<string>
                    {
                        string.Empty
                    };
            }
        }

        /// <summary>
        /// Unlike the age lists, the dimension lists have no blank entry, so a blank or unknown
        /// preference falls to the first code; for example, VS under Posture selects EMT. Every
        /// list is non-empty, so some code is always selected.
        /// </summary>
        private void BindDimensionOptionsByAssessmentType(string assessmentType, string preferredDimensionCode)
        {
            var options = GetDimensionOptions(assessmentType);

            _cboDimension.Items.Clear();
            _cboDimension.Items.AddRange(options.Cast<object>().ToArray());

            if (!string.IsNullOrWhiteSpace(preferredDimensionCode) && _cboDimension.Items.Contains(preferredDimensionCode))
            {
                _cboDimension.SelectedItem = preferredDimensionCode;
                return;
            }

            if (_cboDimension.Items.Count > 0)
            {
                _cboDimension.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Dyspraxia and any unknown, empty or null type share the same five codes. The same code
        /// can belong to more than one type, as PS does for Posture and SensoryDiscrimination.
        /// </summary>
        private static List<string> GetDimensionOptions(string assessmentType)
        {
            switch ((assessmentType ?? string.Empty).Trim())
            {
                case "Posture":
                    return new List<string> { "EMT", "PE", "PS", "SF", "BR", "OM" };
                case "SensoryRegulation":
                    return new List<string> { "A1", "A2", "B1", "B2", "C1", "A1A2", "B1B2" };
                case "SensoryDiscrimination":
                    return new List<string> { "PS", "VS", "TS" };
                case "Alertness":
                    return new List<string> { "A", "B", "C", "D", "AB", "CD" };
                case "Dyspraxia":
                default:
                    return new List<string> { "IDEATION", "PLANNING", "EXECUTION", "SOMATO", "BILATERAL" };
            }
        }

        /// <summary>
        /// Only the assessment-type and severity columns are changed from stored codes to display
        /// text through UiTextMapper. Non-string values, such as null, and all other columns are
        /// shown as they are.
        /// </summary>
        private static void GridOnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var grid = sender as DataGridView;
            if (grid == null || e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            var property = grid.Columns[e.ColumnIndex].DataPropertyName;
            if (property == "AssessmentType")
            {
                if (e.Value is string assessmentType)
                {
                    e.Value = UiTextMapper.GetAssessmentTypeText(assessmentType);
                    // Setting FormattingApplied tells the grid the mapped text is final, so it
                    // skips its own conversion of the original value.
                    e.FormattingApplied = true;
                }
                return;
            }

            if (property == "SeverityLevel")
            {
                if (e.Value is string severity)
                {
                    e.Value = UiTextMapper.GetSeverityLevelText(severity);
                    e.FormattingApplied = true;
                }
            }
        }

        /// <summary>
        /// Null, empty and whitespace selections all become null, and any other selection becomes
        /// its ToString text; for example, an empty string gives null and 5-6 gives 5-6.
        /// </summary>
        private static string NormalizeAgeGroup(object selected)
        {
            var value = selected == null ? string.Empty : selected.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
