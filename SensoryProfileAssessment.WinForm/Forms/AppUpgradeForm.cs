/*
 * Shows an upgrade dialog built from an AppUpgradeDecision, downloads the package, checks its
 * SHA-256 and hands off to an elevated installer launch. The constructor builds the controls,
 * fills them from the decision and wires the WebClient events. The update button starts an
 * asynchronous download into a temp folder, and the progress handler moves the bar as data
 * arrives. The completion handler then verifies the hash, picks an installer (the file itself, or
 * an msi or setup.exe from an extracted zip), starts it through a generated cmd script and closes
 * with DialogResult.OK. A mandatory decision keeps the later button disabled, and closing the form
 * cancels any running download.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.WinForm.Forms
{
    public class AppUpgradeForm : Form
    {
        /// <summary>
        /// Supplies versions, notes, package URL, expected hash and the mandatory flag; it is fixed
        /// for the life of the form.
        /// </summary>
        private readonly AppUpgradeDecision _decision;
        private Label _lblTitle;
        private Label _lblCurrentVersion;
        private Label _lblTargetVersion;
        private Label _lblProgress;
        private TextBox _txtNotes;
        private ProgressBar _progressBar;
        private Button _btnUpdate;
        private Button _btnLater;
        /// <summary>
        /// One client serves every download; its async events are raised on the UI thread that
        /// started the download, so the handlers touch controls directly.
        /// </summary>
        private readonly WebClient _webClient = new WebClient();
        /// <summary>
        /// Set only after the installer process has been started; FormClosing reads it.
        /// </summary>
        private bool _installStarted;
        /// <summary>
        /// Null until the update button is first clicked; the hash check and installer resolution
        /// both read the file at this path.
        /// </summary>
        private string _downloadFilePath;

        public AppUpgradeForm(AppUpgradeDecision decision)
        {
            // A null decision throws here, before any control is created.
            _decision = decision ?? throw new ArgumentNullException(nameof(decision));
            // Controls must exist before BindData, which writes into them.
            InitializeRuntimeUi();
            BindData();
            _webClient.DownloadProgressChanged += WebClientOnDownloadProgressChanged;
            _webClient.DownloadFileCompleted += WebClientOnDownloadFileCompleted;
        }

        /// <summary>
        /// Builds a fixed-size dialog with absolute pixel positions; nothing comes from a designer
        /// file.
        /// </summary>
        private void InitializeRuntimeUi()
        {
            Text = "软件更新";
            Width = 640;
            Height = 440;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);

            _lblTitle = new Label
            {
                Left = 20,
                Top = 18,
                Width = 580,
                Height = 28,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 11F, System.Drawing.FontStyle.Bold),
                Text = "检测到新版本"
            };

            _lblCurrentVersion = new Label
            {
                Left = 20,
                Top = 54,
                Width = 580,
                Height = 22
            };

            _lblTargetVersion = new Label
            {
                Left = 20,
                Top = 76,
                Width = 580,
                Height = 22
            };

            _txtNotes = new TextBox
            {
                Left = 20,
                Top = 108,
                Width = 580,
                Height = 186,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true
            };

            _progressBar = new ProgressBar
            {
                Left = 20,
                Top = 308,
                Width = 580,
                Height = 22,
                Minimum = 0,
                Maximum = 100
            };

            _lblProgress = new Label
            {
                Left = 20,
                Top = 336,
                Width = 580,
                Height = 20,
                Text = "等待开始下载。"
            };

            _btnUpdate = new Button
            {
                Left = 390,
                Top = 364,
                Width = 100,
                Height = 30,
                Text = "立即升级"
            };
            _btnUpdate.Click += BtnUpdateOnClick;

            _btnLater = new Button
            {
                Left = 500,
                Top = 364,
                Width = 100,
                Height = 30,
                Text = "稍后提醒"
            };
            _btnLater.Click += BtnLaterOnClick;

            Controls.Add(_lblTitle);
            Controls.Add(_lblCurrentVersion);
            Controls.Add(_lblTargetVersion);
            Controls.Add(_txtNotes);
            Controls.Add(_progressBar);
            Controls.Add(_lblProgress);
            Controls.Add(_btnUpdate);
            Controls.Add(_btnLater);
            FormClosing += AppUpgradeForm_FormClosing;
        }

        private void BindData()
        {
            // Blank or whitespace versions show a placeholder text; any other value is trimmed.
            var currentVersion = string.IsNullOrWhiteSpace(_decision.LocalVersion) ? "未知" : _decision.LocalVersion.Trim();
            var targetVersion = string.IsNullOrWhiteSpace(_decision.TargetVersion) ? "未知" : _decision.TargetVersion.Trim();
            _lblCurrentVersion.Text = $"当前版本：{currentVersion}";
            _lblTargetVersion.Text = $"目标版本：{targetVersion}";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("发布说明：");
            sb.AppendLine(string.IsNullOrWhiteSpace(_decision.ReleaseNotes) ? "（无）" : _decision.ReleaseNotes.Trim());
            sb.AppendLine();
            sb.AppendLine("下载地址：");
            // The URL is shown as given, and a null one shows as an empty line.
            sb.AppendLine(_decision.PackageUrl ?? string.Empty);
            _txtNotes.Text = sb.ToString();

            // For a mandatory upgrade the later button is disabled here, and every error path
            // later re-enables it only when the decision is not mandatory.
            if (_decision.IsMandatory)
            {
                _lblTitle.Text = "检测到强制更新版本";
                _btnLater.Enabled = false;
                _btnLater.Text = "必须升级";
            }
        }

        /// <summary>
        /// Only starts the download and returns at once; success or failure is handled in
        /// WebClientOnDownloadFileCompleted.
        /// </summary>
        private void BtnUpdateOnClick(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_decision.PackageUrl))
            {
                MessageBox.Show("升级地址为空，无法下载。", "更新错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Same folder that CreateInstallerLaunchScript writes into.
                var tempDir = Path.Combine(Path.GetTempPath(), "SensoryProfileAssessment", "Upgrade");
                Directory.CreateDirectory(tempDir);

                var uri = new Uri(_decision.PackageUrl);
                // LocalPath leaves out the query, so a URL ending in /pkg/app.zip?x=1 gives
                // app.zip; a URL ending in a slash gives an empty name and the fallback below.
                var fileName = Path.GetFileName(uri.LocalPath);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = "upgrade-package.bin";
                }

                _downloadFilePath = Path.Combine(tempDir, fileName);
                // Removes an earlier download of the same name so an old file is not hashed or
                // installed.
                if (File.Exists(_downloadFilePath))
                {
                    File.Delete(_downloadFilePath);
                }

                // Both buttons stay disabled during the download, so a second DownloadFileAsync
                // cannot start on the same WebClient, which does not run two operations at once.
                _btnUpdate.Enabled = false;
                _btnLater.Enabled = false;
                _lblProgress.Text = "正在下载升级包...";
                _webClient.DownloadFileAsync(uri, _downloadFilePath);
            }
            catch (Exception ex)
            {
                // Reached for a malformed URL or a file-system error before the download starts.
                _btnUpdate.Enabled = true;
                if (!_decision.IsMandatory)
                {
                    _btnLater.Enabled = true;
                }
                MessageBox.Show("下载升级包失败：" + ex.Message, "更新错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BtnLaterOnClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// ProgressPercentage runs from 0 to 100, matching the bar's Minimum and Maximum.
        /// </summary>
        private void WebClientOnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            _progressBar.Value = e.ProgressPercentage;
            _lblProgress.Text = $"下载进度：{e.ProgressPercentage}%";
        }

        private void WebClientOnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A cancelled download comes from CancelAsync in FormClosing, so nothing is shown.
            if (e.Cancelled)
            {
                return;
            }

            if (e.Error != null)
            {
                _lblProgress.Text = "下载失败";
                _btnUpdate.Enabled = true;
                if (!_decision.IsMandatory)
                {
                    _btnLater.Enabled = true;
                }
                MessageBox.Show("下载升级包失败：" + e.Error.Message, "更新错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _lblProgress.Text = "下载完成，开始校验...";
            // VerifyPackageHash shows its own message box, so this path only restores the buttons.
            if (!VerifyPackageHash())
            {
                _btnUpdate.Enabled = true;
                if (!_decision.IsMandatory)
                {
                    _btnLater.Enabled = true;
                }
                return;
            }

            try
            {
                var installerPath = ResolveInstallFile(_downloadFilePath);
                StartInstaller(installerPath);
                // Set only once StartInstaller has returned without throwing.
                _installStarted = true;
                _lblProgress.Text = "安装程序已启动，应用将退出。";
                // OK tells the caller the installer was launched.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                _btnUpdate.Enabled = true;
                if (!_decision.IsMandatory)
                {
                    _btnLater.Enabled = true;
                }
                MessageBox.Show("启动安装失败：" + ex.Message, "更新错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Compares the downloaded file's hash with the decision's value without regard to case, so
        /// an expected value in upper-case hex still matches the lower-case hex from ComputeSha256.
        /// An empty value, or either of the two listed marker strings, blocks installation just as
        /// a mismatch does.
        /// </summary>
        internal bool VerifyPackageHash()
        {
            var expectedHash = (_decision.PackageSha256 ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(expectedHash)
                || string.Equals(expectedHash, "REPLACE_WITH_REAL_SHA256", StringComparison.OrdinalIgnoreCase)
                || string.Equals(expectedHash, "NO_SHA256_CHECK", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("升级包缺少 SHA256 校验值，无法安装。", "更新错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var actualHash = ComputeSha256(_downloadFilePath);
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("升级包校验失败，SHA256 不匹配。", "更新错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Streams the file through SHA-256; the 32-byte digest becomes 64 lower-case hex
        /// characters via the x2 format.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            using (var sha = SHA256.Create())
            {
                var hashBytes = sha.ComputeHash(stream);
                var builder = new System.Text.StringBuilder(hashBytes.Length * 2);
                foreach (var b in hashBytes)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Chooses the file to run from the extension: an msi or exe is returned unchanged, a zip
        /// is extracted, and anything else throws. Inside a zip, any msi in any subfolder wins over
        /// setup.exe; when several match, the first one Directory.GetFiles returns is used.
        /// </summary>
        private static string ResolveInstallFile(string packagePath)
        {
            var ext = Path.GetExtension(packagePath) ?? string.Empty;
            if (ext.Equals(".msi", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return packagePath;
            }

            if (!ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("仅支持 msi/exe/zip 升级包。");
            }

            // The folder sits beside the package and is named with a timestamp to the second, so
            // each extraction gets its own new folder and ExtractToDirectory does not meet files
            // from an earlier run.
            var extractDir = Path.Combine(Path.GetDirectoryName(packagePath) ?? Path.GetTempPath(), "extract_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            Directory.CreateDirectory(extractDir);
            ZipFile.ExtractToDirectory(packagePath, extractDir);

            var msiFiles = Directory.GetFiles(extractDir, "*.msi", SearchOption.AllDirectories);
            if (msiFiles.Length > 0)
            {
                return msiFiles[0];
            }

            var exeFiles = Directory.GetFiles(extractDir, "setup.exe", SearchOption.AllDirectories);
            if (exeFiles.Length > 0)
            {
                return exeFiles[0];
            }

            throw new InvalidOperationException("压缩包中未找到可执行安装文件（msi/setup.exe）。");
        }

        /// <summary>
        /// Runs the generated script rather than the installer itself; the runas verb needs
        /// UseShellExecute and asks for elevation, and a refused prompt makes Process.Start throw,
        /// which the completion handler's catch reports.
        /// </summary>
        private static void StartInstaller(string installerPath)
        {
            var ext = Path.GetExtension(installerPath) ?? string.Empty;
            var launcherPath = CreateInstallerLaunchScript(installerPath, ext);
            var startInfo = new ProcessStartInfo
            {
                FileName = launcherPath,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            var process = Process.Start(startInfo);
            // Process.Start can return null when no new process is started.
            if (process == null)
            {
                throw new InvalidOperationException("安装进程启动失败。");
            }
        }

        /// <summary>
        /// Writes a cmd script that waits two seconds and then starts the installer with start,
        /// detached from the script, while this app goes on to close. An msi goes through msiexec
        /// with /i, no reboot and a verbose log in the upgrade folder; any other file is started
        /// directly. The empty quoted argument fills start's window-title slot so the quoted path
        /// is taken as the program.
        /// </summary>
        private static string CreateInstallerLaunchScript(string installerPath, string ext)
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "SensoryProfileAssessment", "Upgrade");
            Directory.CreateDirectory(tempDir);

            var launcherPath = Path.Combine(tempDir, "launch-installer.cmd");
            string script;
            if (ext.Equals(".msi", StringComparison.OrdinalIgnoreCase))
            {
                var logPath = Path.Combine(Path.GetTempPath(), "SensoryProfileAssessment", "Upgrade", "msi-install.log");
                script = "@echo off" + Environment.NewLine +
                         "timeout /t 2 /nobreak >nul" + Environment.NewLine +
                         $"start \"\" msiexec.exe /i \"{installerPath}\" /norestart /L*v \"{logPath}\"" + Environment.NewLine;
            }
            else
            {
                script = "@echo off" + Environment.NewLine +
                         "timeout /t 2 /nobreak >nul" + Environment.NewLine +
                         $"start \"\" \"{installerPath}\"" + Environment.NewLine;
            }

            // Written in the OEM code page that cmd.exe uses to read scripts, so paths with
            // non-ASCII characters such as Chinese folder names survive.
            File.WriteAllText(launcherPath, script, System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
            return launcherPath;
        }

        /// <summary>
        /// Cancels any running download, which raises the completion event with Cancelled set.
        /// Without a started install, a mandatory dialog closes with Cancel unless the result is
        /// already OK.
        /// </summary>
        private void AppUpgradeForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            _webClient.CancelAsync();
            if (_decision.IsMandatory && !_installStarted && this.DialogResult != DialogResult.OK)
            {
                this.DialogResult = DialogResult.Cancel;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The WebClient is owned by this form and is released together with it.
                _webClient.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
