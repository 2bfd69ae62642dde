/*
 * Tests run against a live database and real WinForms forms, checking upgrade decisions, password
 * changes and the children's Excel import. The upgrade test inserts versions one at a time through
 * AddVersion and re-queries after each insert, so every assertion sees the newest active row added
 * so far. The import test writes the template to a temp file and appends rows to it. It imports
 * them through the form, then reads the children back from the service.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using NPOI.XSSF.UserModel;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using SensoryProfileAssessment.WinForm.Forms;
using SensoryProfileAssessment.WinForm.Session;
using Xunit;

namespace SensoryProfileAssessment.Tests
{
    /// <summary>The upgrade decision, changing a password and the children's Excel import, on the stand-in.</summary>
    public class UpgradePasswordImportTests
    {
        [Fact]
        public void Upgrade_DecisionFromNewestActiveVersion()
        {
            // A unique app name keeps version rows from other runs out of this test's decisions,
            // so the first query finds no configuration at all.
            string app = TestData.Unique("测试应用");
            var service = new AppUpgradeService();
            Assert.Equal("未找到可用升级配置。", service.GetUpgradeDecision(app, "Stable", "1.0.0").Message);

            AddVersion(app, "1.2.0", null, false);
            // The client already has the newest version, so no update is reported even with a
            // blank channel.
            Assert.False(service.GetUpgradeDecision(app, " ", "1.2.0").Data.HasUpdate);
            var optional = service.GetUpgradeDecision(app, "Stable", "1.1.9").Data;
            Assert.True(optional.HasUpdate && !optional.IsMandatory);
            Assert.Equal("http://127.0.0.1/1.2.0.zip", optional.PackageUrl);

            // With minimum 1.2.0, client 1.1.9 is below it and must upgrade, while client 1.2.0
            // counts as meeting it, so the minimum is inclusive.
            AddVersion(app, "1.3.0", "1.2.0", false);
            Assert.True(service.GetUpgradeDecision(app, "Stable", "1.1.9").Data.IsMandatory);
            var aboveMinimum = service.GetUpgradeDecision(app, "Stable", "1.2.0").Data;
            Assert.Equal("1.3.0", aboveMinimum.TargetVersion);
            Assert.False(aboveMinimum.IsMandatory);

            // The IsMandatory flag on the newest row forces a mandatory decision even for a client
            // with no minimum above it.
            AddVersion(app, "1.4.0", null, true);
            var flagged = service.GetUpgradeDecision(app, "Stable", "1.3.0");
            Assert.True(flagged.Data.IsMandatory);
            Assert.Equal("检测到强制更新版本。", flagged.Message);
        }

        [Fact]
        public void Upgrade_PackageWithoutSha256IsNotInstalled()
        {
            var decision = new AppUpgradeDecision { HasUpdate = true, TargetVersion = "1.2.0", PackageUrl = "http://127.0.0.1/1.2.0.zip", PackageSha256 = " " };
            // This starts true so that a false afterwards proves VerifyPackageHash ran and
            // rejected the whitespace-only hash.
            bool verified = true;
            using (var form = new AppUpgradeForm(decision))
            {
                // Exactly one message box with this text is expected while verifying, and it is
                // closed so the test does not block.
                Assert.Equal(new[] { "更新错误" }, TestData.ClosingMessageBoxes(form, () => verified = form.VerifyPackageHash()));
            }
            Assert.False(verified);
        }

        [Fact]
        public void ChangePassword_ChecksOldPasswordAndPolicy()
        {
            var assessor = TestData.CreateAssessor(TestData.CreateOrganization(1));
            var auth = new AuthService();
            // The old password is checked first: a valid new password still fails when the old one
            // is wrong.
            Assert.Equal("原密码不正确。", auth.ChangePassword(assessor, "Wrong#2026", "NewPass#2026").Message);
            Assert.Equal("新密码长度至少 8 位。", auth.ChangePassword(assessor, TestData.Password, "short").Message);
            Assert.True(auth.ChangePassword(assessor, TestData.Password, "NewPass#2026").Success);
            // After the change the old password no longer logs in.
            Assert.False(auth.Login(assessor.Mobile, TestData.Password).Success);
            Assert.True(auth.Login(assessor.Mobile, "NewPass#2026").Success);
        }

        [Fact]
        public void ChildImport_TemplateRowsCreatedAndBadRowsReportedByRow()
        {
            var assessor = TestData.CreateAssessor(TestData.CreateOrganization(5));
            // The import runs with this assessor as the session's current user.
            AppSession.CurrentUser = assessor;
            string file = Path.Combine(Path.GetTempPath(), TestData.Unique("children") + ".xlsx");
            ChildProfileManagementForm.WriteImportTemplate(file);

            XSSFWorkbook workbook;
            // The whole workbook is loaded and the read stream is closed, so the same file can be
            // overwritten below.
            using (var stream = File.OpenRead(file))
                workbook = new XSSFWorkbook(stream);
            var sheet = workbook.GetSheetAt(0);
            string[][] rows =
            {
                new[] { "导入儿童", "女", "2019/3/8", "孤独症" },
                new[] { "性别错", "未知", "2019-03-08", "孤独症" },
                new[] { "日期错", "男", "2019-13-45", "孤独症" },
                new[] { "类别错", "男", "2019-03-08", "多动症" }
            };
            for (int i = 0; i < rows.Length; i++)
            {
                // Data goes from zero-based row 2 onward, after the template's first two rows.
                // Errors use one-based row numbers, so index 3 is reported as row 4.
                var row = sheet.CreateRow(i + 2);
                for (int c = 0; c < rows[i].Length; c++)
                    row.CreateCell(c).SetCellValue(rows[i][c]);
            }
            using (var stream = File.Create(file))
                workbook.Write(stream, false);

            var failed = new List<string>();
            int created = 0;
            using (var form = new ChildProfileManagementForm())
                Assert.True(form.ImportRows(file, assessor.OrgId, failed, ref created));

            // Two children are created: the template's sample child and the one valid appended
            // row.
            Assert.Equal(2, created);
            Assert.Equal(new[] { "第 4 行：性别仅支持 男/女。", "第 5 行：出生日期格式无效。", "第 6 行：类别无效，请使用模板中的类别文本。" }, failed);
            var children = new ChildProfileService().GetList(assessor);
            Assert.Equal(ChildCategory.SensoryDisorder, children.Single(c => c.ChildName == "示例儿童").CategoryCode);
            var imported = children.Single(c => c.ChildName == "导入儿童");
            // The slash date "2019/3/8" is accepted and parsed to 8 March 2019.
            Assert.Equal(new DateTime(2019, 3, 8), imported.BirthDate);
            Assert.Equal(Gender.Female, imported.Gender);
        }

        private static void AddVersion(string app, string version, string minimum, bool mandatory)
        {
            // Each version is stored as active on the Stable channel with a package URL built from
            // its number. A null minimum is stored as DBNull.
            SqlDbHelper.ExecuteNonQuery(@"INSERT INTO dbo.AppClientVersion (AppName, VersionNo, MinRequiredVersion, IsMandatory, PackageUrl, Channel, IsActive)
VALUES (@AppName, @VersionNo, @Min, @Mandatory, @Url, N'Stable', 1)",
                new SqlParameter("@AppName", app), new SqlParameter("@VersionNo", version), new SqlParameter("@Min", (object)minimum ?? DBNull.Value),
                new SqlParameter("@Mandatory", mandatory), new SqlParameter("@Url", "http://127.0.0.1/" + version + ".zip"));
        }
    }
}
