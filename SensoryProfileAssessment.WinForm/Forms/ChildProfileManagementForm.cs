/*
 * Manages child records for the logged-in user through an editor panel, a grid with paging and
 * sorting done by the service, and an Excel template download and import. The constructor sets up
 * the designer controls, binds the option lists and event handlers, and adds a pager below the
 * grid. It then calls LoadData, which fetches one page from ChildProfileService using the search
 * text, training filter, page number, page size and sort column kept in fields. Clicking a row
 * copies it into the editor and stores its id in _currentId. That id decides whether Save creates
 * or updates, and which row is selected again after a reload. Import reads an .xlsx file with
 * NPOI, checks each row and creates one child per row through the same service, always under the
 * current user's organization.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using SensoryProfileAssessment.WinForm.Helpers;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Forms
{
    public partial class ChildProfileManagementForm : Form
    {
        private readonly ChildProfileService _service = new ChildProfileService();
        private readonly OrganizationService _organizationService = new OrganizationService();
        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// Page sizes offered in the pager combo; _pageSize starts at the first of them, 20, so the
        /// combo's initial selection matches.
        /// </summary>
        private readonly int[] _pageSizeOptions = new[] { 20, 50, 100 };
        /// <summary>
        /// Sheet name used only when writing the template; import reads the first sheet whatever
        /// its name.
        /// </summary>
        private const string ImportSheetName = "儿童导入模板";
        /// <summary>
        /// Id of the record loaded in the editor; 0 means a new record, so Save calls Create, and
        /// any value above 0 makes Save call Update and lets DeleteCurrent and TryRestoreSelection
        /// act.
        /// </summary>
        private long _currentId;
        /// <summary>
        /// Property name of the sorted column, passed to the service as is; empty means no header
        /// has been clicked and no sort glyph is shown.
        /// </summary>
        private string _sortColumn = string.Empty;
        private bool _sortAscending = true;
        private int _currentPage = 1;
        private int _pageSize = 20;
        /// <summary>
        /// Total record count from the last LoadData; ChangePage uses it to clamp page numbers
        /// without asking the service again.
        /// </summary>
        private int _totalCount;
        private Panel _gridHostPanel;
        private Panel _pagerPanel;
        private Label _lblPager;
        private Button _btnFirstPage;
        private Button _btnPrevPage;
        private Button _btnNextPage;
        private Button _btnLastPage;
        private ComboBox _cboPageSize;
        private NumericUpDown _numPage;
        private Button _btnGotoPage;

        public ChildProfileManagementForm()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it rewires and binds the designer's controls,
            // and before LoadData because LoadData reads the training-status combo, page size and
            // sort fields that this sets up.
            ConfigureForm();
            ConfigureRuntimeUi();
            // Scaling is applied after ConfigureRuntimeUi so that the pager controls created at
            // run time are scaled too.
            UiStyleHelper.ApplyComfortScale(this, 10.5F);
            LoadData();
        }

        private void ConfigureForm()
        {
            Text = "儿童基本信息管理";
            // These sizes replace the designer's ClientSize of 1184×760 with an outer size of
            // 1200×760.
            Width = 1200;
            Height = 760;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9F);
        }

        private void ConfigureRuntimeUi()
        {
            UiStyleHelper.ApplyGroupBoxStyle(_grpEditor, "儿童信息编辑区");
            UiStyleHelper.ApplyGroupBoxStyle(_grpList, "儿童信息列表");

            // With DropDownList the user can only pick a bound organization, so SelectedValue is
            // always an OrgId or null, never typed text.
            _cboOrg.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboOrg.DisplayMember = nameof(Organization.OrgName);
            _cboOrg.ValueMember = nameof(Organization.OrgId);
            LoadOrgOptions();

            _cboGender.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboGender.DisplayMember = "Text";
            _cboGender.ValueMember = "Value";
            _cboGender.DataSource = UiTextMapper.GetGenderOptions();
            // Male and Other are the editor's defaults; ClearEditor restores the same values.
            _cboGender.SelectedValue = Gender.Male;
            _dtBirthDate.Format = DateTimePickerFormat.Short;

            _cboCategory.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboCategory.DisplayMember = "Text";
            _cboCategory.ValueMember = "Value";
            _cboCategory.DataSource = UiTextMapper.GetChildCategoryOptions();
            _cboCategory.SelectedValue = ChildCategory.Other;
            _chkInTraining.Checked = true;
            _cboTrainStatus.DisplayMember = nameof(TrainingStatusOption.Text);
            _cboTrainStatus.ValueMember = nameof(TrainingStatusOption.Value);
            // The three filter values 1, 0 and -1 are passed straight to GetPagedList as the
            // training-status argument.
            _cboTrainStatus.DataSource = new List<TrainingStatusOption>
            {
                new TrainingStatusOption { Value = 1, Text = "在训" },
                new TrainingStatusOption { Value = 0, Text = "不在训" },
                new TrainingStatusOption { Value = -1, Text = "全部" }
            };
            // The selection is set before the SelectedIndexChanged handler is attached further
            // down, so this does not trigger a load during setup.
            _cboTrainStatus.SelectedValue = 1;

            UiStyleHelper.ApplyCueBanner(_txtName, "请输入儿童姓名");
            UiStyleHelper.ApplyCueBanner(_txtContactName, "请输入联系人姓名");
            UiStyleHelper.ApplyCueBanner(_txtContactPhone, "请输入联系人电话");
            UiStyleHelper.ApplyCueBanner(_txtRemark, "可填写补充说明、注意事项等");
            UiStyleHelper.ApplyCueBanner(_txtSearchName, "输入儿童姓名后查找");
            UiStyleHelper.ApplyToolTip(_toolTip, _cboOrg, "请选择机构名称");
            UiStyleHelper.ApplyToolTip(_toolTip, _dtBirthDate, "请选择儿童出生日期");
            UiStyleHelper.ApplyToolTip(_toolTip, _cboTrainStatus, "按在训状态筛选列表");
            UiStyleHelper.ApplyActionButtonStyle(_btnNew, "新建", UiStyleHelper.IconNew(), 108);
            UiStyleHelper.ApplyActionButtonStyle(_btnSave, "保存", UiStyleHelper.IconSave(), 108);
            UiStyleHelper.ApplyActionButtonStyle(_btnDelete, "删除", UiStyleHelper.IconDelete(), 108);
            UiStyleHelper.ApplyActionButtonStyle(_btnRefresh, "刷新", UiStyleHelper.IconRefresh(), 108);
            UiStyleHelper.ApplyActionButtonStyle(_btnSearch, "查找", UiStyleHelper.IconRefresh(), 70);
            UiStyleHelper.ApplyActionButtonStyle(_btnTemplate, "模板下载", UiStyleHelper.IconSave(), 114);
            UiStyleHelper.ApplyActionButtonStyle(_btnImport, "导入", UiStyleHelper.IconNew(), 93);

            // All handlers are attached after the combo boxes are filled and given their initial
            // selections, so no setup step runs LoadData early.
            _btnNew.Click += (s, e) => ClearEditor();
            _btnSave.Click += (s, e) => Save();
            _btnDelete.Click += (s, e) => DeleteCurrent();
            // Refresh, search and the filter change all go back to page 1, because the old page
            // number may be past the end of the new result set.
            _btnRefresh.Click += (s, e) => { _currentPage = 1; LoadData(); };
            _btnSearch.Click += (s, e) => { _currentPage = 1; LoadData(); };
            _btnTemplate.Click += (s, e) => DownloadImportTemplate();
            _btnImport.Click += (s, e) => ImportFromExcel();
            _cboTrainStatus.SelectedIndexChanged += (s, e) => { _currentPage = 1; LoadData(); };
            _txtSearchName.KeyDown += SearchNameOnKeyDown;
            // Columns are defined by hand in InitializeGridColumns; turning off auto generation
            // keeps the grid from adding a column for every ChildProfile property when DataSource
            // is set.
            _grid.AutoGenerateColumns = false;
            _grid.ReadOnly = true;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.RowHeadersVisible = false;
            _grid.CellClick += GridOnCellClick;
            _grid.ColumnHeaderMouseClick += GridOnColumnHeaderMouseClick;
            InitializeGridColumns();
            UiStyleHelper.StyleGrid(_grid);
            // The pager is built last because it moves _grid into a new host panel after the grid
            // has been styled.
            InitializePager();
        }

        /// <summary>
        /// Moves the grid out of the list group box into a panel that fills it, and docks a
        /// 56-pixel pager strip at the bottom of the same group box.
        /// </summary>
        private void InitializePager()
        {
            _gridHostPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };

            // The grid is taken out of _grpList first, because a control can have only one parent
            // and it is re-added inside _gridHostPanel.
            _grpList.Controls.Remove(_grid);
            _grid.Dock = DockStyle.Fill;
            _gridHostPanel.Controls.Add(_grid);

            _pagerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                Padding = new Padding(8)
            };

            _lblPager = new Label
            {
                Left = 8,
                Top = 12,
                Width = 430,
                Height = 24,
                TextAlign = ContentAlignment.MiddleLeft
            };

            _btnFirstPage = new Button { Width = 72, Height = 30, Text = "首页" };
            _btnPrevPage = new Button { Width = 88, Height = 30, Text = "上一页" };
            _btnNextPage = new Button { Width = 88, Height = 30, Text = "下一页" };
            _btnLastPage = new Button { Width = 72, Height = 30, Text = "末页" };
            _cboPageSize = new ComboBox
            {
                Width = 86,
                Height = 30,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Maximum starts at 1 and is raised by UpdatePager after each load, so the page box
            // never allows a page beyond the last known one.
            _numPage = new NumericUpDown
            {
                Width = 70,
                Height = 30,
                Minimum = 1,
                Maximum = 1
            };
            _btnGotoPage = new Button { Width = 72, Height = 30, Text = "跳转" };

            _cboPageSize.DataSource = _pageSizeOptions.ToList();
            // The page size is selected before the handler below is attached; the handler also
            // ignores a selection equal to the current _pageSize, so re-selecting the same size
            // does not reload.
            _cboPageSize.SelectedItem = _pageSize;

            // The controls are right-aligned, so they must be placed again whenever the strip
            // changes width.
            _pagerPanel.Resize += (s, e) => LayoutPagerControls();
            _btnFirstPage.Click += (s, e) => ChangePage(1);
            _btnPrevPage.Click += (s, e) => ChangePage(_currentPage - 1);
            _btnNextPage.Click += (s, e) => ChangePage(_currentPage + 1);
            // _numPage.Maximum always holds the total page count set by UpdatePager, so it serves
            // as the last page number.
            _btnLastPage.Click += (s, e) => ChangePage((int)_numPage.Maximum);
            _btnGotoPage.Click += (s, e) => ChangePage((int)_numPage.Value);
            _cboPageSize.SelectedIndexChanged += (s, e) =>
            {
                // SelectedItem is boxed, so the pattern match both unboxes it and rejects null,
                // for example while the data source is being bound.
                if (!(_cboPageSize.SelectedItem is int selectedPageSize) || selectedPageSize == _pageSize)
                {
                    return;
                }

                _pageSize = selectedPageSize;
                // A new page size changes how many pages there are, so the view returns to page 1
                // rather than keeping an index that may no longer exist.
                _currentPage = 1;
                LoadData();
            };

            _pagerPanel.Controls.Add(_lblPager);
            _pagerPanel.Controls.Add(_btnFirstPage);
            _pagerPanel.Controls.Add(_btnPrevPage);
            _pagerPanel.Controls.Add(_btnNextPage);
            _pagerPanel.Controls.Add(_btnLastPage);
            _pagerPanel.Controls.Add(_cboPageSize);
            _pagerPanel.Controls.Add(_numPage);
            _pagerPanel.Controls.Add(_btnGotoPage);

            _grpList.Controls.Add(_gridHostPanel);
            _grpList.Controls.Add(_pagerPanel);
            // Called once here because the Resize event may not fire before the strip is first
            // shown.
            LayoutPagerControls();
        }

        /// <summary>
        /// Places the goto button, page box, page-size combo and the last, next, previous and first
        /// buttons from right to left with 8-pixel gaps, and centres each of them vertically. For
        /// example, with a strip width of 1140 the goto button starts at 1140 - 8 - 72 = 1060 and
        /// the page box at 1060 - 8 - 70 = 982. With a client height of 56 the buttons sit at top
        /// (56 - 30) / 2 = 13. The minimum of 6 keeps them from moving above the padding when the
        /// strip is short.
        /// </summary>
        private void LayoutPagerControls()
        {
            var rightX = _pagerPanel.Width - 8;
            var buttonTop = Math.Max(6, (_pagerPanel.ClientSize.Height - _btnGotoPage.Height) / 2);
            var numberTop = Math.Max(6, (_pagerPanel.ClientSize.Height - _numPage.Height) / 2);

            _btnGotoPage.Left = rightX - _btnGotoPage.Width;
            _btnGotoPage.Top = buttonTop;

            rightX = _btnGotoPage.Left - 8;
            _numPage.Left = rightX - _numPage.Width;
            _numPage.Top = numberTop;

            rightX = _numPage.Left - 8;
            _cboPageSize.Left = rightX - _cboPageSize.Width;
            _cboPageSize.Top = numberTop;

            rightX = _cboPageSize.Left - 8;
            _btnLastPage.Left = rightX - _btnLastPage.Width;
            _btnLastPage.Top = buttonTop;

            rightX = _btnLastPage.Left - 8;
            _btnNextPage.Left = rightX - _btnNextPage.Width;
            _btnNextPage.Top = buttonTop;

            rightX = _btnNextPage.Left - 8;
            _btnPrevPage.Left = rightX - _btnPrevPage.Width;
            _btnPrevPage.Top = buttonTop;

            rightX = _btnPrevPage.Left - 8;
            _btnFirstPage.Left = rightX - _btnFirstPage.Width;
            _btnFirstPage.Top = buttonTop;

            // The label keeps its fixed left of 8 and is only centred vertically; the buttons grow
            // leftward toward it as the strip narrows.
            _lblPager.Top = Math.Max(6, (_pagerPanel.ClientSize.Height - _lblPager.Height) / 2);
        }

        private void InitializeGridColumns()
        {
            _grid.Columns.Clear();
            // Each DataPropertyName is also the sort key sent to the service when its header is
            // clicked, and it is the key GridOnCellFormatting matches on.
            _grid.Columns.Add(CreateTextColumn(nameof(ChildProfile.ChildId), "儿童编号", 90));
            _grid.Columns.Add(CreateTextColumn(nameof(ChildProfile.OrgName), "机构名称", 170));
            _grid.Columns.Add(CreateTextColumn(nameof(ChildProfile.ChildName), "儿童姓名", 120));
            _grid.Columns.Add(CreateTextColumn(nameof(ChildProfile.IsInTraining), "在训状态", 90));
            _grid.Columns.Add(CreateTextColumn(nameof(ChildProfile.Gender), "性别", 70));
            _grid.Columns.Add(CreateTextColumn(nameof(ChildProfile.BirthDate), "出生日期", 100));
            _grid.Columns.Add(CreateTextColumn(nameof(ChildProfile.CategoryCode), "类别", 130));
            _grid.Columns.Add(CreateTextColumn(nameof(ChildProfile.ContactName), "联系人", 100));
            _grid.Columns.Add(CreateTextColumn(nameof(ChildProfile.ContactPhone), "联系电话", 120));
            _grid.Columns.Add(CreateTextColumn(nameof(ChildProfile.Remark), "备注", 180));
            _grid.Columns.Add(CreateTextColumn(nameof(ChildProfile.CreatedAt), "创建时间", 140));
            _grid.CellFormatting += GridOnCellFormatting;
        }

        /// <summary>
        /// Replaces raw bound values with display text: gender and category go through
        /// UiTextMapper, the training flag becomes one of two labels, and dates use yyyy-MM-dd
        /// (birth date) or yyyy-MM-dd HH:mm (created time). Setting FormattingApplied stops the
        /// grid from formatting the value again. The type checks leave null or unexpected values to
        /// the default formatting.
        /// </summary>
        private void GridOnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var propertyName = _grid.Columns[e.ColumnIndex].DataPropertyName;
            if (propertyName == nameof(ChildProfile.Gender) && e.Value is Gender gender)
            {
                e.Value = UiTextMapper.GetGenderText(gender);
                e.FormattingApplied = true;
            }

            if (propertyName == nameof(ChildProfile.CategoryCode) && e.Value is ChildCategory category)
            {
                e.Value = UiTextMapper.GetChildCategoryText(category);
                e.FormattingApplied = true;
            }

            if (propertyName == nameof(ChildProfile.IsInTraining) && e.Value is bool isInTraining)
            {
                e.Value = isInTraining ? "在训" : "不在训";
                e.FormattingApplied = true;
            }

            if ((propertyName == nameof(ChildProfile.BirthDate) || propertyName == nameof(ChildProfile.CreatedAt))
                && e.Value is DateTime dateTime)
            {
                e.Value = dateTime.ToString(propertyName == nameof(ChildProfile.BirthDate) ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm");
                e.FormattingApplied = true;
            }
        }

        /// <summary>
        /// Programmatic sort mode keeps the grid from sorting its rows on a header click; the click
        /// is handled in GridOnColumnHeaderMouseClick, and the service does the sorting for the
        /// whole data set.
        /// </summary>
        private static DataGridViewTextBoxColumn CreateTextColumn(string propertyName, string headerText, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                DataPropertyName = propertyName,
                HeaderText = headerText,
                Width = width,
                SortMode = DataGridViewColumnSortMode.Programmatic
            };
        }

        /// <summary>
        /// Fetches one page that matches the trimmed search text, training filter and sort, then
        /// rebinds the grid and updates the pager and sort glyph from the result.
        /// </summary>
        private void LoadData()
        {
            var keyword = _txtSearchName.Text.Trim();
            // If the combo has no int selection, the filter falls back to 1, the same value as the
            // combo's default.
            var trainStatus = _cboTrainStatus.SelectedValue is int trainStatusValue ? trainStatusValue : 1;
            var pagedResult = _service.GetPagedList(AppSession.CurrentUser, keyword, trainStatus, _currentPage, _pageSize, _sortColumn, _sortAscending);
            _totalCount = pagedResult.TotalCount;
            // For example, 45 records at 20 per page give ceil(2.25) = 3 pages, and 0 records
            // still give 1 page, so the pager never shows page 1 of 0.
            var totalPages = Math.Max(1, (int)Math.Ceiling((double)_totalCount / _pageSize));
            // The current page can be past the end after a delete, a new filter or a smaller
            // result. For example, on page 5 with 45 records and 20 per page, it drops to page 3
            // and that page is fetched again so the grid is not left empty.
            if (_currentPage > totalPages)
            {
                _currentPage = totalPages;
                pagedResult = _service.GetPagedList(AppSession.CurrentUser, keyword, trainStatus, _currentPage, _pageSize, _sortColumn, _sortAscending);
                _totalCount = pagedResult.TotalCount;
            }

            // The data source is cleared before the new page's list is assigned, so the grid
            // rebuilds its rows from the new list.
            _grid.DataSource = null;
            _grid.DataSource = pagedResult.Items;
            // Selection is restored after binding, because binding a new list replaces all rows.
            TryRestoreSelection();
            UpdatePager(totalPages);
            UpdateSortGlyph();
        }

        /// <summary>
        /// Syncs the page box and buttons with the current page. First and previous are enabled
        /// only after page 1, and next and last only before the final page.
        /// </summary>
        private void UpdatePager(int totalPages)
        {
            totalPages = Math.Max(1, totalPages);
            // Maximum is set before Value because NumericUpDown throws when Value is set outside
            // its range.
            _numPage.Maximum = totalPages;
            _numPage.Value = Math.Min(Math.Max(1, _currentPage), totalPages);
            _btnFirstPage.Enabled = _currentPage > 1;
            _btnPrevPage.Enabled = _currentPage > 1;
            _btnNextPage.Enabled = _currentPage < totalPages;
            _btnLastPage.Enabled = _currentPage < totalPages;
            // For example, page 2 of 45 records at 20 per page reads 第 2 / 3 页，共 45 条，每页 20 条.
            _lblPager.Text = "第 " + _currentPage + " / " + totalPages + " 页，共 " + _totalCount + " 条，每页 " + _pageSize + " 条";
        }

        /// <summary>
        /// Clamps the requested page to the range from 1 to the page count implied by _totalCount,
        /// and reloads only if that page differs. For example, Previous on page 1 asks for page 0,
        /// which clamps to 1 and does nothing.
        /// </summary>
        private void ChangePage(int targetPage)
        {
            var totalPages = Math.Max(1, (int)Math.Ceiling((double)_totalCount / _pageSize));
            var validPage = Math.Max(1, Math.Min(totalPages, targetPage));
            if (validPage == _currentPage)
            {
                return;
            }

            _currentPage = validPage;
            LoadData();
        }

        /// <summary>
        /// Selects the row of the record in the editor again, but only when that record is on the
        /// loaded page; otherwise the grid's default selection stays. The search stops at the first
        /// match.
        /// </summary>
        private void TryRestoreSelection()
        {
            if (_currentId <= 0 || _grid.Rows.Count == 0)
            {
                return;
            }

            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.DataBoundItem is ChildProfile profile && profile.ChildId == _currentId)
                {
                    row.Selected = true;
                    // Setting CurrentCell also moves the grid's focus row, so the selected row and
                    // the current row match.
                    _grid.CurrentCell = row.Cells[0];
                    return;
                }
            }
        }

        private void GridOnColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // A click on the top-left header cell gives a column index of -1, which is ignored
            // here.
            if (e.ColumnIndex < 0 || e.ColumnIndex >= _grid.Columns.Count)
            {
                return;
            }

            var propertyName = _grid.Columns[e.ColumnIndex].DataPropertyName;
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            // Clicking the sorted column again reverses its direction; clicking another column
            // sorts it ascending. Either way the view returns to page 1, because the new order
            // puts different records on each page.
            if (_sortColumn == propertyName)
            {
                _sortAscending = !_sortAscending;
            }
            else
            {
                _sortColumn = propertyName;
                _sortAscending = true;
            }

            _currentPage = 1;
            LoadData();
        }

        /// <summary>
        /// Because sorting is programmatic, the grid shows no arrows by itself. All glyphs are
        /// cleared and then only the column matching _sortColumn gets one, so a stale arrow never
        /// stays on a previously sorted header.
        /// </summary>
        private void UpdateSortGlyph()
        {
            foreach (DataGridViewColumn column in _grid.Columns)
            {
                column.HeaderCell.SortGlyphDirection = SortOrder.None;
            }

            if (string.IsNullOrWhiteSpace(_sortColumn))
            {
                return;
            }

            var targetColumn = _grid.Columns.Cast<DataGridViewColumn>()
                .FirstOrDefault(column => column.DataPropertyName == _sortColumn);
            if (targetColumn != null)
            {
                targetColumn.HeaderCell.SortGlyphDirection = _sortAscending ? SortOrder.Ascending : SortOrder.Descending;
            }
        }

        private void SearchNameOnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            e.Handled = true;
            // SuppressKeyPress stops Enter from being passed on to the text box as a key press.
            // The search then runs from page 1 like the Search button.
            e.SuppressKeyPress = true;
            _currentPage = 1;
            LoadData();
        }

        private void DownloadImportTemplate()
        {
            using (var dialog = new SaveFileDialog
            {
                Filter = "Excel 文件 (*.xlsx)|*.xlsx",
                FileName = "儿童信息导入模板.xlsx"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The workbook is written before the dialog is disposed, because FileName is read
                // from it.
                WriteImportTemplate(dialog.FileName);
            }

            // Shown only after the write returns; an exception from WriteImportTemplate skips this
            // message.
            MessageBox.Show("模板下载成功。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Writes the import template (header row and one sample row) to the file.
        /// </summary>
        internal static void WriteImportTemplate(string fileName)
        {
            // Column order here is the contract for ImportRows, which reads name, gender, birth
            // date, category, contact name, phone and remark from cells 0 to 6 in that order.
            var workbook = new XSSFWorkbook();
            var sheet = workbook.CreateSheet(ImportSheetName);

            var headerRow = sheet.CreateRow(0);
            headerRow.CreateCell(0).SetCellValue("姓名");
            headerRow.CreateCell(1).SetCellValue("性别");
            headerRow.CreateCell(2).SetCellValue("出生日期");
            headerRow.CreateCell(3).SetCellValue("类别");
            headerRow.CreateCell(4).SetCellValue("联系人");
            headerRow.CreateCell(5).SetCellValue("联系电话");
            headerRow.CreateCell(6).SetCellValue("备注");

            // The sample values pass the import parsers: the gender and category texts are cases
            // in TryParseGender and TryParseCategory, and the date text matches the yyyy-MM-dd
            // format.
            var sampleRow = sheet.CreateRow(1);
            sampleRow.CreateCell(0).SetCellValue("示例儿童");
            sampleRow.CreateCell(1).SetCellValue("男");
            sampleRow.CreateCell(2).SetCellValue("2020-01-15");
            sampleRow.CreateCell(3).SetCellValue("感觉统合失调");
            sampleRow.CreateCell(4).SetCellValue("张家长");
            sampleRow.CreateCell(5).SetCellValue("13800000000");
            sampleRow.CreateCell(6).SetCellValue("备注示例");

            // The bound 6 covers the seven columns written above.
            for (var i = 0; i <= 6; i++)
            {
                sheet.AutoSizeColumn(i);
            }

            // FileMode.Create replaces an existing file with the same name.
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(stream, false);
            }
        }

        /// <summary>
        /// Lets the user pick an .xlsx file, imports its rows under the current user's
        /// organization, reloads the list and reports how many rows succeeded and which failed.
        /// </summary>
        private void ImportFromExcel()
        {
            using (var dialog = new OpenFileDialog { Filter = "Excel 文件 (*.xlsx)|*.xlsx" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                var successCount = 0;
                var failedMessages = new List<string>();
                // Imported children always belong to the logged-in user's organization; the
                // editor's organization combo is not used here.
                var fixedOrgId = AppSession.CurrentUser.OrgId;
                if (fixedOrgId <= 0)
                {
                    MessageBox.Show("当前登录用户所属机构无效，无法导入。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A false result means the file had no sheet and a message was already shown, so
                // the list is not reloaded.
                if (!ImportRows(dialog.FileName, fixedOrgId, failedMessages, ref successCount))
                {
                    return;
                }

                // The list is reloaded even when some rows failed, because the rows created before
                // a failure stay saved.
                LoadData();
                if (failedMessages.Count == 0)
                {
                    MessageBox.Show("导入完成，成功 " + successCount + " 条。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // At most ten failure lines are listed so the box stays readable. For example,
                    // 13 failures show ten lines and then a note about the remaining 3.
                    var detailText = string.Join(Environment.NewLine, failedMessages.Take(10));
                    if (failedMessages.Count > 10)
                    {
                        detailText += Environment.NewLine + "... 其余 " + (failedMessages.Count - 10) + " 条请检查源文件后重试。";
                    }

                    MessageBox.Show("导入完成：成功 " + successCount + " 条，失败 " + failedMessages.Count + " 条。" + Environment.NewLine + detailText,
                        "导入结果", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Creates a child for every filled row of the workbook's first sheet and adds a message
        /// for every row refused; false when the file has no sheet.
        /// </summary>
        internal bool ImportRows(string fileName, long fixedOrgId, List<string> failedMessages, ref int successCount)
        {
            // FileShare.ReadWrite allows reading a file that another program still holds open for
            // writing.
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                IWorkbook workbook = new XSSFWorkbook(stream);
                var sheet = workbook.GetSheetAt(0);

                if (sheet == null)
                {
                    MessageBox.Show("文件中未找到工作表。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Row 0 is the header and is skipped. LastRowNum is zero-based, so the loop bound
                // is inclusive.
                for (var rowIndex = 1; rowIndex <= sheet.LastRowNum; rowIndex++)
                {
                    var row = sheet.GetRow(rowIndex);
                    // GetRow returns null for rows that were never written, so those are skipped.
                    if (row == null)
                    {
                        continue;
                    }

                    var name = GetCellText(row.GetCell(0));
                    var genderText = GetCellText(row.GetCell(1));
                    var birthDateCell = row.GetCell(2);
                    var categoryText = GetCellText(row.GetCell(3));
                    var contactName = GetCellText(row.GetCell(4));
                    var contactPhone = GetCellText(row.GetCell(5));
                    var remark = GetCellText(row.GetCell(6));
                    // A row is imported only if at least one of the seven cells has non-blank
                    // text; fully blank rows are skipped without a failure message.
                    var hasAnyContent = !string.IsNullOrWhiteSpace(name)
                        || !string.IsNullOrWhiteSpace(genderText)
                        || !string.IsNullOrWhiteSpace(categoryText)
                        || !string.IsNullOrWhiteSpace(contactName)
                        || !string.IsNullOrWhiteSpace(contactPhone)
                        || !string.IsNullOrWhiteSpace(remark)
                        || !string.IsNullOrWhiteSpace(GetCellText(birthDateCell));

                    if (!hasAnyContent)
                    {
                        continue;
                    }

                    // Checks run in order, name, gender, birth date and category, and only the
                    // first failure of a row is reported. The number in each message is rowIndex +
                    // 1, which matches the 1-based row numbers Excel shows.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        failedMessages.Add("第 " + (rowIndex + 1) + " 行：姓名不能为空。");
                        continue;
                    }

                    if (!TryParseGender(genderText, out var gender))
                    {
                        failedMessages.Add("第 " + (rowIndex + 1) + " 行：性别仅支持 男/女。");
                        continue;
                    }

                    if (!TryParseBirthDate(birthDateCell, out var birthDate))
                    {
                        failedMessages.Add("第 " + (rowIndex + 1) + " 行：出生日期格式无效。");
                        continue;
                    }

                    if (!TryParseCategory(categoryText, out var category))
                    {
                        failedMessages.Add("第 " + (rowIndex + 1) + " 行：类别无效，请使用模板中的类别文本。");
                        continue;
                    }

                    // Imported children are always marked as in training; the sheet has no column
                    // for it.
                    var entity = new ChildProfile
                    {
                        OrgId = fixedOrgId,
                        IsInTraining = true,
                        ChildName = name,
                        Gender = gender,
                        BirthDate = birthDate.Date,
                        CategoryCode = category,
                        ContactName = contactName,
                        ContactPhone = contactPhone,
                        Remark = remark
                    };

                    // Each row is created on its own, so a rejection from the service fails only
                    // that row, and its message is passed on with the row number.
                    var result = _service.Create(AppSession.CurrentUser, entity);
                    if (result.Success)
                    {
                        successCount++;
                    }
                    else
                    {
                        failedMessages.Add("第 " + (rowIndex + 1) + " 行：" + result.Message);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A missing cell reads as an empty string, so callers only need to test for blank text.
        /// </summary>
        private static string GetCellText(ICell cell)
        {
            return cell == null ? string.Empty : cell.ToString().Trim();
        }

        /// <summary>
        /// Maps the exact category text, after trimming, to ChildCategory. Any other text,
        /// including empty, returns false, so the category column is required on import. The out
        /// value Other in that case exists only to satisfy the out parameter.
        /// </summary>
        private static bool TryParseCategory(string text, out ChildCategory category)
        {
            switch ((text ?? string.Empty).Trim())
            {
                case "孤独症":
                    category = ChildCategory.Autism;
                    return true;
                case "智力障碍":
                    category = ChildCategory.Intelligence;
                    return true;
                case "听觉障碍":
                    category = ChildCategory.Hearing;
                    return true;
                case "语言发育迟缓":
                    category = ChildCategory.LanguageDelay;
                    return true;
                case "学习障碍":
                    category = ChildCategory.LearningDisability;
                    return true;
                case "感觉统合失调":
                    category = ChildCategory.SensoryDisorder;
                    return true;
                case "其他":
                    category = ChildCategory.Other;
                    return true;
                default:
                    category = ChildCategory.Other;
                    return false;
            }
        }

        /// <summary>
        /// Accepts only the two gender texts after trimming; blank or other text returns false, and
        /// the out value Male is not used by the caller.
        /// </summary>
        private static bool TryParseGender(string text, out Gender gender)
        {
            switch ((text ?? string.Empty).Trim())
            {
                case "男":
                    gender = Gender.Male;
                    return true;
                case "女":
                    gender = Gender.Female;
                    return true;
                default:
                    gender = Gender.Male;
                    return false;
            }
        }

        /// <summary>
        /// Tries three paths in order: a numeric cell with date formatting is read as a date, cell
        /// text is parsed with the current culture, and then it is matched against the fixed
        /// formats in the invariant culture. For example, text 2020/1/5 matches yyyy/M/d. Every
        /// path keeps only the date part. A missing cell or text that matches nothing returns false
        /// with DateTime.MinValue.
        /// </summary>
        private static bool TryParseBirthDate(ICell cell, out DateTime birthDate)
        {
            if (cell == null)
            {
                birthDate = DateTime.MinValue;
                return false;
            }

            if (cell.CellType == CellType.Numeric && DateUtil.IsCellDateFormatted(cell))
            {
                birthDate = Convert.ToDateTime(cell.DateCellValue).Date;
                return true;
            }

            var text = GetCellText(cell);
            if (DateTime.TryParse(text, out birthDate))
            {
                birthDate = birthDate.Date;
                return true;
            }

            var formats = new[] { "yyyy-MM-dd", "yyyy/M/d", "yyyy.MM.dd" };
            if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out birthDate))
            {
                birthDate = birthDate.Date;
                return true;
            }

            birthDate = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Builds an entity from the editor and sends it to Create when _currentId is 0, or to
        /// Update otherwise.
        /// </summary>
        private void Save()
        {
            var entity = new ChildProfile
            {
                ChildId = _currentId,
                OrgId = _cboOrg.SelectedValue is long orgId
                    ? orgId
                    : AppSession.CurrentUser.OrgId,
                IsInTraining = _chkInTraining.Checked,
                ChildName = _txtName.Text.Trim(),
                Gender = (Gender)_cboGender.SelectedValue,
                BirthDate = _dtBirthDate.Value.Date,
                CategoryCode = (ChildCategory)_cboCategory.SelectedValue,
                ContactName = _txtContactName.Text.Trim(),
                ContactPhone = _txtContactPhone.Text.Trim(),
                Remark = _txtRemark.Text.Trim()
            };

            var result = _currentId == 0 ? _service.Create(AppSession.CurrentUser, entity) : _service.Update(AppSession.CurrentUser, entity);
            // The service's message is shown in both cases. On failure the editor keeps its input
            // so the user can correct it and save again.
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (!result.Success)
            {
                return;
            }

            // Clearing first sets _currentId to 0, so the reload below does not select the saved
            // row again and a second Save would create a new record.
            ClearEditor();
            LoadData();
        }

        private void DeleteCurrent()
        {
            // Does nothing until a grid row has been loaded into the editor, because only then is
            // _currentId set.
            if (_currentId <= 0)
            {
                return;
            }

            if (MessageBox.Show("确认删除该儿童信息吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            var result = _service.Delete(AppSession.CurrentUser, _currentId);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (result.Success)
            {
                ClearEditor();
                LoadData();
            }
        }

        private void GridOnCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Clicks on the header row come in with RowIndex -1 and are ignored.
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count)
            {
                return;
            }

            var item = _grid.Rows[e.RowIndex].DataBoundItem as ChildProfile;
            if (item == null)
            {
                return;
            }

            // Storing the id makes the next Save an update of this record and lets Delete act on
            // it.
            _currentId = item.ChildId;
            _cboOrg.SelectedValue = item.OrgId;
            _chkInTraining.Checked = item.IsInTraining;
            _txtName.Text = item.ChildName;
            _cboGender.SelectedValue = item.Gender;
            // A record with no birth date set shows today instead, because DateTimePicker rejects
            // values below its MinDate.
            _dtBirthDate.Value = item.BirthDate == default(DateTime) ? DateTime.Today : item.BirthDate;
            _cboCategory.SelectedValue = item.CategoryCode;
            _txtContactName.Text = item.ContactName;
            _txtContactPhone.Text = item.ContactPhone;
            _txtRemark.Text = item.Remark;
        }

        /// <summary>
        /// Resets the editor to the same defaults ConfigureRuntimeUi sets, and sets _currentId to 0
        /// so the next Save creates a new record.
        /// </summary>
        private void ClearEditor()
        {
            _currentId = 0;
            _cboOrg.SelectedValue = AppSession.CurrentUser.OrgId;
            _chkInTraining.Checked = true;
            _txtName.Text = string.Empty;
            _cboGender.SelectedValue = Gender.Male;
            _dtBirthDate.Value = DateTime.Today;
            _cboCategory.SelectedValue = ChildCategory.Other;
            _txtContactName.Text = string.Empty;
            _txtContactPhone.Text = string.Empty;
            _txtRemark.Text = string.Empty;
        }

        /// <summary>
        /// Binds the organizations the service says the user can see and selects the user's own
        /// organization when it is among them. Only super admins can change the selection; for
        /// other users Save sends whatever organization is preselected.
        /// </summary>
        private void LoadOrgOptions()
        {
            var orgs = _organizationService.GetVisibleOrganizations(AppSession.CurrentUser);
            _cboOrg.DataSource = orgs;
            var hasCurrentOrg = false;
            foreach (var org in orgs)
            {
                if (org.OrgId == AppSession.CurrentUser.OrgId)
                {
                    hasCurrentOrg = true;
                    break;
                }
            }

            if (hasCurrentOrg)
            {
                _cboOrg.SelectedValue = AppSession.CurrentUser.OrgId;
            }
            _cboOrg.Enabled = AppSession.CurrentUser.IsSuperAdmin;
        }

        /// <summary>
        /// Item type for the training-status filter combo; Value is the int passed to GetPagedList,
        /// and Text is what the combo shows.
        /// </summary>
        private sealed class TrainingStatusOption
        {
            public int Value { get; set; }

            public string Text { get; set; }
        }
    }
}
