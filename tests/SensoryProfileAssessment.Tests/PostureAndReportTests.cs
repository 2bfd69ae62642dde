/*
 * Covers the posture assessment from draft to scored result and PDF, the timed-rule lookups behind
 * previews, the dyspraxia PDF export and its log row, the all-or-nothing answer save, and
 * intervention and posture template versioning through services and forms. The tests write real
 * rows through the services, repositories and SqlDbHelper. The timed-rule test renames rows, so it
 * must restore them in finally and clear the template cache both times, or later tests read
 * missing or stale rules. Form tests set AppSession.CurrentUser before constructing a form, then
 * reach its handlers through Show, reflection and PerformClick.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using SensoryProfileAssessment.WinForm.Forms;
using SensoryProfileAssessment.WinForm.Session;
using Xunit;

namespace SensoryProfileAssessment.Tests
{
    /// <summary>Posture assessment, the dyspraxia report export and intervention templates, on the stand-in.</summary>
    public class PostureAndReportTests
    {
        [Fact]
        public void Posture_DraftSubmitScoresFromTemplateAndExportsPdf()
        {
            PdfReportHelper.ConfigureFonts();
            var assessor = TestData.CreateAssessor(TestData.CreateOrganization(5));
            // Five years and two months keeps the child at whole age 5 whatever today's date is.
            long childId = TestData.CreateChild(assessor, DateTime.Today.AddYears(-5).AddMonths(-2));
            var eval = TestData.CreateEvaluation(assessor, childId, EvalType.PostureDisorderAssessment);
            var service = new PostureAssessmentService();

            // Age 5 reads the "5-6" rows of the seeded timed rules.
            var answers = new List<PostureAssessmentAnswerItem>
            {
                new PostureAssessmentAnswerItem { DimensionCode = "EMT", RawScore = 1 },
                new PostureAssessmentAnswerItem { DimensionCode = "PS", RawScore = 2 },
                new PostureAssessmentAnswerItem { DimensionCode = "OM", RawScore = 1 },
                new PostureAssessmentAnswerItem { DimensionCode = "PE", DurationSeconds = 16, PE_L1_Tremor = true, PE_L1_SmallSwing = true },
                new PostureAssessmentAnswerItem { DimensionCode = "SF", DurationSeconds = 35 },
                new PostureAssessmentAnswerItem { DimensionCode = "BRS_EO", DurationSeconds = 13 },
                new PostureAssessmentAnswerItem { DimensionCode = "BRS_EC", DurationSeconds = 6 },
                new PostureAssessmentAnswerItem { DimensionCode = "BRD", DurationSeconds = 10 },
                new PostureAssessmentAnswerItem { DimensionCode = "brr", RawScore = 1 }
            };
            // Only the first three answers are saved as a draft, which is allowed while the full
            // set is not.
            Assert.True(service.SaveDraft(assessor, eval.EvalId, answers.Take(3).ToList(), PostureAssessmentService.InputSourceWinForm).Success);
            // Answers come back ordered by code (EMT, OM, PS), not in the order they were saved.
            Assert.Equal(new[] { "EMT", "OM", "PS" }, service.GetAnswers(assessor, eval.EvalId).Data.Select(a => a.DimensionCode));
            // Eight of the nine items are refused, and the message names the nine required items.
            Assert.Contains("9 个录入项", service.Submit(assessor, eval.EvalId, answers.Take(8).ToList()).Message);
            // EMT is replaced by an item with no RawScore. A missing score is refused with the
            // 1-to-5 range message, and neither failed submit leaves a result behind.
            var unanswered = answers.Skip(1).Prepend(new PostureAssessmentAnswerItem { DimensionCode = "EMT" }).ToList();
            Assert.Equal("维度分值必须在 1 到 5 之间。", service.Submit(assessor, eval.EvalId, unanswered).Message);
            Assert.False(service.HasResult(eval.EvalId));

            // The ninth item is coded "brr" in lower case and still fills ScoreBRR, so codes are
            // matched regardless of case.
            var submitted = service.Submit(assessor, eval.EvalId, answers, PostureAssessmentService.InputSourceWinForm);
            Assert.True(submitted.Success, submitted.Message);
            var result = service.GetResult(assessor, eval.EvalId).Data;
            Assert.True(service.HasResult(eval.EvalId));
            Assert.Equal(2.5M, result.ScorePE);          // 15-20 s is 2, tremor + small swing +0.5
            Assert.Equal(1M, result.ScoreSF);            // >= 30 s
            // BRS_EO at 13 s and BRS_EC at 6 s score 1, BRD at 10 scores 2, and BRR takes its raw
            // 1, so ScoreBR is max(1, 1, 2, 1) = 2.
            Assert.Equal(new int?[] { 1, 1, 2, 1 }, new[] { result.ScoreBRS_EO, result.ScoreBRS_EC, result.ScoreBRD, result.ScoreBRR });
            Assert.Equal(2, result.ScoreBR);             // the worst balance sub-item
            Assert.Equal("边缘", result.LevelPE);
            // The six dimensions sum as EMT 1 + PS 2 + OM 1 + PE 2.5 + SF 1 + BR 2 = 9.5.
            Assert.Equal(9.5M, result.TotalSum);         // the six dimensions only
            Assert.Equal(1.55M, result.TotalScore);
            Assert.Equal("边缘", result.OverallLevel);
            Assert.Contains("【近端稳定度边缘干预】", result.InterventionAdvice);
            Assert.Contains("PE L1 代偿", result.CompensationFlags);

            // A unique file name in the temp folder keeps repeated runs from colliding.
            string pdf = Path.Combine(Path.GetTempPath(), TestData.Unique("posture") + ".pdf");
            var exported = service.ExportReport(assessor, eval.EvalId, pdf);
            Assert.True(exported.Success, exported.Message);
            // The export returns the written path in Data, and the extracted PDF text must contain
            // the child's name.
            Assert.Contains(result.ChildName, TestData.PdfText(exported.Data));

            // One dimension at 2 and the other five at 1 is normal.
            answers[3] = new PostureAssessmentAnswerItem { DimensionCode = "PE", DurationSeconds = 25 };
            // answers[7] is the BRD item; its object is changed in place, so the list now carries
            // 12.
            answers[7].DurationSeconds = 12;
            // Submitting again on the same evaluation is accepted and returns the recomputed
            // result in Data.
            Assert.Equal("正常", service.Submit(assessor, eval.EvalId, answers).Data.OverallLevel);
        }

        [Fact]
        public void Posture_TemplateRulesForPreviewMethodAndOptions()
        {
            var service = new PostureAssessmentService();
            DateTime now = DateTime.Now;
            // The same 25 seconds scores differently by age, 2 at age 5 and 3 at age 7, because
            // the rule rows are chosen by age group.
            Assert.Equal(2, service.PreviewTimedScore("SF", 25, now.AddYears(-5), now));   // 5-6: 20-30 s
            Assert.Equal(3, service.PreviewTimedScore("SF", 25, now.AddYears(-7), now));   // 6+: 20-45 s
            // EMT has no timed rules, and the preview returns 0 for it.
            Assert.Equal(0, service.PreviewTimedScore("EMT", 25, now.AddYears(-7), now));
            // Without timed rules for BRD the built-in steps give the same scores.
            SqlDbHelper.ExecuteNonQuery("UPDATE dbo.PostureScoreRuleTimed SET DimensionCode = 'BRD_OFF' WHERE DimensionCode = 'BRD'");
            // The cache is cleared so the renamed rows take effect. The finally block renames them
            // back and clears the cache again even if the assert fails, so later tests see the BRD
            // rules.
            PostureAssessmentService.InvalidateTemplateCache();
            try
            {
                Assert.Equal(2, service.PreviewTimedScore("BRD", 10, now.AddYears(-5), now));   // 5-6: 9-12 steps
            }
            finally
            {
                SqlDbHelper.ExecuteNonQuery("UPDATE dbo.PostureScoreRuleTimed SET DimensionCode = 'BRD' WHERE DimensionCode = 'BRD_OFF'");
                PostureAssessmentService.InvalidateTemplateCache();
            }
            // The lower-case code "pe" finds the PE evaluation method.
            Assert.EndsWith("计时保持秒数。", service.GetDimensionEvalMethod("pe"));
            // The last BRR option is the score-5 text.
            Assert.Equal("5分：无保护性反应，无法维持平衡", service.GetNonTimedScoreOptions("BRR").Last());
        }

        [Fact]
        public void DyspraxiaReport_ExportWritesPdfAndLogRow()
        {
            PdfReportHelper.ConfigureFonts();
            var assessor = TestData.CreateAssessor(TestData.CreateOrganization(5));
            var eval = TestData.CreateEvaluation(assessor, TestData.CreateChild(assessor, new DateTime(2019, 6, 1)), EvalType.PraxisDisorderAssessment);
            var repository = new DyspraxiaAssessmentRepository();
            // The result is stored straight through the repository, skipping scoring, so the
            // export reads exactly these values.
            repository.SaveResult(new DyspraxiaAssessmentResult
            {
                EvalId = eval.EvalId, ChildName = eval.ChildName, AgeGroup = "5-6", ScoreIdeation = 3, ScorePlanning = 5, ScoreExecution = 1,
                ScoreSomato = 3, ScoreBilateral = 1, TotalScore = 13, OverallLevel = "Borderline", DisorderTypes = "动作计划障碍",
                CompositeFlag = true, WarningText = "多维度同时受损", Conclusion = "动作计划明显受限。"
            });

            string dir = Path.Combine(Path.GetTempPath(), TestData.Unique("praxis"));
            // The export is given the result, a report builder, a target folder, the assessor's
            // name, an organisation name, the evaluation time and the user id; it returns the
            // written path in Data.
            var exported = new ReportExportService().ExportPdfReport(repository.GetResult(eval.EvalId), new DyspraxiaPdfReportBuilder(), dir,
                assessor.RealName, "测试机构", eval.EvalTime, assessor.UserId);

            Assert.True(exported.Success, exported.Message);
            // The file is written under the given folder, with a name that begins with the child's
            // name and the assessment title.
            Assert.StartsWith(Path.Combine(dir, eval.ChildName + "_动作运用障碍评估_"), exported.Data);
            string text = TestData.PdfText(exported.Data);
            Assert.Contains("动作运用障碍评估报告", text);
            Assert.Contains(eval.ChildName, text);
            // The log row for this evaluation and export type holds exactly the path returned to
            // the caller.
            Assert.Equal(exported.Data, SqlDbHelper.ExecuteScalar("SELECT FilePath FROM dbo.ReportExportLog WHERE EvalId = @EvalId AND ExportType = 'PRAXIS_ASSESSMENT_PDF'",
                new SqlParameter("@EvalId", eval.EvalId)));
        }

        [Fact]
        public void DyspraxiaAnswers_FailedSaveKeepsTheSavedAnswers()
        {
            var assessor = TestData.CreateAssessor(TestData.CreateOrganization(1));
            var eval = TestData.CreateEvaluation(assessor, TestData.CreateChild(assessor, new DateTime(2019, 6, 1)), EvalType.PraxisDisorderAssessment);
            var repository = new DyspraxiaAssessmentRepository();
            // One IDEATION answer is saved first, so there is something to lose.
            repository.SaveAnswers(eval.EvalId, new List<DyspraxiaAssessmentAnswerItem> { new DyspraxiaAssessmentAnswerItem { ModuleCode = "IDEATION", Score = 3 } });

            // The second module code is longer than the column allows.
            Assert.Throws<SqlException>(() => repository.SaveAnswers(eval.EvalId, new List<DyspraxiaAssessmentAnswerItem>
            {
                new DyspraxiaAssessmentAnswerItem { ModuleCode = "PLANNING", Score = 2 },
                new DyspraxiaAssessmentAnswerItem { ModuleCode = new string('M', 21), Score = 1 }
            }));
            // After the exception only IDEATION remains, so the failed save did not leave PLANNING
            // or remove the earlier answer; the whole save succeeds or fails as one.
            Assert.Equal(new[] { "IDEATION" }, repository.GetAnswers(eval.EvalId).Select(a => a.ModuleCode));
        }

        [Fact]
        public void InterventionTemplate_CreateEditAndNewVersionKeepOneActive()
        {
            var admin = TestData.SuperAdmin();
            var service = new InterventionTemplateService();
            // A unique dimension code keeps this test's templates apart from all other rows in the
            // queries below.
            string code = TestData.Unique("T");
            var template = new InterventionTemplate
            {
                AssessmentType = "Posture", SeverityLevel = "Borderline", DimensionCode = code, TemplateTitle = "测试模板", TemplateContent = "训练内容", IsActive = true
            };
            var created = service.Save(admin, template);
            Assert.True(created.Success, created.Message);
            // An assessor cannot save a template.
            Assert.False(service.Save(TestData.CreateAssessor(TestData.CreateOrganization(1)), template).Success);
            Assert.Equal("模板内容不能为空。", service.Save(admin, new InterventionTemplate { AssessmentType = "Posture", SeverityLevel = "Borderline", DimensionCode = code, TemplateTitle = "空", TemplateContent = " " }).Message);
            // A title made only of a zero-width space counts as empty.
            Assert.Equal("模板标题不能为空。", service.Save(admin, new InterventionTemplate { AssessmentType = "Posture", SeverityLevel = "Borderline", DimensionCode = code, TemplateTitle = "\u200B", TemplateContent = "训练内容" }).Message);
            Assert.Equal("模板数据不能为空。", service.Save(admin, null).Message);

            var stored = service.GetList(admin, "Posture").Data.Single(t => t.TemplateId == created.Data);
            // A newly saved template starts at version 1.
            Assert.Equal(1, stored.VersionNo);
            stored.TemplateContent = "改后的训练内容";
            // A key changed in the editor is not stored, and takes no other key's active template.
            var other = service.Save(admin, new InterventionTemplate { AssessmentType = "Posture", SeverityLevel = "Abnormal", DimensionCode = code, TemplateTitle = "另一模板", TemplateContent = "训练内容", IsActive = true });
            stored.SeverityLevel = "Abnormal";
            Assert.True(service.Save(admin, stored).Success);
            // The save succeeds, but the Abnormal key still has exactly one active template, and
            // it is the other one.
            Assert.Equal(other.Data, new InterventionTemplateRepository().GetActiveTemplates("Posture", "Abnormal", null, new List<string> { code }).Single().TemplateId);

            var next = service.CreateNewVersion(admin, stored.TemplateId);
            Assert.True(next.Success, next.Message);
            // Versions come back newest first: 2, then 1.
            var versions = service.GetList(admin, "Posture").Data.Where(t => t.DimensionCode == code && t.SeverityLevel == "Borderline").ToList();
            Assert.Equal(new[] { 2, 1 }, versions.Select(t => t.VersionNo));
            // Only the new version is active, so each key keeps one active template.
            Assert.Equal(new[] { true, false }, versions.Select(t => t.IsActive));
            // The new version copies the content saved just before, not the content first created.
            Assert.Equal("改后的训练内容", versions[0].TemplateContent);
            Assert.Equal(next.Data, new InterventionTemplateRepository().GetActiveTemplates("Posture", "Borderline", null, new List<string> { code }).Single().TemplateId);
        }

        [Fact]
        public void InterventionTemplateForm_TitleBarLiesAboveBothPanels()
        {
            AppSession.CurrentUser = TestData.SuperAdmin();
            using (var form = new InterventionTemplateManagementForm())
            {
                // Exactly one control is docked to the top, and every other control must start at
                // or below its bottom edge.
                var titleBar = form.Controls.Cast<Control>().Single(c => c.Dock == DockStyle.Top);
                Assert.All(form.Controls.Cast<Control>().Where(c => c != titleBar), c => Assert.True(c.Top >= titleBar.Bottom, c.Dock + " panel at " + c.Top));
            }
        }

        [Fact]
        public void InterventionTemplateForm_SaveAfterAFilterChangeKeepsTheClickedRecordAndAddsTheShownOne()
        {
            var admin = TestData.SuperAdmin();
            string title = TestData.Unique("筛选后保存");
            // The clicked record is a Dyspraxia template with an age group, so changing the filter
            // changes every part of the key.
            var clicked = new InterventionTemplateService().Save(admin, new InterventionTemplate
            {
                AssessmentType = "Dyspraxia", SeverityLevel = "General", AgeGroup = "5-6", DimensionCode = "SOMATO", TemplateTitle = title, TemplateContent = "训练内容", IsActive = true
            });
            Assert.True(clicked.Success, clicked.Message);
            AppSession.CurrentUser = admin;
            using (var form = new InterventionTemplateManagementForm())
            {
                form.Show();
                var controls = TestData.AllControls(form).ToList();
                var grid = controls.OfType<DataGridView>().Single();
                // The row is found by its bound TemplateId because grid order is not fixed.
                int row = grid.Rows.Cast<DataGridViewRow>().Single(r => ((InterventionTemplate)r.DataBoundItem).TemplateId == clicked.Data).Index;
                typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, row) });
                // The editor now shows 感觉区辨/边缘通用/no age group/PS.
                controls.OfType<ComboBox>().Single(c => c.Parent is FlowLayoutPanel).SelectedValue = "SensoryDiscrimination";
                // Saving shows a single 提示 box.
                Assert.Equal(new[] { "提示" }, TestData.ClosingMessageBoxes(form, controls.OfType<Button>().Single(b => b.Text == "保存").PerformClick));
            }

            var repository = new InterventionTemplateRepository();
            // A new template with the clicked title now stands under the shown
            // SensoryDiscrimination, General, no-age-group, PS key.
            Assert.Equal(title, repository.GetActiveTemplates("SensoryDiscrimination", "General", null, new List<string> { "PS" }).Single().TemplateTitle);
            // The clicked Dyspraxia record is still the active template for its own key, so the
            // save added a record rather than overwriting it.
            Assert.Equal(clicked.Data, repository.GetActiveTemplates("Dyspraxia", "General", "5-6", new List<string> { "SOMATO" }).Single().TemplateId);
        }

        [Fact]
        public void PostureTemplateForm_SavesTheUnitEditedOnATimedRuleTab()
        {
            var admin = TestData.SuperAdmin();
            var service = new PostureTemplateService();
            // A new version is cloned from the active one, so the edit below never touches the
            // active rules.
            int version = service.CreateNewVersion(admin, service.GetActiveVersion(admin).Data).Data;
            AppSession.CurrentUser = admin;
            using (var form = new PostureTemplateManagementForm())
            {
                form.Show();
                var controls = TestData.AllControls(form).ToList();
                // The form's only ComboBox selects the version to edit.
                controls.OfType<ComboBox>().Single().SelectedItem = version;
                var tabs = controls.OfType<TabControl>().Single();
                tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "俯卧位伸展");
                var grid = tabs.SelectedTab.Controls.OfType<DataGridView>().Single();
                // The unit column must be editable and headed 单位.
                Assert.False(grid.Columns["ThresholdUnit"].ReadOnly);
                Assert.Equal("单位", grid.Columns["ThresholdUnit"].HeaderText);
                grid.Rows[0].Cells["ThresholdUnit"].Value = "s";
                // The bound rule is kept so the stored row can be found later by dimension, age
                // group and score.
                var rule = (PostureScoreRuleTimed)grid.Rows[0].DataBoundItem;
                Assert.Equal(new[] { "提示" }, TestData.ClosingMessageBoxes(form, controls.OfType<Button>().Single(b => b.Text == "保存修改").PerformClick));

                // The rules are read back through the service, which proves the unit reached
                // storage and not just the grid.
                var stored = service.GetTimedRules(admin, version).Data.Single(r => r.DimensionCode == rule.DimensionCode && r.AgeGroup == rule.AgeGroup && r.ScoreValue == rule.ScoreValue);
                Assert.Equal("s", stored.ThresholdUnit);
            }
        }
    }
}
