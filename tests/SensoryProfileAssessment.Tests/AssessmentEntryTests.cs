/*
 * Runs the business services end to end against the database, the way the entry forms call them.
 * Each questionnaire test builds an organization, assessor, child and evaluation through TestData,
 * then saves a partial draft. It shows that a draft holding an unknown question fails with a
 * SqlException, submits the full answer set, checks scores, levels and conclusion text, and
 * exports a PDF. EntryStatus reads an evaluation's status back through the evaluations list,
 * TempPdf hands out a fresh output path, and AssertPdfNamesChild extracts the PDF text and removes
 * its folder. One last test checks which intervention template wins a version tie.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using Xunit;

namespace SensoryProfileAssessment.Tests
{
    /// <summary>
    /// The evaluations screen and the three questionnaires as the entry forms run them: draft,
    /// submit and score, result, PDF, on the stand-in.
    /// </summary>
    public class AssessmentEntryTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so the font setup runs before
        /// each test whatever order they run in.
        /// </summary>
        public AssessmentEntryTests()
        {
            // Program.Main does this at start; the reports find their Chinese font through it.
            PdfReportHelper.ConfigureFonts();
        }

        /// <summary>
        /// Covers the evaluations screen: option lists, edits, the rule on changing EvalType, and
        /// deletion cascading to the questionnaire answers.
        /// </summary>
        [Fact]
        public void Evaluation_ListEditDeleteWithItsAnswers()
        {
            var assessor = TestData.CreateAssessor(TestData.CreateOrganization(3));
            var service = new EvaluationService();
            long childId = TestData.CreateChild(assessor, new DateTime(2020, 1, 1));
            var evaluation = TestData.CreateEvaluation(assessor, childId, EvalType.AlertnessAssessment);
            // The new child and the assessor must both appear in the drop-down options this
            // assessor is offered.
            Assert.Contains(service.GetChildOptions(assessor), c => c.ChildId == childId);
            Assert.Contains(service.GetAssessorOptions(assessor), u => u.UserId == assessor.UserId);

            evaluation.Remark = "复评";
            Assert.True(service.Update(assessor, evaluation).Success);
            evaluation.EvalType = EvalType.RegulationDisorderAssessment;
            // The rejected edit changes only EvalType, so its message must contain 不可修改 ("cannot
            // be modified").
            Assert.Contains("不可修改", service.Update(assessor, evaluation).Message);
            // Single() asserts that the fresh assessor sees exactly one evaluation, and that the
            // accepted Remark edit was stored.
            var listed = service.GetPagedList(assessor, null, 0, null, null, 1, 20, "EvalTime", false).Items.Single();
            Assert.Equal("复评", listed.Remark);

            // An org admin's edit leaves the evaluation with the assessor who manages it.
            var orgAdmin = TestData.CreateAssessor(assessor.OrgId, UserRole.OrgAdmin);
            // The type goes back to its stored value so the org admin's update is not rejected by
            // the rule checked above.
            evaluation.EvalType = EvalType.AlertnessAssessment;
            Assert.True(service.Update(orgAdmin, evaluation).Success);
            // The assessor can still load the evaluation after someone else saved it.
            Assert.True(service.GetById(assessor, evaluation.EvalId).Success);

            var alertness = new AlertnessAssessmentService();
            var first = alertness.GetQuestions(assessor, evaluation.EvalId).Data.First();
            // A draft answer is saved first, so the delete below has a child row to remove.
            Assert.True(alertness.SaveDraft(assessor, evaluation.EvalId, new[] { new AlertnessAnswerItem { QuestionId = first.Id, AnswerValue = 2 } }.ToList(), "WINFORM").Success);
            Assert.True(service.Delete(assessor, evaluation.EvalId).Success);
            Assert.Equal(0, service.GetPagedList(assessor, null, 0, null, null, 1, 20, null, false).TotalCount);
            // Counting directly in dbo.AlertnessAssessmentAnswer shows that deleting the
            // evaluation also removed its saved answers.
            Assert.Equal(0, Convert.ToInt32(SqlDbHelper.ExecuteScalar("SELECT COUNT(1) FROM dbo.AlertnessAssessmentAnswer WHERE EvalId = @EvalId",
                new SqlParameter("@EvalId", evaluation.EvalId))));
        }

        [Fact]
        public void Alertness_DraftSubmitScoreResultAndPdf()
        {
            long orgId = TestData.CreateOrganization(2);
            var assessor = TestData.CreateAssessor(orgId);
            var evaluation = TestData.CreateEvaluation(assessor, TestData.CreateChild(assessor, DateTime.Today.AddMonths(-50)), EvalType.AlertnessAssessment);
            var service = new AlertnessAssessmentService();
            var questions = service.GetQuestions(assessor, evaluation.EvalId).Data;
            // The 20 questions fall into four dimensions of five items each, which is how 4 per
            // item becomes A = 20.
            Assert.Equal(20, questions.Count);

            // A 4, B 2, C 1, D 3 on every item: A = 20, B = 10, C = 5, D = 15 (over 30 months:
            // 11 borderline, 17 abnormal; combined 24 borderline, 33 abnormal).
            var score = new Dictionary<string, int> { { "A", 4 }, { "B", 2 }, { "C", 1 }, { "D", 3 } };
            // Each answer's value is looked up by its question's DimensionCode, so every item in a
            // dimension gets the same score.
            var answers = questions.Select(q => new AlertnessAnswerItem { QuestionId = q.Id, QuestionCode = q.QuestionCode, AnswerValue = score[q.DimensionCode] }).ToList();
            Assert.True(service.SaveDraft(assessor, evaluation.EvalId, answers.Take(5).ToList(), "WINFORM").Success);
            // The comparison sorts "id:value" pairs, so it checks that the five values round-trip
            // without depending on read order.
            Assert.Equal(answers.Take(5).Select(a => a.QuestionId + ":" + a.AnswerValue).OrderBy(x => x),
                service.GetAnswers(assessor, evaluation.EvalId).Data.Select(a => a.QuestionId + ":" + a.AnswerValue).OrderBy(x => x));
            Assert.Equal("DRAFT", EntryStatus(assessor, evaluation.EvalId));
            var unknown = new AlertnessAnswerItem { QuestionId = int.MaxValue, AnswerValue = 1 };
            // The third item has an id that matches no question, and the save throws a
            // SqlException out of the database call instead of returning a failed result.
            Assert.Throws<SqlException>(() => service.SaveDraft(assessor, evaluation.EvalId, answers.Take(2).Concat(new[] { unknown }).ToList(), "WINFORM"));
            // Still five answers after the failed save, so the earlier draft was not cleared.
            Assert.Equal(5, service.GetAnswers(assessor, evaluation.EvalId).Data.Count);

            // Skip(1) sends 19 answers, and Submit refuses anything short of all 20.
            Assert.Equal("20 道题必须全部作答。", service.Submit(assessor, evaluation.EvalId, answers.Skip(1).ToList(), "WINFORM").Message);
            var submitted = service.Submit(assessor, evaluation.EvalId, answers, "WINFORM");
            Assert.True(submitted.Success, submitted.Message);
            var result = service.GetResult(assessor, evaluation.EvalId).Data;
            Assert.Equal(new[] { 20, 10, 5, 15 }, new[] { result.ScoreA, result.ScoreB, result.ScoreC, result.ScoreD });
            Assert.Equal("A", result.DominantType);
            Assert.Contains("【类型诊断】异常：感觉寻求型", result.Conclusion);
            Assert.Contains("边缘：提示低警醒度边缘。", result.Conclusion);
            // B = 10 is under the borderline cut of 11 for this age, so the strategy line reads
            // borderline ("边缘") without an abnormal finding.
            Assert.Equal("边缘：行为策略不明确。", result.StrategyResult);
            Assert.Equal("SUBMITTED", EntryStatus(assessor, evaluation.EvalId));
            // A repeated submit on an already submitted evaluation still succeeds.
            Assert.True(service.Submit(assessor, evaluation.EvalId, answers, "WINFORM").Success);
            // AuthQuota is read through the super-admin view after both submits, so the expected 1
            // covers the first submit and the resubmit together.
            Assert.Equal(1, new OrganizationService().GetAll(TestData.SuperAdmin()).Single(o => o.OrgId == orgId).AuthQuota);

            AssertPdfNamesChild(service.ExportReport(assessor, evaluation.EvalId, TempPdf()), evaluation.ChildName);
        }

        [Fact]
        public void Regulation_DraftSubmitScoreResultAndPdf()
        {
            var assessor = TestData.CreateAssessor(TestData.CreateOrganization(2));
            // The child is born 50 months ago, which puts it in the over-42-months norm band.
            var evaluation = TestData.CreateEvaluation(assessor, TestData.CreateChild(assessor, DateTime.Today.AddMonths(-50)), EvalType.RegulationDisorderAssessment);
            Assert.Equal("UNSTARTED", EntryStatus(assessor, evaluation.EvalId));
            var service = new SensoryRegulationAssessmentService();
            var questions = service.GetQuestions(assessor, evaluation.EvalId).Data;
            // The 25 questions split into five types of five, giving totals of 4×5 = 20 for A1 and
            // 1×5 = 5 for A2.
            Assert.Equal(25, questions.Count);

            // Over 42 months: 11 borderline, 16 abnormal. A1 = 20, A2 = 5, B1 = 15, B2 = 10, C1 = 5.
            var score = new Dictionary<string, int> { { "A1", 4 }, { "A2", 1 }, { "B1", 3 }, { "B2", 2 }, { "C1", 1 } };
            var answers = questions.Select(q => new SensoryRegulationAnswerItem { QuestionId = q.QuestionId, QuestionCode = q.QuestionCode, AnswerValue = score[q.TypeCode] }).ToList();
            Assert.True(service.SaveDraft(assessor, evaluation.EvalId, answers.Take(3).ToList(), "WINFORM").Success);
            Assert.Equal(3, service.GetAnswers(assessor, evaluation.EvalId).Data.Count);
            Assert.Equal("DRAFT", EntryStatus(assessor, evaluation.EvalId));
            // A draft with an unknown item fails as a whole and keeps the saved answers.
            var unknown = new SensoryRegulationAnswerItem { QuestionId = int.MaxValue, AnswerValue = 1 };
            Assert.Throws<SqlException>(() => service.SaveDraft(assessor, evaluation.EvalId, answers.Take(2).Concat(new[] { unknown }).ToList(), "WINFORM"));
            Assert.Equal(3, service.GetAnswers(assessor, evaluation.EvalId).Data.Count);

            // A1 = 20 and B1 = 15 reach the band's cuts of 16 and 11, so the levels read abnormal
            // and borderline. A2, B2 and C1 (5, 10, 5) stay normal.
            Assert.True(service.Submit(assessor, evaluation.EvalId, answers, "WINFORM").Success);
            var result = service.GetResult(assessor, evaluation.EvalId).Data;
            Assert.Equal(new[] { 20, 5, 15, 10, 5 }, new[] { result.ScoreA1, result.ScoreA2, result.ScoreB1, result.ScoreB2, result.ScoreC1 });
            Assert.Equal(new[] { "异常", "正常", "边缘", "正常", "正常" }, new[] { result.LevelA1, result.LevelA2, result.LevelB1, result.LevelB2, result.LevelC1 });
            // A1 has the highest score, so it is the dominant type, and its abnormal level sets
            // the overall verdict.
            Assert.Equal("A1", result.DominantType);
            Assert.Equal("本次感觉调节评估主导类型为前庭觉敏感型，得分 20 分。总体判定为“异常”。", result.Conclusion);
            Assert.Equal("SUBMITTED", EntryStatus(assessor, evaluation.EvalId));

            AssertPdfNamesChild(service.ExportReport(assessor, evaluation.EvalId, TempPdf()), evaluation.ChildName);
        }

        [Fact]
        public void Discrimination_DraftSubmitScoreResultAndPdf()
        {
            var assessor = TestData.CreateAssessor(TestData.CreateOrganization(2));
            // At 50 months (4 years 2 months) the child falls in the 4-5 year band, with
            // borderline at 12 and abnormal at 17.
            var evaluation = TestData.CreateEvaluation(assessor, TestData.CreateChild(assessor, DateTime.Today.AddMonths(-50)), EvalType.DiscriminationDisorderAssessment);
            var service = new SensoryDiscriminationAssessmentService();
            var questions = service.GetQuestions(assessor, evaluation.EvalId).Data;
            Assert.Equal(15, questions.Count);

            // 4-5 years: 12 borderline, 17 abnormal. T = 4 each (20), V = 3 each (15), P = 1 each (5).
            var score = new Dictionary<char, int> { { 'T', 4 }, { 'V', 3 }, { 'P', 1 } };
            // Every answer is recorded with ObserveMode "V".
            var answers = questions.Select(q => new SensoryDiscriminationAnswerItem { QuestionId = q.QuestionId, ItemCode = q.ItemCode, ObserveMode = "V", AnswerValue = score[q.ItemCode[0]] }).ToList();
            Assert.True(service.SaveDraft(assessor, evaluation.EvalId, answers.Take(4).ToList(), "WINFORM").Success);
            Assert.Equal(4, service.GetAnswers(assessor, evaluation.EvalId).Data.Count);
            var unknown = new SensoryDiscriminationAnswerItem { QuestionId = int.MaxValue, ObserveMode = "V", AnswerValue = 1 };
            Assert.Throws<SqlException>(() => service.SaveDraft(assessor, evaluation.EvalId, answers.Take(2).Concat(new[] { unknown }).ToList(), "WINFORM"));
            Assert.Equal(4, service.GetAnswers(assessor, evaluation.EvalId).Data.Count);

            Assert.True(service.Submit(assessor, evaluation.EvalId, answers, "WINFORM").Success);
            var result = service.GetResult(assessor, evaluation.EvalId).Data;
            // T = 20 is at least 17 (abnormal), V = 15 is at least 12 (borderline), and P = 5 is
            // below 12 (normal).
            Assert.Equal(new[] { 20, 15, 5 }, new[] { result.ScoreTS, result.ScoreVS, result.ScorePS });
            Assert.Equal(new[] { "异常", "边缘", "正常" }, new[] { result.LevelTS, result.LevelVS, result.LevelPS });
            Assert.Equal("T1", result.HighRiskFlags);
            Assert.False(result.SddsFlag);
            // The conclusion opens with the overall abnormal verdict, followed by the
            // tactile-discrimination finding from T.
            Assert.StartsWith("总体判定为“异常”。【触觉区辨异常】", result.Conclusion);
            Assert.Equal("SUBMITTED", EntryStatus(assessor, evaluation.EvalId));

            AssertPdfNamesChild(service.ExportReport(assessor, evaluation.EvalId, TempPdf()), evaluation.ChildName);
        }

        /// <summary>
        /// Checks that the intervention items come from one template only, even when two active
        /// templates share a type and VersionNo.
        /// </summary>
        [Fact]
        public void AlertnessInterventionItems_ComeFromOneTemplateWhenVersionsTie()
        {
            // A unique DominantType keeps templates from other tests out of the lookup.
            string type = TestData.Unique("T");
            // Each item insert uses SCOPE_IDENTITY() from the template insert just before it, so
            // the statement order binds 甲 to the first template and 乙 to the second.
            SqlDbHelper.ExecuteNonQuery(@"INSERT INTO dbo.AlertnessInterventionTemplate(DominantType, VersionNo, IsActive) VALUES(@Type, 2, 1);
INSERT INTO dbo.AlertnessInterventionTemplateItem(TemplateId, SortNo, Content) VALUES(SCOPE_IDENTITY(), 1, N'甲');
INSERT INTO dbo.AlertnessInterventionTemplate(DominantType, VersionNo, IsActive) VALUES(@Type, 2, 1);
INSERT INTO dbo.AlertnessInterventionTemplateItem(TemplateId, SortNo, Content) VALUES(SCOPE_IDENTITY(), 1, N'乙');", new SqlParameter("@Type", type));

            // The larger TemplateId wins the tie.
            Assert.Equal(new[] { "乙" }, new AlertnessAssessmentRepository().GetInterventionTemplateItems(type).Select(i => i.Content));
        }

        /// <summary>
        /// Looks the evaluation up among the first 100 rows of the user's list. Single throws if it
        /// is missing or appears twice.
        /// </summary>
        private static string EntryStatus(CurrentUserContext user, long evalId)
        {
            return new EvaluationService().GetPagedList(user, null, 0, null, null, 1, 100, null, false).Items.Single(e => e.EvalId == evalId).EntryStatus;
        }

        /// <summary>
        /// Every call makes a new GUID-named folder, so exports from different tests never share a
        /// path.
        /// </summary>
        private static string TempPdf()
        {
            // The entry forms take the path from a save dialog, so its folder exists.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            return Path.Combine(folder, "report.pdf");
        }

        /// <summary>
        /// Fails the test if the export did not succeed, and includes the service message in the
        /// failure.
        /// </summary>
        private static void AssertPdfNamesChild(OperationResult<string> exported, string childName)
        {
            Assert.True(exported.Success, exported.Message);
            Assert.True(File.Exists(exported.Data));
            // pdftotext writes the extracted text to standard output when the target is "-". The
            // path is quoted in case the temp folder contains spaces.
            var start = new ProcessStartInfo("pdftotext", "\"" + exported.Data + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // leave the child process blocked.
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains(childName, text);
            }
            // The whole folder is removed recursively, but only after every assertion above has
            // passed.
            Directory.Delete(Path.GetDirectoryName(exported.Data), true);
        }
    }
}
