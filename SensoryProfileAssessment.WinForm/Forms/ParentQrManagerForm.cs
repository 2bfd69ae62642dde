/*
 * Lets staff manage the link and QR code that parents use to fill in a questionnaire for one
 * evaluation. The constructor builds the controls, applies the form settings and calls LoadData.
 * LoadData fetches the evaluation and then the active or latest link, and shows it through
 * BindLink. Each button calls one service action on the same evaluation id and the current user,
 * then reloads everything through LoadData. The fields _evaluation and _currentLink hold what the
 * last load found, and the submitted check and the generate confirmation read them.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Forms
{
    public class ParentQrManagerForm : Form
    {
        /// <summary>
        /// Fixed at construction; every service call on this form is scoped to this single
        /// evaluation.
        /// </summary>
        private readonly long _evalId;
        private readonly EvaluationService _evaluationService = new EvaluationService();
        private readonly ParentFormService _parentFormService = new ParentFormService();
        private readonly ToolTip _toolTip = new ToolTip();

        private Label _lblEvalIdValue;
        private Label _lblChildNameValue;
        private Label _lblEvalDateValue;
        private Label _lblLinkStatusValue;
        private Label _lblCreatedAtValue;
        private Label _lblExpireAtValue;
        private Label _lblAccessCountValue;
        private Label _lblLastAccessAtValue;
        private TextBox _txtUrl;
        private PictureBox _picQr;
        private Button _btnGenerate;
        private Button _btnReopen;
        private Button _btnCloseLink;
        private Button _btnReactivate;
        private Button _btnRefresh;
        private Button _btnCopy;
        private Button _btnDownloadQr;
        private Button _btnBack;
        private Label _lblMessage;
        /// <summary>
        /// Set by LoadData on a successful fetch; IsSubmitted and the default file name read it and
        /// treat null as "not submitted" and "no name".
        /// </summary>
        private EvaluationRecord _evaluation;
        /// <summary>
        /// Null when neither an active nor a latest link was found; GenerateLink reads it to decide
        /// whether to ask before replacing a link.
        /// </summary>
        private ParentLinkActiveInfo _currentLink;

        /// <summary>
        /// BuildLayout must run before LoadData because LoadData writes straight into the labels,
        /// text box and picture box it creates.
        /// </summary>
        public ParentQrManagerForm(long evalId)
        {
            _evalId = evalId;
            BuildLayout();
            ConfigureForm();
            LoadData();
        }

        private void ConfigureForm()
        {
            Text = "家长问卷链接管理";
            StartPosition = FormStartPosition.CenterParent;
            Width = 860;
            Height = 760;
            MinimizeBox = false;
            MaximizeBox = false;
            // Set after the child controls exist; they have no font of their own, so they take
            // this one from the form.
            Font = new Font("Microsoft YaHei UI", 9F);
            _toolTip.ShowAlways = true;
        }

        private void BuildLayout()
        {
            var gbEval = new GroupBox { Left = 12, Top = 10, Width = 820, Height = 90, Text = "评估信息" };
            var gbStatus = new GroupBox { Left = 12, Top = 108, Width = 820, Height = 120, Text = "当前链接状态" };
            var gbLink = new GroupBox { Left = 12, Top = 236, Width = 820, Height = 330, Text = "访问链接" };

            var lblEvalIdTitle = new Label { Left = 20, Top = 35, Width = 70, Text = "评估ID:" };
            _lblEvalIdValue = new Label { Left = 95, Top = 35, Width = 140, Text = "-" };
            var lblChildNameTitle = new Label { Left = 270, Top = 35, Width = 90, Text = "学生姓名:" };
            _lblChildNameValue = new Label { Left = 360, Top = 35, Width = 150, Text = "-" };
            var lblEvalDateTitle = new Label { Left = 545, Top = 35, Width = 80, Text = "评估日期:" };
            _lblEvalDateValue = new Label { Left = 625, Top = 35, Width = 160, Text = "-" };
            gbEval.Controls.Add(lblEvalIdTitle);
            gbEval.Controls.Add(_lblEvalIdValue);
            gbEval.Controls.Add(lblChildNameTitle);
            gbEval.Controls.Add(_lblChildNameValue);
            gbEval.Controls.Add(lblEvalDateTitle);
            gbEval.Controls.Add(_lblEvalDateValue);

            var lblLinkStatusTitle = new Label { Left = 20, Top = 30, Width = 80, Text = "链接状态:" };
            _lblLinkStatusValue = new Label { Left = 100, Top = 30, Width = 140, Text = "-" };
            var lblCreatedAtTitle = new Label { Left = 20, Top = 65, Width = 80, Text = "创建时间:" };
            _lblCreatedAtValue = new Label { Left = 100, Top = 65, Width = 170, Text = "-" };
            var lblExpireAtTitle = new Label { Left = 300, Top = 65, Width = 80, Text = "过期时间:" };
            _lblExpireAtValue = new Label { Left = 380, Top = 65, Width = 170, Text = "-" };
            var lblAccessCountTitle = new Label { Left = 300, Top = 30, Width = 80, Text = "访问次数:" };
            _lblAccessCountValue = new Label { Left = 380, Top = 30, Width = 90, Text = "-" };
            var lblLastAccessTitle = new Label { Left = 500, Top = 30, Width = 90, Text = "最后访问时间:" };
            _lblLastAccessAtValue = new Label { Left = 590, Top = 30, Width = 180, Text = "-" };
            gbStatus.Controls.Add(lblLinkStatusTitle);
            gbStatus.Controls.Add(_lblLinkStatusValue);
            gbStatus.Controls.Add(lblCreatedAtTitle);
            gbStatus.Controls.Add(_lblCreatedAtValue);
            gbStatus.Controls.Add(lblExpireAtTitle);
            gbStatus.Controls.Add(_lblExpireAtValue);
            gbStatus.Controls.Add(lblAccessCountTitle);
            gbStatus.Controls.Add(_lblAccessCountValue);
            gbStatus.Controls.Add(lblLastAccessTitle);
            gbStatus.Controls.Add(_lblLastAccessAtValue);

            _txtUrl = new TextBox { Left = 12, Top = 30, Width = 700, Height = 26, ReadOnly = true };
            _btnCopy = new Button { Left = 720, Top = 28, Width = 84, Height = 30, Text = "复制链接" };
            _picQr = new PictureBox
            {
                Left = 250,
                Top = 70,
                Width = 320,
                Height = 220,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            _btnDownloadQr = new Button { Left = 330, Top = 294, Width = 160, Height = 30, Text = "下载二维码" };
            gbLink.Controls.Add(_txtUrl);
            gbLink.Controls.Add(_btnCopy);
            gbLink.Controls.Add(_picQr);
            gbLink.Controls.Add(_btnDownloadQr);

            _btnGenerate = new Button { Left = 12, Top = 592, Width = 260, Height = 36, Text = "生成新链接" };
            _btnCloseLink = new Button { Left = 280, Top = 592, Width = 120, Height = 36, Text = "关闭当前链接" };
            _btnReactivate = new Button { Left = 408, Top = 592, Width = 120, Height = 36, Text = "重新激活链接" };
            _btnReopen = new Button { Left = 536, Top = 592, Width = 120, Height = 36, Text = "退回待填写" };
            _btnRefresh = new Button { Left = 664, Top = 592, Width = 84, Height = 36, Text = "刷新统计" };
            _btnBack = new Button { Left = 754, Top = 592, Width = 78, Height = 36, Text = "返回" };

            _lblMessage = new Label
            {
                Left = 14,
                Top = 638,
                Width = 818,
                Height = 52,
                ForeColor = Color.FromArgb(34, 139, 34)
            };

            Controls.Add(gbEval);
            Controls.Add(gbStatus);
            Controls.Add(gbLink);
            Controls.Add(_btnGenerate);
            Controls.Add(_btnCloseLink);
            Controls.Add(_btnReactivate);
            Controls.Add(_btnReopen);
            Controls.Add(_btnRefresh);
            Controls.Add(_btnBack);
            Controls.Add(_lblMessage);

            // Every handler except Back and Copy ends in LoadData, so the screen always reflects
            // the service state after an action.
            _btnGenerate.Click += (s, e) => GenerateLink();
            _btnCloseLink.Click += (s, e) => CloseCurrentLink();
            _btnReactivate.Click += (s, e) => ReactivateLink();
            _btnReopen.Click += (s, e) => ReopenForParent();
            _btnRefresh.Click += (s, e) => LoadData();
            _btnBack.Click += (s, e) => Close();
            _btnCopy.Click += (s, e) => CopyUrl();
            _btnDownloadQr.Click += (s, e) => DownloadQr();
        }

        /// <summary>
        /// Clears the message first, so callers that want a success message must show it after this
        /// returns. A failed fetch, a missing record or an unsupported type stops early with an
        /// error and leaves the other fields as they were.
        /// </summary>
        private void LoadData()
        {
            _lblMessage.Text = string.Empty;

            var evalResult = _evaluationService.GetById(AppSession.CurrentUser, _evalId);
            if (!evalResult.Success)
            {
                ShowError(evalResult.Message);
                return;
            }

            _evaluation = evalResult.Data;
            if (_evaluation == null)
            {
                ShowError("评估记录不存在。");
                return;
            }

            if (!SupportsQr(_evaluation.EvalType))
            {
                ShowError("当前评估类型不支持家长扫码链接。");
                return;
            }

            _lblEvalIdValue.Text = _evaluation.EvalId.ToString();
            _lblChildNameValue.Text = _evaluation.ChildName ?? string.Empty;
            _lblEvalDateValue.Text = _evaluation.EvalTime.ToString("yyyy-MM-dd");

            // An empty base URL is still passed through here; only GenerateLink refuses to go on
            // without one.
            var baseUrl = ResolveBaseUrl();
            var activeLink = _parentFormService.GetActiveLink(AppSession.CurrentUser, _evalId, baseUrl);
            // An active link wins; the latest link is the fallback, so a closed or finished link
            // still shows with its statistics.
            if (activeLink.Success && activeLink.Data != null)
            {
                BindLink(activeLink.Data);
                return;
            }

            var latestLink = _parentFormService.GetLatestLink(AppSession.CurrentUser, _evalId, baseUrl);
            if (latestLink.Success && latestLink.Data != null)
            {
                BindLink(latestLink.Data);
                return;
            }

            // Reached only when no link exists, so the state resets to "none" and copy, download,
            // close and reactivate are all turned off.
            _currentLink = null;
            _lblLinkStatusValue.Text = "无";
            _lblCreatedAtValue.Text = "-";
            _lblExpireAtValue.Text = "-";
            _lblAccessCountValue.Text = "0 次";
            _lblLastAccessAtValue.Text = "从未访问";
            _txtUrl.Text = string.Empty;
            _picQr.Image = null;
            _btnGenerate.Text = IsSubmitted() ? "重填并生成二维码" : "生成新链接";
            _btnCloseLink.Visible = false;
            _btnReactivate.Visible = false;
            _btnDownloadQr.Enabled = false;
            _btnCopy.Enabled = false;
            _toolTip.SetToolTip(_btnCopy, string.Empty);
            _toolTip.SetToolTip(_btnDownloadQr, string.Empty);
        }

        /// <summary>
        /// Fills the status area from one link and sets which actions make sense for it.
        /// </summary>
        private void BindLink(ParentLinkActiveInfo link)
        {
            _currentLink = link;
            _lblCreatedAtValue.Text = link.CreatedAt.ToString("yyyy-MM-dd HH:mm");
            _lblExpireAtValue.Text = link.ExpireAt.ToString("yyyy-MM-dd HH:mm");
            _lblAccessCountValue.Text = link.AccessCount + " 次";
            _lblLastAccessAtValue.Text = link.LastAccessAt.HasValue
                ? link.LastAccessAt.Value.ToString("yyyy-MM-dd HH:mm")
                : "从未访问";

            // Order of checks decides the label: inactive is "closed" whatever else is true; an
            // active completed link is "completed"; an active, unfinished link whose expiry is now
            // or earlier is "expired"; otherwise "active".
            var statusText = !link.IsActive
                ? "已关闭"
                : (link.IsCompleted ? "已完成" : (link.ExpireAt <= DateTime.Now ? "已过期" : "活动中"));
            _lblLinkStatusValue.Text = statusText;
            // Colour follows a different order: completed is green even when inactive, and an
            // expired but still active link stays blue.
            _lblLinkStatusValue.ForeColor = link.IsCompleted ? Color.Green : (link.IsActive ? Color.Blue : Color.DarkGray);

            _txtUrl.Text = link.Url ?? string.Empty;
            // The old image is disposed only after the new one is assigned, so the picture box
            // never shows a disposed bitmap.
            var previousImage = _picQr.Image;
            _picQr.Image = LoadQrImage(link.QrCodeUrl);
            previousImage?.Dispose();
            // A completed link keeps its URL and QR visible, but copying and downloading are
            // blocked and a tooltip explains why.
            var isQrActionEnabled = !link.IsCompleted;
            _btnDownloadQr.Enabled = isQrActionEnabled && _picQr.Image != null;
            _btnCopy.Enabled = isQrActionEnabled && !string.IsNullOrWhiteSpace(_txtUrl.Text);

            const string completedTip = "链接已完成，不可下载/复制，如果需要，请重新生成";
            _toolTip.SetToolTip(_btnCopy, isQrActionEnabled ? string.Empty : completedTip);
            _toolTip.SetToolTip(_btnDownloadQr, isQrActionEnabled ? string.Empty : completedTip);

            _btnGenerate.Text = IsSubmitted() ? "重填并生成二维码" : "生成新链接（将关闭旧链接）";
            // An expired link that is still active shows both Close and Reactivate, since the two
            // conditions overlap.
            _btnCloseLink.Visible = link.IsActive && !link.IsCompleted;
            _btnReactivate.Visible = !link.IsActive || link.IsCompleted || link.ExpireAt <= DateTime.Now;
        }

        /// <summary>
        /// Steps run in a fixed order: base URL check, confirm replacing an active link, then for a
        /// submitted evaluation confirm and reopen, then create. Declining either prompt or any
        /// failed call stops before CreateLink.
        /// </summary>
        private void GenerateLink()
        {
            var baseUrl = ResolveBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                ShowError("未配置 WebBaseUrl（或 ParentFormBaseUrl），无法生成链接。");
                return;
            }

            // The form issues no close call of its own before creating; the prompt only asks
            // whether to continue.
            if (_currentLink != null && _currentLink.IsActive)
            {
                if (MessageBox.Show(this, "生成新链接将自动关闭旧链接，是否继续？", "确认生成",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
            }

            if (IsSubmitted())
            {
                if (MessageBox.Show(this, "当前评估已提交，是否先退回待填写再生成二维码？", "确认操作",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                // Reopening first puts the evaluation back to pending; if it fails, no link is
                // created.
                var reopenBeforeGen = _parentFormService.ReopenForParent(AppSession.CurrentUser, _evalId);
                if (!reopenBeforeGen.Success)
                {
                    ShowError(reopenBeforeGen.Message);
                    return;
                }
            }

            // Expiry is seven days from the local clock at the moment of the click.
            var expireAt = DateTime.Now.AddDays(7);
            var result = _parentFormService.CreateLink(AppSession.CurrentUser, _evalId, expireAt, 2, baseUrl);
            if (!result.Success)
            {
                ShowError(result.Message);
                return;
            }

            // LoadData clears the message label, so the success text is set only after the reload.
            LoadData();
            ShowInfo("链接生成成功。");
        }

        private void CloseCurrentLink()
        {
            var result = _parentFormService.CloseActiveLink(AppSession.CurrentUser, _evalId);
            if (!result.Success)
            {
                ShowError(result.Message);
                return;
            }

            LoadData();
            ShowInfo("链接已关闭。");
        }

        /// <summary>
        /// Same reopen-then-act pattern as GenerateLink, but it reuses the latest link instead of
        /// creating one, passing the same 7 and 2 values that generation uses.
        /// </summary>
        private void ReactivateLink()
        {
            if (IsSubmitted())
            {
                if (MessageBox.Show(this, "当前评估已提交，是否先退回待填写再重新激活链接？", "确认操作",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                var reopenBeforeActivate = _parentFormService.ReopenForParent(AppSession.CurrentUser, _evalId);
                if (!reopenBeforeActivate.Success)
                {
                    ShowError(reopenBeforeActivate.Message);
                    return;
                }
            }

            // Unlike GenerateLink, an empty base URL is not rejected here; it is passed through to
            // the service.
            var baseUrl = ResolveBaseUrl();
            var result = _parentFormService.ReactivateLatestLink(AppSession.CurrentUser, _evalId, 7, 2, baseUrl);
            if (!result.Success)
            {
                ShowError(result.Message);
                return;
            }

            LoadData();
            ShowInfo("链接已重新激活。");
        }

        /// <summary>
        /// On success the service's own message is shown rather than a fixed text.
        /// </summary>
        private void ReopenForParent()
        {
            var result = _parentFormService.ReopenForParent(AppSession.CurrentUser, _evalId);
            if (!result.Success)
            {
                ShowError(result.Message);
                return;
            }

            LoadData();
            ShowInfo(result.Message);
        }

        private void CopyUrl()
        {
            if (string.IsNullOrWhiteSpace(_txtUrl.Text))
            {
                return;
            }

            // Clipboard access can throw when another process holds the clipboard, so the error
            // goes to the message label instead of escaping the click handler.
            try
            {
                Clipboard.SetText(_txtUrl.Text);
                ShowInfo("链接已复制到剪贴板。");
            }
            catch (Exception ex)
            {
                ShowError("复制失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Saves the bitmap already shown, so no second download happens; the picture box holds a
        /// copy made by LoadQrImage.
        /// </summary>
        private void DownloadQr()
        {
            if (_picQr.Image == null)
            {
                ShowError("当前二维码未加载，无法下载。");
                return;
            }

            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "PNG 图片 (*.png)|*.png|JPEG 图片 (*.jpg)|*.jpg|BMP 图片 (*.bmp)|*.bmp";
                dialog.DefaultExt = "png";
                dialog.FileName = BuildQrDefaultFileName();

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The format comes from the extension the user ends up with: ".jpg" or ".jpeg"
                // give JPEG, ".bmp" gives BMP, and anything else, including an unknown extension,
                // is written as PNG under that name.
                var ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                var format = System.Drawing.Imaging.ImageFormat.Png;
                if (ext == ".jpg" || ext == ".jpeg")
                {
                    format = System.Drawing.Imaging.ImageFormat.Jpeg;
                }
                else if (ext == ".bmp")
                {
                    format = System.Drawing.Imaging.ImageFormat.Bmp;
                }

                _picQr.Image.Save(dialog.FileName, format);
                ShowInfo("二维码已下载。\r\n" + dialog.FileName);
            }
        }

        /// <summary>
        /// Builds "&lt;name&gt;_&lt;type&gt;_&lt;yyyyMMdd&gt;" from the trimmed child name, or a
        /// placeholder when the name is blank, plus the evaluation type label and today's date.
        /// </summary>
        private string BuildQrDefaultFileName()
        {
            var childName = _evaluation == null || string.IsNullOrWhiteSpace(_evaluation.ChildName)
                ? "未命名"
                : _evaluation.ChildName.Trim();
            var evalTypeText = GetEvalTypeText(_evaluation == null ? (EvalType?)null : _evaluation.EvalType);
            var created = DateTime.Now.ToString("yyyyMMdd");
            return SanitizeFileName(childName + "_" + evalTypeText + "_" + created);
        }

        /// <summary>
        /// A null type and any type outside the three QR-capable ones both get the generic
        /// questionnaire label.
        /// </summary>
        private static string GetEvalTypeText(EvalType? evalType)
        {
            if (!evalType.HasValue)
            {
                return "家长问卷";
            }

            switch (evalType.Value)
            {
                case EvalType.AlertnessAssessment:
                    return "警醒度评估";
                case EvalType.RegulationDisorderAssessment:
                    return "感觉调节障碍评估";
                case EvalType.DiscriminationDisorderAssessment:
                    return "感觉区辨障碍评估";
                default:
                    return "家长问卷";
            }
        }

        /// <summary>
        /// Each character that Windows forbids in file names becomes an underscore; null or
        /// whitespace-only input falls back to the generic label.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            var safeName = fileName ?? string.Empty;
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                safeName = safeName.Replace(invalidChar, '_');
            }

            return string.IsNullOrWhiteSpace(safeName) ? "家长问卷" : safeName;
        }

        /// <summary>
        /// Case-insensitive, so "submitted" or "Submitted" also count; a missing evaluation or a
        /// null status counts as not submitted.
        /// </summary>
        private bool IsSubmitted()
        {
            var status = _evaluation == null ? null : _evaluation.EntryStatus;
            return string.Equals(status ?? string.Empty, "SUBMITTED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Must match the cases in GetEvalTypeText; LoadData stops with an error for any other
        /// type.
        /// </summary>
        private static bool SupportsQr(EvalType evalType)
        {
            return evalType == EvalType.AlertnessAssessment ||
                   evalType == EvalType.RegulationDisorderAssessment ||
                   evalType == EvalType.DiscriminationDisorderAssessment;
        }

        /// <summary>
        /// WebBaseUrl wins over ParentFormBaseUrl, and a key that is missing or only whitespace
        /// moves on to the next. All trailing slashes are cut, so a value ending in "//" loses
        /// both, and paths can be appended with a single slash.
        /// </summary>
        private static string ResolveBaseUrl()
        {
            var webBaseUrl = (ConfigurationManager.AppSettings["WebBaseUrl"] ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(webBaseUrl))
            {
                return webBaseUrl.TrimEnd('/');
            }

            var parentFormBaseUrl = (ConfigurationManager.AppSettings["ParentFormBaseUrl"] ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(parentFormBaseUrl))
            {
                return parentFormBaseUrl.TrimEnd('/');
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns null on blank input, an empty response or any failure, download or decode, so
        /// callers only need a null check. The download runs synchronously on the calling thread.
        /// </summary>
        private static Image LoadQrImage(string qrCodeUrl)
        {
            if (string.IsNullOrWhiteSpace(qrCodeUrl))
            {
                return null;
            }

            try
            {
                using (var wc = new WebClient())
                {
                    var bytes = wc.DownloadData(qrCodeUrl);
                    if (bytes == null || bytes.Length == 0)
                    {
                        return null;
                    }

                    using (var ms = new MemoryStream(bytes))
                    using (var image = Image.FromStream(ms))
                    {
                        // A new Bitmap is copied out because an image from Image.FromStream needs
                        // its stream kept open, and that stream is disposed when this block ends.
                        return new Bitmap(image);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private void ShowInfo(string message)
        {
            // Same green as the label's starting colour, so after ShowError an info message
            // switches it back.
            _lblMessage.ForeColor = Color.FromArgb(34, 139, 34);
            _lblMessage.Text = message;
        }

        private void ShowError(string message)
        {
            _lblMessage.ForeColor = Color.Firebrick;
            _lblMessage.Text = message;
        }

        /// <summary>
        /// The tooltip is created without a container and is not in Controls, so it is not disposed
        /// with the child controls and has to be disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
