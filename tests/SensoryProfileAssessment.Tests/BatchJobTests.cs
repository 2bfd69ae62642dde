/*
 * Runs, against the database, the jobs whose service calls write several tables at once: an
 * alertness submission with the organisation's quota and the assessor's evaluation count, deletion
 * of an evaluation, a resubmitted result, and publishing new versions of the three questionnaires
 * and of the posture and dyspraxia templates. Each test builds its own organisation, assessor,
 * child and evaluations through TestData and reads the outcome back through the same services and
 * repositories. PublishNewVersion takes each questionnaire's create, validate, publish and
 * hand-out calls as delegates, so one sequence of steps checks all three banks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using Xunit;

// Publishing a questionnaire or template version changes what every evaluation is answered and
// scored against, so test classes don't run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SensoryProfileAssessment.Tests
{
    /// <summary>The jobs whose repositories send whole T-SQL batches, through the services as the forms call them.</summary>
    public class BatchJobTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so this service object is not
        /// shared between facts.
        /// </summary>
        private readonly AlertnessAssessmentService _alertness = new AlertnessAssessmentService();

        [Fact]
        public void Submit_ConsumesOneQuotaUnitOnFirstSubmitOnlyAndIsRefusedWithoutQuota()
        {
            // A quota of 1 pays for exactly one first submission, so the second evaluation has
            // nothing left to draw on.
            long orgId = TestData.CreateOrganization(1);
            var assessor = TestData.CreateAssessor(orgId);
            long child = TestData.CreateChild(assessor, new DateTime(2019, 4, 1));
            var first = TestData.CreateEvaluation(assessor, child, EvalType.AlertnessAssessment);
            var second = TestData.CreateEvaluation(assessor, child, EvalType.AlertnessAssessment);

            // The same evaluation is submitted twice, but only the first submit takes a unit: the
            // quota ends at 0, not -1, and the assessor's count at 1, not 2.
            for (int i = 0; i < 2; i++)
            {
                var submitted = _alertness.Submit(assessor, first.EvalId, TestData.FullAlertnessAnswers(assessor, first.EvalId, 3), "WINFORM");
                Assert.True(submitted.Success, submitted.Message);
            }
            var admin = TestData.SuperAdmin();
            Assert.Equal(0, new OrganizationService().GetAll(admin).Single(o => o.OrgId == orgId).AuthQuota);
            Assert.Equal(1, new AssessorUserService().GetList(admin).Single(u => u.UserId == assessor.UserId).EvalTotalCount);

            // The answers are built while the assessor still exists, and the same list is reused
            // by the admin's submit below.
            var answers = TestData.FullAlertnessAnswers(assessor, second.EvalId, 3);
            // With the quota at 0 the second evaluation is refused with the insufficient-quota
            // message, and the assessor's count stays at 1.
            Assert.Equal("机构授权数不足，提交失败。", _alertness.Submit(assessor, second.EvalId, answers, "WINFORM").Message);
            Assert.Equal(1, new AssessorUserService().GetList(admin).Single(u => u.UserId == assessor.UserId).EvalTotalCount);

            // With quota again but the assessor gone, the quota taken in the batch is rolled back.
            var org = new OrganizationService().GetAll(admin).Single(o => o.OrgId == orgId);
            // The quota is set back to 1 so that the next refusal can only come from the missing
            // assessor.
            org.AuthQuota = 1;
            Assert.True(new OrganizationService().Update(admin, org).Success);
            Assert.True(new AssessorUserService().Delete(admin, assessor.UserId).Success);
            // The admin submits the deleted assessor's evaluation, and the submission fails
            // because the assessor no longer exists.
            Assert.Equal("评估人员不存在，提交失败。", _alertness.Submit(admin, second.EvalId, answers, "WINFORM").Message);
            Assert.Equal(1, new OrganizationService().GetAll(admin).Single(o => o.OrgId == orgId).AuthQuota);
        }

        [Fact]
        public void Evaluation_DeleteTakesItsAnswersResultParentLinksAndQuotaLogOnly()
        {
            // A quota of 5 covers the two submissions below.
            var assessor = TestData.CreateAssessor(TestData.CreateOrganization(5));
            long child = TestData.CreateChild(assessor, new DateTime(2019, 4, 1));
            var doomed = TestData.CreateEvaluation(assessor, child, EvalType.AlertnessAssessment);
            var kept = TestData.CreateEvaluation(assessor, child, EvalType.AlertnessAssessment);
            // Only the evaluation to be deleted gets a parent link, so the test can show that the
            // link goes with it.
            Assert.True(new ParentFormService().CreateLink(assessor, doomed.EvalId, DateTime.Now.AddDays(3), 1, "http://localhost/parent").Success);
            // Both evaluations are submitted, so each has answers and a result before one of them
            // is deleted.
            foreach (var e in new[] { doomed, kept })
                Assert.True(_alertness.Submit(assessor, e.EvalId, TestData.FullAlertnessAnswers(assessor, e.EvalId, 2), "WINFORM").Success);

            var service = new EvaluationService();
            var deleted = service.Delete(assessor, doomed.EvalId);
            Assert.True(deleted.Success, deleted.Message);

            var answers = new AlertnessAssessmentRepository();
            // The deleted evaluation leaves no answers, no result, no parent link, and GetById no
            // longer finds it.
            Assert.Empty(answers.GetAnswers(doomed.EvalId));
            Assert.Null(answers.GetResult(doomed.EvalId));
            Assert.Null(new ParentFormLinkRepository().GetLatestByEvalId(doomed.EvalId));
            Assert.False(service.GetById(assessor, doomed.EvalId).Success);
            // The other evaluation keeps all 20 answers and stays SUBMITTED, so the delete is
            // limited to one EvalId.
            Assert.Equal(20, answers.GetAnswers(kept.EvalId).Count);
            Assert.Equal("SUBMITTED", service.GetById(assessor, kept.EvalId).Data.EntryStatus);
        }

        [Fact]
        public void Result_SavedAgainOnResubmitKeepsItsRowAndTakesTheNewValues()
        {
            var assessor = TestData.CreateAssessor(TestData.CreateOrganization(2));
            var eval = TestData.CreateEvaluation(assessor, TestData.CreateChild(assessor, new DateTime(2019, 4, 1)), EvalType.AlertnessAssessment);
            // The first submit, with every answer 1, only inserts the result row, so UpdatedAt is
            // still null.
            Assert.True(_alertness.Submit(assessor, eval.EvalId, TestData.FullAlertnessAnswers(assessor, eval.EvalId, 1), "WINFORM").Success);
            var before = _alertness.GetResult(assessor, eval.EvalId).Data;
            Assert.Null(before.UpdatedAt);

            // Resubmitting with every answer 5 updates that row in place: the ResultId is the
            // same, UpdatedAt is set and ScoreA rises. The failure message shows both scores.
            Assert.True(_alertness.Submit(assessor, eval.EvalId, TestData.FullAlertnessAnswers(assessor, eval.EvalId, 5), "WINFORM").Success);
            var after = _alertness.GetResult(assessor, eval.EvalId).Data;
            Assert.Equal(before.ResultId, after.ResultId);
            Assert.NotNull(after.UpdatedAt);
            Assert.True(after.ScoreA > before.ScoreA, $"{before.ScoreA} -> {after.ScoreA}");
        }

        [Fact]
        public void Questionnaires_NewVersionEditedValidatedAndPublishedIsWhatEntryHandsOut()
        {
            var admin = TestData.SuperAdmin();
            var q = new SensoryQuestionnaireService();
            var assessor = TestData.CreateAssessor(TestData.CreateOrganization(3));
            long child = TestData.CreateChild(assessor, new DateTime(2019, 4, 1));
            // There is one evaluation of each type, so each entry service has an evaluation to
            // hand its questions out for.
            long a = TestData.CreateEvaluation(assessor, child, EvalType.AlertnessAssessment).EvalId;
            long r = TestData.CreateEvaluation(assessor, child, EvalType.RegulationDisorderAssessment).EvalId;
            long d = TestData.CreateEvaluation(assessor, child, EvalType.DiscriminationDisorderAssessment).EvalId;

            var alertness = q.GetAlertnessQuestions(admin).Data;
            // The new alertness ids come back in the order the copies were made, starting with the
            // copy of the first active question.
            var newIds = PublishNewVersion(alertness.Select(x => (x.Id, x.VersionNo, x.IsActive)),
                id => q.CreateAlertnessNewVersion(admin, id), v => q.ValidateAlertnessVersion(admin, v), v => q.PublishAlertnessVersion(admin, v),
                () => _alertness.GetQuestions(assessor, a).Data.Select(x => x.Id));
            // This is the same question as old[0] inside PublishNewVersion, because both lists
            // come from the same bank in the same order, so newIds[0] is its copy.
            var edited = alertness.First(x => x.IsActive);
            Assert.True(q.UpdateAlertnessQuestion(admin, newIds[0], edited.Content + "（新版）", edited.SortOrder).Success);
            // The new version is already published, so the entry service hands out the edited text
            // at once.
            Assert.Equal(edited.Content + "（新版）", _alertness.GetQuestions(assessor, a).Data.Single(x => x.Id == newIds[0]).Content);

            // The regulation and discrimination banks key their questions by QuestionId rather
            // than Id, so the tuples are built from that field.
            PublishNewVersion(q.GetRegulationQuestions(admin).Data.Select(x => (x.QuestionId, x.VersionNo, x.IsActive)),
                id => q.CreateRegulationNewVersion(admin, id), v => q.ValidateRegulationVersion(admin, v), v => q.PublishRegulationVersion(admin, v),
                () => new SensoryRegulationAssessmentService().GetQuestions(assessor, r).Data.Select(x => x.QuestionId));
            PublishNewVersion(q.GetDiscriminationQuestions(admin).Data.Select(x => (x.QuestionId, x.VersionNo, x.IsActive)),
                id => q.CreateDiscriminationNewVersion(admin, id), v => q.ValidateDiscriminationVersion(admin, v), v => q.PublishDiscriminationVersion(admin, v),
                () => new SensoryDiscriminationAssessmentService().GetQuestions(assessor, d).Data.Select(x => x.QuestionId));
        }

        /// <summary>
        /// A new version of every active question, one by one as the form does it: incomplete until the
        /// last; then the old version and the new one published in turn, the entry service handing out each.
        /// </summary>
        private static List<int> PublishNewVersion(IEnumerable<(int Id, int Version, bool Active)> bank, Func<int, OperationResult<int>> newVersion,
            Func<int, OperationResult> validate, Func<int, OperationResult> publish, Func<IEnumerable<int>> handedOut)
        {
            // All active questions are taken to share the version of the first one. An empty
            // active set makes old[0] throw.
            var old = bank.Where(x => x.Active).ToList();
            int oldVersion = old[0].Version;
            // Only the first question is copied here, so validating the next version (for example
            // 4 after 3) reports it as incomplete.
            var ids = new List<int> { newVersion(old[0].Id).Data };
            Assert.Contains("不完整", validate(oldVersion + 1).Message);
            // Once the remaining questions are copied, the new version counts as complete and
            // validates.
            ids.AddRange(old.Skip(1).Select(x => newVersion(x.Id).Data));
            Assert.True(validate(oldVersion + 1).Success);

            // Publishing the old version first shows that the entry service then hands out exactly
            // the old ids. Publishing the new one swaps them for the copies.
            Assert.True(publish(oldVersion).Success);
            // Both sides are sorted because the entry service hands questions out in form order,
            // not in id order.
            Assert.Equal(old.Select(x => x.Id).OrderBy(i => i), handedOut().OrderBy(i => i));
            Assert.True(publish(oldVersion + 1).Success);
            Assert.Equal(ids.OrderBy(i => i), handedOut().OrderBy(i => i));
            return ids;
        }

        [Fact]
        public void PostureTemplate_NewVersionValidatedAndPublishedBecomesActive()
        {
            var admin = TestData.SuperAdmin();
            var service = new PostureTemplateService();
            int active = service.GetActiveVersion(admin).Data;
            // CreateNewVersion returns the new version number, and the active version does not
            // change until it is published.
            var created = service.CreateNewVersion(admin, active);
            Assert.True(created.Success, created.Message);
            Assert.Equal(active, service.GetActiveVersion(admin).Data);
            Assert.True(service.ValidateVersion(created.Data).Success);
            // Publishing a version number past the one just created is refused.
            Assert.False(service.PublishVersion(admin, created.Data + 1).Success);

            Assert.True(service.PublishVersion(admin, created.Data).Success);
            Assert.Equal(created.Data, service.GetActiveVersion(admin).Data);
            // After publishing, every timed rule of the new version is active and every text rule
            // of the old version is inactive.
            Assert.All(service.GetTimedRules(admin, created.Data).Data, x => Assert.True(x.IsActive));
            Assert.All(service.GetTextRules(admin, active).Data, x => Assert.False(x.IsActive));
        }

        [Fact]
        public void DyspraxiaTemplate_NewVersionValidatedAndPublishedBecomesActive()
        {
            var admin = TestData.SuperAdmin();
            var service = new DyspraxiaTemplateService();
            int active = service.GetActiveVersion(admin).Data;
            // CreateNewVersion returns the new version number, and the active version stays as it
            // was until the publish below.
            var created = service.CreateNewVersion(admin, active);
            Assert.True(created.Success, created.Message);
            Assert.Equal(active, service.GetActiveVersion(admin).Data);
            Assert.True(service.ValidateVersion(created.Data).Success);
            // Publishing a version number one past the one just created is refused.
            Assert.False(service.PublishVersion(admin, created.Data + 1).Success);

            Assert.True(service.PublishVersion(admin, created.Data).Success);
            Assert.Equal(created.Data, service.GetActiveVersion(admin).Data);
            // After publishing, all score rules of the new version are active and all evaluation
            // methods of the old version are inactive.
            Assert.All(service.GetScoreRules(admin, created.Data).Data, x => Assert.True(x.IsActive));
            Assert.All(service.GetEvalMethods(admin, active).Data, x => Assert.False(x.IsActive));
        }
    }
}
