/*
 * Decides whether a client should upgrade. It loads the active version configuration for an app
 * and channel (defaulting to "Stable"), compares the local dotted version with the target and
 * minimum required versions, and returns the package details with a flag and a message. Version
 * parts are compared numerically, with missing parts counted as zero.
 */
using System;
using System.Linq;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    public class AppUpgradeService
    {
        private readonly AppClientVersionRepository _repository = new AppClientVersionRepository();

        public OperationResult<AppUpgradeDecision> GetUpgradeDecision(string appName, string channel, string localVersion)
        {
            if (string.IsNullOrWhiteSpace(appName))
            {
                return OperationResult<AppUpgradeDecision>.Fail("应用名称不能为空。");
            }

            if (string.IsNullOrWhiteSpace(channel))
            {
                channel = "Stable";
            }

            var active = _repository.GetActiveVersion(appName.Trim(), channel.Trim());
            if (active == null)
            {
                return OperationResult<AppUpgradeDecision>.Fail("未找到可用升级配置。");
            }

            if (string.IsNullOrWhiteSpace(active.VersionNo))
            {
                return OperationResult<AppUpgradeDecision>.Fail("升级配置缺少版本号。");
            }

            var localSafe = string.IsNullOrWhiteSpace(localVersion) ? "0.0.0.0" : localVersion.Trim();
            var compareToTarget = CompareVersion(localSafe, active.VersionNo);
            // With no minimum configured the comparison is 0, which never triggers the minimum
            // rule below.
            var compareToMin = string.IsNullOrWhiteSpace(active.MinRequiredVersion)
                ? 0
                : CompareVersion(localSafe, active.MinRequiredVersion);
            var hasUpdate = compareToTarget < 0;
            // IsMandatory can be true even when hasUpdate is false; the message then still reports
            // the latest version.
            var mandatory = active.IsMandatory || (!string.IsNullOrWhiteSpace(active.MinRequiredVersion) && compareToMin < 0);
            var message = hasUpdate
                ? (mandatory ? "检测到强制更新版本。" : "检测到新版本。")
                : "当前已是最新版本。";

            return OperationResult<AppUpgradeDecision>.Ok(new AppUpgradeDecision
            {
                HasUpdate = hasUpdate,
                IsMandatory = mandatory,
                LocalVersion = localSafe,
                TargetVersion = active.VersionNo,
                MinRequiredVersion = active.MinRequiredVersion,
                PackageUrl = active.PackageUrl,
                PackageSha256 = active.PackageSha256,
                ReleaseNotes = active.ReleaseNotes,
                Channel = active.Channel,
                Message = message
            }, message);
        }

        public static int CompareVersion(string left, string right)
        {
            var leftParts = SplitVersion(left);
            var rightParts = SplitVersion(right);
            var maxLength = Math.Max(leftParts.Length, rightParts.Length);
            for (var i = 0; i < maxLength; i++)
            {
                var l = i < leftParts.Length ? leftParts[i] : 0;
                var r = i < rightParts.Length ? rightParts[i] : 0;
                if (l == r)
                {
                    continue;
                }
                return l > r ? 1 : -1;
            }
            return 0;
        }

        private static int[] SplitVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return new[] { 0, 0, 0, 0 };
            }

            // Empty segments are dropped, so "1..2" reads as 1.2. A non-numeric or negative part
            // counts as 0, so "1.x" equals "1.0".
            return version
                .Trim()
                .Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part =>
                {
                    int n;
                    return int.TryParse(part, out n) && n >= 0 ? n : 0;
                })
                .ToArray();
        }
    }
}
