/*
 * Lets a super administrator browse, edit, copy and publish versions of the posture assessment
 * template, each shown as a set of grid tabs. The constructor builds the controls, then LoadData
 * fills the version list; changing the list's selection runs LoadVersionData, which refills every
 * tab for that version. The text and timed rule tabs share one fetch per kind, split by dimension
 * code through the _textGrids and _timedGrids maps. The Save button reads the selected tab's Tag
 * string to pick one save routine, which sends every row of that tab to PostureTemplateService and
 * stops at the first failure. Creating and publishing a version both end by calling LoadData
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.WinForm.Helpers;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Forms
{
    /// <summary>
    /// 姿势评估模板管理窗体
    /// </summary>
    public class PostureTemplateManagementForm : Form
    {
        /// <summary>
        /// Drop-down list of bound version numbers. Its selected item is the version that every
        /// load, save, copy and publish call works on.
        /// </summary>
        private ComboBox _cmbVersions;
        private Label _lblActiveVersion;
        private TabControl _tabs;
        private DataGridView _gridDimensions;
        private DataGridView _gridIep;
        private Button _btnRefresh;
        private Button _btnSave;
        private Button _btnCreateVersion;
        private Button _btnPublish;

        /// <summary>
        /// Every call to this service passes AppSession.CurrentUser and returns a result with a
        /// Success flag and a Message. The form shows that message instead of throwing, except
        /// inside the save routines.
        /// </summary>
        private readonly PostureTemplateService _service = new PostureTemplateService();
        /// <summary>
        /// Maps each non-timed dimension code from DimensionTabs to its grid, ignoring case.
        /// LoadVersionData fills these grids, and SaveTextRulesForDimension looks up the grid using
        /// the code taken from the tab's Tag.
        /// </summary>
        private readonly Dictionary<string, DataGridView> _textGrids = new Dictionary<string, DataGridView>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same map as _textGrids for the timed dimensions, used by LoadVersionData and
        /// SaveTimedRulesForDimension.
        /// </summary>
        private readonly Dictionary<string, DataGridView> _timedGrids = new Dictionary<string, DataGridView>(StringComparer.OrdinalIgnoreCase);

        public PostureTemplateManagementForm()
        {
            // Because this check throws from the constructor, the caller gets the exception and no
            // window is built for any user who is not a super administrator.
            if (!AppSession.CurrentUser.IsSuperAdmin)
            {
                throw new InvalidOperationException("仅超级管理员可管理姿势评估模板。");
            }

            // BuildLayout must run first because LoadData writes to the label and combo box it
            // creates. The selection change that LoadData causes also fills grids that must
            // already exist.
            BuildLayout();
            UiStyleHelper.ApplyComfortScale(this, 10.5f);
            LoadData();
        }

        private void BuildLayout()
        {
            Text = "姿势障碍评估模板管理";
            StartPosition = FormStartPosition.CenterParent;
            Width = 1420;
            Height = 900;
            BackColor = System.Drawing.Color.FromArgb(243, 246, 250);
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);

            Panel topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                Padding = new Padding(10, 10, 10, 6)
            };

            topPanel.Controls.Add(new Label
            {
                Text = "版本",
                AutoSize = true,
                Location = new System.Drawing.Point(8, 16)
            });

            // DropDownList style blocks typed text, so SelectedItem is either one of the bound
            // ints or null. The Convert.ToInt32 calls rely on that.
            _cmbVersions = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 140,
                Location = new System.Drawing.Point(48, 12)
            };
            // Any change of selection, including the ones made in LoadData and CreateNewVersion,
            // reloads all tabs through this handler. SaveCurrentTab is the only other caller of
            // LoadVersionData.
            _cmbVersions.SelectedIndexChanged += (s, e) => LoadVersionData();

            _lblActiveVersion = new Label
            {
                AutoSize = true,
                Location = new System.Drawing.Point(210, 16),
                ForeColor = System.Drawing.Color.FromArgb(55, 65, 81)
            };

            _btnRefresh = new Button
            {
                Text = "刷新",
                Width = 100,
                Height = 30,
                Location = new System.Drawing.Point(360, 10)
            };

            _btnSave = new Button
            {
                Text = "保存修改",
                Width = 110,
                Height = 30,
                Location = new System.Drawing.Point(470, 10)
            };

            _btnCreateVersion = new Button
            {
                Text = "另存新版本",
                Width = 120,
                Height = 30,
                Location = new System.Drawing.Point(590, 10)
            };

            _btnPublish = new Button
            {
                Text = "发布版本",
                Width = 120,
                Height = 30,
                Location = new System.Drawing.Point(720, 10)
            };

            _btnRefresh.Click += (s, e) => LoadData();
            _btnSave.Click += (s, e) => SaveCurrentTab();
            _btnCreateVersion.Click += (s, e) => CreateNewVersion();
            _btnPublish.Click += (s, e) => PublishVersion();

            topPanel.Controls.Add(_cmbVersions);
            topPanel.Controls.Add(_lblActiveVersion);
            topPanel.Controls.Add(_btnRefresh);
            topPanel.Controls.Add(_btnSave);
            topPanel.Controls.Add(_btnCreateVersion);
            topPanel.Controls.Add(_btnPublish);

            _tabs = new TabControl
            {
                Dock = DockStyle.Fill
            };
            // With OwnerDrawFixed, tab headers are painted only by Tabs_DrawItem. ItemSize gives
            // every header the same 130 by 30 box, so a longer title is cut with an ellipsis
            // there.
            _tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            _tabs.ItemSize = new System.Drawing.Size(130, 30);
            _tabs.DrawItem += Tabs_DrawItem;

            // The "dim" tag is the exact string SaveCurrentTab compares against to route a save to
            // SaveDimensionMethods.
            _tabs.TabPages.Add(BuildTab("维度定义", out _gridDimensions, "dim"));
            // Mono regenerates a grid's columns when its handle is created, so each binding is
            // followed by the grid's column configuration.
            _gridDimensions.DataBindingComplete += (s, e) => ConfigureDimensionGridColumns();

            // Adds one tab per DimensionTabs entry, in array order, between the dimension tab and
            // the IEP tab, for 11 tabs in total. For example, ("PE", "俯卧位伸展", true) gives the tag
            // "timed|PE", registers the grid as _timedGrids["PE"], and hooks the timed column
            // setup to it.
            foreach (Tuple<string, string, bool> item in DimensionTabs)
            {
                string code = item.Item1;
                string title = item.Item2;
                bool isTimed = item.Item3;
                // The grid variable is declared inside the loop body, so each iteration's lambda
                // captures its own grid rather than the last one built.
                DataGridView grid;

                string tabTag = (isTimed ? "timed|" : "text|") + code;
                _tabs.TabPages.Add(BuildTab(title, out grid, tabTag));
                if (isTimed)
                {
                    // Assignment through the indexer means a repeated code would replace the
                    // earlier grid in the map. The earlier tab would then not be refilled or
                    // saved.
                    _timedGrids[code] = grid;
                    grid.DataBindingComplete += (s, e) => ConfigureTimedRuleGridColumns(grid);
                }
                else
                {
                    _textGrids[code] = grid;
                    grid.DataBindingComplete += (s, e) => ConfigureTextRuleGridColumns(grid);
                }
            }

            _tabs.TabPages.Add(BuildTab("IEP触发模板", out _gridIep, "iep"));
            _gridIep.DataBindingComplete += (s, e) => ConfigureIepGridColumns();

            Panel bottomHintPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 38,
                Padding = new Padding(10, 8, 10, 8)
            };
            bottomHintPanel.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = System.Drawing.Color.FromArgb(107, 114, 128),
                Text = "每个维度独立显示，修改后点击“保存修改”保存当前页。发布前建议先执行版本校验。"
            });

            // Docking is laid out from the last-added control back to the first. So the title bar
            // takes the very top, the version panel sits under it, the hint panel takes the
            // bottom, and the Fill tab control, added first, gets the remaining space.
            Controls.Add(_tabs);
            Controls.Add(bottomHintPanel);
            Controls.Add(topPanel);
            Controls.Add(CreatePageTitleBar("姿势障碍评估模板管理"));
        }

        /// <summary>
        /// Each entry holds a dimension code, a tab title and whether the dimension is timed. Five
        /// entries are timed and four are text. The codes must equal the DimensionCode values of
        /// the rule rows, compared without case, or a tab shows no rows.
        /// </summary>
        private static readonly Tuple<string, string, bool>[] DimensionTabs =
        {
            Tuple.Create("EMT", "伸肌张力", false),
            Tuple.Create("PS", "近端稳定度", false),
            Tuple.Create("OM", "眼球动作控制", false),
            Tuple.Create("PE", "俯卧位伸展", true),
            Tuple.Create("SF", "仰卧位屈曲", true),
            Tuple.Create("BRS_EO", "平衡-静态（睁眼）", true),
            Tuple.Create("BRS_EC", "平衡-静态（闭眼）", true),
            Tuple.Create("BRD", "平衡-动态", true),
            Tuple.Create("BRR", "平衡-反应", false)
        };

        /// <summary>
        /// Builds the white header strip with the form title in bold 12-point type, docked to the
        /// top.
        /// </summary>
        private static Panel CreatePageTitleBar(string title)
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = System.Drawing.Color.White,
                Padding = new Padding(12, 12, 12, 8)
            };
            panel.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 12F, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(31, 41, 55),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            });
            return panel;
        }

        /// <summary>
        /// Columns are generated from the bound entity's public properties, and the Configure
        /// methods then rename, size, hide and lock them. Users can neither add nor delete rows, so
        /// a save only ever sends rows that the service returned. The tag is what SaveCurrentTab
        /// later reads to choose the save routine.
        /// </summary>
        private static TabPage BuildTab(string title, out DataGridView grid, string tag)
        {
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = false,
                AutoGenerateColumns = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                BackgroundColor = System.Drawing.Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                RowTemplate = { Height = 34 },
                ColumnHeadersHeight = 40,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };

            TabPage tabPage = new TabPage(title);
            tabPage.Tag = tag;
            tabPage.Controls.Add(grid);
            return tabPage;
        }

        /// <summary>
        /// Paints one tab header. The selected tab gets a light blue fill, dark blue bold text and
        /// a 2-pixel underline; every other tab gets a grey fill and regular text.
        /// </summary>
        private void Tabs_DrawItem(object sender, DrawItemEventArgs e)
        {
            TabControl tabControl = sender as TabControl;
            // Guards against an index outside the page list, which can be raised while tabs are
            // being added or removed.
            if (tabControl == null || e.Index < 0 || e.Index >= tabControl.TabPages.Count)
            {
                return;
            }

            var bounds = e.Bounds;
            bool isSelected = e.Index == tabControl.SelectedIndex;

            var fillColor = isSelected
                ? System.Drawing.Color.FromArgb(219, 234, 254)
                : System.Drawing.Color.FromArgb(243, 244, 246);
            var textColor = isSelected
                ? System.Drawing.Color.FromArgb(30, 64, 175)
                : System.Drawing.Color.FromArgb(55, 65, 81);
            var fontStyle = isSelected ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;

            using (var brush = new System.Drawing.SolidBrush(fillColor))
            {
                e.Graphics.FillRectangle(brush, bounds);
            }

            if (isSelected)
            {
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(37, 99, 235), 2f))
                {
                    // The underline is inset 4 pixels from each side and drawn 2 pixels above the
                    // bottom edge of the header box.
                    e.Graphics.DrawLine(pen, bounds.Left + 4, bounds.Bottom - 2, bounds.Right - 4, bounds.Bottom - 2);
                }
            }

            // Derives a bold or regular font from the form's font for each paint. It and the brush
            // and pen above are disposed after use.
            using (var font = new System.Drawing.Font(Font, fontStyle))
            {
                System.Windows.Forms.TextRenderer.DrawText(
                    e.Graphics,
                    tabControl.TabPages[e.Index].Text,
                    font,
                    bounds,
                    textColor,
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter |
                    System.Windows.Forms.TextFormatFlags.VerticalCenter |
                    System.Windows.Forms.TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>
        /// Reloads the active version and the version list. If either call fails, a warning is
        /// shown and the method returns before the combo box is rebound, so the current selection
        /// and grids stay as they were.
        /// </summary>
        private void LoadData()
        {
            OperationResult<int> activeResp = _service.GetActiveVersion(AppSession.CurrentUser);
            if (!activeResp.Success)
            {
                MessageBox.Show(activeResp.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // For example, an active version of 3 shows "当前生效版本：V3".
            _lblActiveVersion.Text = "当前生效版本：V" + activeResp.Data;

            OperationResult<List<int>> versionsResp = _service.GetVersions(AppSession.CurrentUser);
            if (!versionsResp.Success)
            {
                MessageBox.Show(versionsResp.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Rebinding replaces the list contents. If the new list is empty, nothing is selected,
            // and LoadVersionData returns early without touching the grids.
            _cmbVersions.DataSource = versionsResp.Data;
            if (versionsResp.Data.Count > 0)
            {
                int active = activeResp.Data;
                // Preselects the active version, falling back to the first entry. For example,
                // versions [1, 2, 3] with active 2 give index 1, while an active 5 not in the list
                // gives index 0.
                int index = versionsResp.Data.FindIndex(v => v == active);
                _cmbVersions.SelectedIndex = index >= 0 ? index : 0;
            }
        }

        /// <summary>
        /// Fills every tab for the selected version. A lookup that fails empties that group of grids
        /// and shows the service's message, so no row of another version is left to be saved.
        /// </summary>
        private void LoadVersionData()
        {
            if (_cmbVersions.SelectedItem == null)
            {
                return;
            }

            // SelectedItem is a boxed int from the bound List<int>, so it is unboxed through
            // Convert.
            int versionNo = Convert.ToInt32(_cmbVersions.SelectedItem);

            OperationResult<List<PostureDimensionTemplate>> dimResp = _service.GetDimensions(AppSession.CurrentUser, versionNo);
            if (dimResp.Success)
            {
                _gridDimensions.DataSource = dimResp.Data;
                // The explicit call applies the column setup at once. The DataBindingComplete
                // handler repeats it whenever the grid regenerates its columns later.
                ConfigureDimensionGridColumns();
            }
            else
            {
                _gridDimensions.DataSource = null;
                MessageBox.Show(dimResp.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            OperationResult<List<PostureScoreRuleText>> textResp = _service.GetTextRules(AppSession.CurrentUser, versionNo);
            if (textResp.Success)
            {
                foreach (var kvp in _textGrids)
                {
                    string code = kvp.Key;
                    DataGridView grid = kvp.Value;
                    // Every grid of this kind is filtered from the same single fetch. For example,
                    // the "EMT" grid gets only rows whose DimensionCode is "EMT" in any case.
                    // ToList gives each grid its own List<PostureScoreRuleText>, which is the type
                    // SaveTextRulesForDimension casts the DataSource back to.
                    grid.DataSource = textResp.Data
                        .Where(r => string.Equals(r.DimensionCode, code, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    ConfigureTextRuleGridColumns(grid);
                }
            }
            else
            {
                foreach (DataGridView grid in _textGrids.Values)
                {
                    grid.DataSource = null;
                }
                MessageBox.Show(textResp.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            OperationResult<List<PostureScoreRuleTimed>> timedResp = _service.GetTimedRules(AppSession.CurrentUser, versionNo);
            if (timedResp.Success)
            {
                foreach (var kvp in _timedGrids)
                {
                    string code = kvp.Key;
                    DataGridView grid = kvp.Value;
                    // Same split as for text rules, yielding a List<PostureScoreRuleTimed> per
                    // timed grid for SaveTimedRulesForDimension to cast back.
                    grid.DataSource = timedResp.Data
                        .Where(r => string.Equals(r.DimensionCode, code, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    ConfigureTimedRuleGridColumns(grid);
                }
            }
            else
            {
                foreach (DataGridView grid in _timedGrids.Values)
                {
                    grid.DataSource = null;
                }
                MessageBox.Show(timedResp.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            OperationResult<List<PostureIepTriggerTemplate>> iepResp = _service.GetIepTriggers(AppSession.CurrentUser, versionNo);
            if (iepResp.Success)
            {
                _gridIep.DataSource = iepResp.Data;
                ConfigureIepGridColumns();
            }
            else
            {
                _gridIep.DataSource = null;
                MessageBox.Show(iepResp.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Locks every column, then unlocks only EvalMethod, which is the one value
        /// SaveDimensionMethods sends. Id stays hidden.
        /// </summary>
        private void ConfigureDimensionGridColumns()
        {
            foreach (DataGridViewColumn col in _gridDimensions.Columns)
            {
                col.ReadOnly = true;
            }

            SetHeader(_gridDimensions, "DimensionCode", "维度编码", 90);
            SetHeader(_gridDimensions, "DimensionName", "维度名称", 160);
            SetHeader(_gridDimensions, "IsTimed", "是否计时", 80);
            SetHeader(_gridDimensions, "EvalMethod", "评估方式", 440);
            SetHeader(_gridDimensions, "SortOrder", "排序", 60);
            SetHeader(_gridDimensions, "VersionNo", "版本号", 70);
            SetHeader(_gridDimensions, "IsActive", "生效中", 70);
            SetHeader(_gridDimensions, "CreatedAt", "创建时间", 140);
            SetHeader(_gridDimensions, "UpdatedAt", "更新时间", 140);
            SetHeader(_gridDimensions, "Id", "主键", 70, false);
            SetEditable(_gridDimensions, "EvalMethod", true);
        }

        /// <summary>
        /// Only RuleText becomes editable. DimensionCode and Id are hidden, because the tab itself
        /// names the dimension. ScoreValue stays read-only and is sent unchanged to UpdateTextRule
        /// together with the edited text.
        /// </summary>
        private static void ConfigureTextRuleGridColumns(DataGridView grid)
        {
            foreach (DataGridViewColumn col in grid.Columns)
            {
                col.ReadOnly = true;
            }

            SetHeader(grid, "DimensionCode", "维度编码", 90, false);
            SetHeader(grid, "ScoreValue", "分值", 70);
            SetHeader(grid, "RuleText", "评分描述", 900);
            SetHeader(grid, "VersionNo", "版本号", 70);
            SetHeader(grid, "IsActive", "生效中", 70);
            SetHeader(grid, "CreatedAt", "创建时间", 140);
            SetHeader(grid, "UpdatedAt", "更新时间", 140);
            SetHeader(grid, "Id", "主键", 70, false);
            SetEditable(grid, "RuleText", true);
        }

        /// <summary>
        /// Unlocks the second bounds, their inclusive flags, the unit and the text. AgeGroup and
        /// ScoreValue stay read-only but are still passed to UpdateTimedRule with the edited
        /// values.
        /// </summary>
        private static void ConfigureTimedRuleGridColumns(DataGridView grid)
        {
            foreach (DataGridViewColumn col in grid.Columns)
            {
                col.ReadOnly = true;
            }

            SetHeader(grid, "DimensionCode", "维度编码", 90, false);
            SetHeader(grid, "AgeGroup", "年龄段", 75);
            SetHeader(grid, "ScoreValue", "分值", 55);
            SetHeader(grid, "MinSeconds", "最小秒数", 85);
            SetHeader(grid, "MaxSeconds", "最大秒数", 85);
            SetHeader(grid, "MinInclusive", "含最小值", 80);
            SetHeader(grid, "MaxInclusive", "含最大值", 80);
            SetHeader(grid, "ThresholdUnit", "单位", 75);
            SetHeader(grid, "RuleText", "区间文案", 380);
            SetHeader(grid, "VersionNo", "版本号", 65);
            SetHeader(grid, "IsActive", "生效中", 65);
            SetHeader(grid, "CreatedAt", "创建时间", 140);
            SetHeader(grid, "UpdatedAt", "更新时间", 140);
            SetHeader(grid, "Id", "主键", 70, false);
            SetEditable(grid, "MinSeconds", true);
            SetEditable(grid, "MaxSeconds", true);
            SetEditable(grid, "MinInclusive", true);
            SetEditable(grid, "MaxInclusive", true);
            SetEditable(grid, "ThresholdUnit", true);
            SetEditable(grid, "RuleText", true);
        }

        /// <summary>
        /// Only IepText is editable. TriggerKey stays read-only and is sent alongside it by
        /// SaveIepTriggers.
        /// </summary>
        private void ConfigureIepGridColumns()
        {
            foreach (DataGridViewColumn col in _gridIep.Columns)
            {
                col.ReadOnly = true;
            }

            SetHeader(_gridIep, "TriggerKey", "触发键", 220);
            SetHeader(_gridIep, "IepText", "IEP建议文本", 760);
            SetHeader(_gridIep, "IsRequired", "必填项", 70);
            SetHeader(_gridIep, "VersionNo", "版本号", 70);
            SetHeader(_gridIep, "IsActive", "生效中", 70);
            SetHeader(_gridIep, "CreatedAt", "创建时间", 140);
            SetHeader(_gridIep, "UpdatedAt", "更新时间", 140);
            SetHeader(_gridIep, "Id", "主键", 70, false);
            SetEditable(_gridIep, "IepText", true);
        }

        /// <summary>
        /// Saves just the selected tab, sending every row it holds whether or not that row was
        /// edited. Each save routine throws InvalidOperationException at the first row the service
        /// rejects. Rows earlier in the loop have already been sent by then, and the catch below
        /// only reports the message.
        /// </summary>
        private void SaveCurrentTab()
        {
            if (_cmbVersions.SelectedItem == null)
            {
                MessageBox.Show("请先选择版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int versionNo = Convert.ToInt32(_cmbVersions.SelectedItem);
            // A tab with no Tag, or a non-string Tag, yields null and the method returns silently.
            string tag = _tabs.SelectedTab != null ? _tabs.SelectedTab.Tag as string : null;
            if (tag == null) return;

            try
            {
                if (tag == "dim")
                {
                    SaveDimensionMethods(versionNo);
                }
                else if (tag.StartsWith("text|", StringComparison.Ordinal))
                {
                    // Substring(5) strips the "text|" prefix. For example, "text|BRR" becomes
                    // "BRR", which is then the key into _textGrids.
                    SaveTextRulesForDimension(versionNo, tag.Substring(5));
                }
                else if (tag.StartsWith("timed|", StringComparison.Ordinal))
                {
                    // Substring(6) strips the six-character "timed|" prefix. For example,
                    // "timed|BRS_EO" becomes "BRS_EO".
                    SaveTimedRulesForDimension(versionNo, tag.Substring(6));
                }
                else if (tag == "iep")
                {
                    SaveIepTriggers(versionNo);
                }

                MessageBox.Show("保存成功。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloading refills every tab from the service, so the grids show what was stored
                // rather than the edited in-memory rows.
                LoadVersionData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The DataSource is null after a failed lookup, so the cast yields null and nothing is
        /// sent. Each row sends its dimension code together with EvalMethod, the grid's only
        /// editable column.
        /// </summary>
        private void SaveDimensionMethods(int versionNo)
        {
            var rows = _gridDimensions.DataSource as List<PostureDimensionTemplate>;
            if (rows == null)
            {
                return;
            }

            foreach (PostureDimensionTemplate row in rows)
            {
                OperationResult resp = _service.UpdateDimensionEvalMethod(
                    AppSession.CurrentUser,
                    versionNo,
                    row.DimensionCode,
                    row.EvalMethod);
                if (!resp.Success)
                {
                    throw new InvalidOperationException(resp.Message);
                }
            }
        }

        private void SaveTextRulesForDimension(int versionNo, string dimensionCode)
        {
            DataGridView grid;
            if (!_textGrids.TryGetValue(dimensionCode, out grid))
            {
                return;
            }

            // Both a missing grid and an unbound grid end the method without any service call.
            // SaveCurrentTab then still reports success.
            var rows = grid.DataSource as List<PostureScoreRuleText>;
            if (rows == null)
            {
                return;
            }

            foreach (PostureScoreRuleText row in rows)
            {
                OperationResult resp = _service.UpdateTextRule(
                    AppSession.CurrentUser,
                    versionNo,
                    row.DimensionCode,
                    row.ScoreValue,
                    row.RuleText);
                if (!resp.Success)
                {
                    throw new InvalidOperationException(resp.Message);
                }
            }
        }

        /// <summary>
        /// Each row is identified by version, dimension code, age group and score value.
        /// </summary>
        private void SaveTimedRulesForDimension(int versionNo, string dimensionCode)
        {
            DataGridView grid;
            if (!_timedGrids.TryGetValue(dimensionCode, out grid))
            {
                return;
            }

            var rows = grid.DataSource as List<PostureScoreRuleTimed>;
            if (rows == null)
            {
                return;
            }

            foreach (PostureScoreRuleTimed row in rows)
            {
                OperationResult resp = _service.UpdateTimedRule(
                    AppSession.CurrentUser,
                    versionNo,
                    row.DimensionCode,
                    row.AgeGroup,
                    row.ScoreValue,
                    row.MinSeconds,
                    row.MaxSeconds,
                    row.MinInclusive,
                    row.MaxInclusive,
                    row.ThresholdUnit,
                    row.RuleText);
                if (!resp.Success)
                {
                    throw new InvalidOperationException(resp.Message);
                }
            }
        }

        /// <summary>
        /// Sends each row's TriggerKey and IepText to SaveIepTrigger for the selected version.
        /// </summary>
        private void SaveIepTriggers(int versionNo)
        {
            var rows = _gridIep.DataSource as List<PostureIepTriggerTemplate>;
            if (rows == null)
            {
                return;
            }

            foreach (PostureIepTriggerTemplate row in rows)
            {
                OperationResult resp = _service.SaveIepTrigger(
                    AppSession.CurrentUser,
                    versionNo,
                    row.TriggerKey,
                    row.IepText);
                if (!resp.Success)
                {
                    throw new InvalidOperationException(resp.Message);
                }
            }
        }

        /// <summary>
        /// Copies the selected version through the service and shows the returned message either
        /// way. On success, LoadData rebinds the list and selects the active version. The new
        /// version number in resp.Data is then looked up and selected, so the tabs end up showing
        /// it. For example, copying V2 when the service returns 4 leaves V4 selected.
        /// </summary>
        private void CreateNewVersion()
        {
            if (_cmbVersions.SelectedItem == null)
            {
                MessageBox.Show("请先选择源版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int sourceVersion = Convert.ToInt32(_cmbVersions.SelectedItem);
            OperationResult<int> resp = _service.CreateNewVersion(AppSession.CurrentUser, sourceVersion);
            MessageBox.Show(resp.Message, resp.Success ? "提示" : "错误", MessageBoxButtons.OK, resp.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            if (resp.Success)
            {
                LoadData();
                // The combo box items are the ints bound in LoadData, so the cast to int holds. If
                // the new number is not in the reloaded list, the active version stays selected.
                int idx = _cmbVersions.Items.Cast<int>().ToList().FindIndex(v => v == resp.Data);
                if (idx >= 0)
                {
                    _cmbVersions.SelectedIndex = idx;
                }
            }
        }

        /// <summary>
        /// Asks for confirmation naming the chosen version before calling the service. On success,
        /// LoadData reads the active version again for the label and reselects it in the list.
        /// </summary>
        private void PublishVersion()
        {
            if (_cmbVersions.SelectedItem == null)
            {
                MessageBox.Show("请先选择要发布的版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int versionNo = Convert.ToInt32(_cmbVersions.SelectedItem);
            DialogResult confirm = MessageBox.Show(
                "发布后将切换生效版本到 V" + versionNo + "，是否继续？",
                "确认",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            OperationResult resp = _service.PublishVersion(AppSession.CurrentUser, versionNo);
            MessageBox.Show(resp.Message, resp.Success ? "提示" : "错误", MessageBoxButtons.OK, resp.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (resp.Success)
            {
                LoadData();
            }
        }

        /// <summary>
        /// Finds the first column whose DataPropertyName or Name matches, ignoring case, then sets
        /// its header, width and visibility. A property with no matching column is skipped
        /// silently, so the entity can add or drop properties without an error here.
        /// </summary>
        private static void SetHeader(DataGridView grid, string propertyName, string headerText, int width, bool visible = true)
        {
            var column = grid.Columns.Cast<DataGridViewColumn>()
                .FirstOrDefault(c => string.Equals(c.DataPropertyName, propertyName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.Name, propertyName, StringComparison.OrdinalIgnoreCase));
            if (column == null)
            {
                return;
            }

            column.HeaderText = headerText;
            column.Width = width;
            column.Visible = visible;
        }

        /// <summary>
        /// Uses the same column match as SetHeader. It must run after the loop that locks all
        /// columns in each Configure method, or that loop would undo it.
        /// </summary>
        private static void SetEditable(DataGridView grid, string propertyName, bool editable)
        {
            var column = grid.Columns.Cast<DataGridViewColumn>()
                .FirstOrDefault(c => string.Equals(c.DataPropertyName, propertyName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.Name, propertyName, StringComparison.OrdinalIgnoreCase));
            if (column != null)
            {
                column.ReadOnly = !editable;
            }
        }
    }
}
