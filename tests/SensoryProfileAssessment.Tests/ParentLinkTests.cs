/*
 * Drives a parent link from both ends: the staff calls that create, replace, close, reactivate and
 * reopen it, and the parent calls that validate the token, track visits, save drafts and submit.
 * Each test makes a fresh alertness evaluation for a six-year-old child through
 * NewAlertnessEvaluation. The CreateLink helper opens a link that expires in seven days, allows
 * two submissions and is built on a fixed base URL. Tokens go from the staff side to the parent
 * side, and the results are read back through GetLatestLink, GetActiveLink and the alertness
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using Xunit;

namespace SensoryProfileAssessment.Tests
{
    /// <summary>
    /// The parent link of an alertness evaluation through ParentFormService: the staff side as the
    /// parent link screen calls it, and the parent side by the link's token.
    /// </summary>
    public class ParentLinkTests
    {
        /// <summary>
        /// The link's Url is checked against this base followed by ParentForm.aspx?token=.
        /// </summary>
        private const string BaseUrl = "http://127.0.0.1:8080/";
        private readonly ParentFormService _service = new ParentFormService();

        private static EvaluationRecord NewAlertnessEvaluation(out CurrentUserContext user)
        {
            user = TestData.CreateAssessor(TestData.CreateOrganization(5));
            return TestData.CreateEvaluation(user, TestData.CreateChild(user, DateTime.Today.AddYears(-6)), EvalType.AlertnessAssessment);
        }

        private ParentLinkCreateResult CreateLink(CurrentUserContext user, long evalId)
        {
            // The link expires seven days from now and allows at most two submissions.
            var created = _service.CreateLink(user, evalId, DateTime.Now.AddDays(7), 2, BaseUrl);
            Assert.True(created.Success, created.Message);
            return created.Data;
        }

        private Dictionary<int, int> FullAnswers(long evalId)
        {
            // Every question the parent side hands out is answered with a value kept within 1-5 by
            // 1 + Id % 5; for example Id 7 gives 3 and Id 10 gives 1.
            return _service.GetAlertnessQuestions(evalId).ToDictionary(q => q.Id, q => 1 + q.Id % 5);
        }

        [Fact]
        public void CreateLink_UrlFromBaseAndTokenQrAddressFromSetting()
        {
            var eval = NewAlertnessEvaluation(out var user);
            // A link whose expiry is already past is refused.
            Assert.False(_service.CreateLink(user, eval.EvalId, DateTime.Now.AddMinutes(-1), 2, BaseUrl).Success);

            var link = CreateLink(user, eval.EvalId);
            Assert.Equal("http://127.0.0.1:8080/ParentForm.aspx?token=" + link.Token, link.Url);
            // The QR address is not built from BaseUrl: its port differs, and the link Url goes in
            // escaped by Uri.EscapeDataString as the data parameter.
            Assert.Equal("http://127.0.0.1:18090/v1/create-qr-code/?size=320x320&data=" + Uri.EscapeDataString(link.Url), link.QrCodeUrl);
            Assert.Equal(link.Url, _service.GetActiveLink(user, eval.EvalId, BaseUrl).Data.Url);

            // A second link replaces the first: it becomes the active link, and the old token no
            // longer validates.
            var next = CreateLink(user, eval.EvalId);
            Assert.Equal(next.LinkId, _service.GetActiveLink(user, eval.EvalId, BaseUrl).Data.LinkId);
            Assert.False(_service.ValidateLink(link.Token).Success);
        }

        [Fact]
        public void CloseThenReactivate_KeepsTheTokenWithNewExpiry()
        {
            var eval = NewAlertnessEvaluation(out var user);
            var link = CreateLink(user, eval.EvalId);
            Assert.True(_service.CloseActiveLink(user, eval.EvalId).Success);
            // Once the link is closed there is no active link left, so a second close fails. The
            // latest link can still be read, marked inactive.
            Assert.False(_service.CloseActiveLink(user, eval.EvalId).Success);
            Assert.False(_service.GetLatestLink(user, eval.EvalId, BaseUrl).Data.IsActive);

            // Passing 0 for both values gives the default seven-day expiry and one submission, and
            // the same token becomes active again.
            var reactivated = _service.ReactivateLatestLink(user, eval.EvalId, 0, 0, BaseUrl);
            Assert.True(reactivated.Success, reactivated.Message);
            Assert.Equal(link.Token, reactivated.Data.Token);
            Assert.True(reactivated.Data.IsActive);
            Assert.Equal(1, reactivated.Data.MaxSubmitCount);
            // The window of a tenth of a day on each side absorbs the time between the call and
            // the check.
            Assert.InRange(reactivated.Data.ExpireAt, DateTime.Now.AddDays(6.9), DateTime.Now.AddDays(7.1));
            Assert.True(_service.ValidateLink(link.Token).Success);
        }

        [Fact]
        public void ParentSide_ValidateCountDraftAndSubmitOnce()
        {
            var eval = NewAlertnessEvaluation(out var user);
            string token = CreateLink(user, eval.EvalId).Token;

            // The padded token still validates, so surrounding spaces are ignored. Nothing has
            // been submitted yet, so both allowed submissions remain.
            var valid = _service.ValidateLink(" " + token + " ");
            Assert.True(valid.Success, valid.Message);
            Assert.Equal(eval.EvalId, valid.Data.EvalId);
            Assert.Equal(2, valid.Data.RemainingSubmitCount);
            Assert.True(_service.TrackAccess(token, "10.0.0.9").Success);
            var tracked = _service.GetLatestLink(user, eval.EvalId, BaseUrl).Data;
            Assert.Equal(1, tracked.AccessCount);
            Assert.Equal("10.0.0.9", tracked.LastAccessIp);

            var questions = _service.GetAlertnessQuestions(eval.EvalId);
            // The draft holds three valid answers, a value of 9 outside 1-5 and a question id of
            // -1. Saving succeeds but stores only the three valid answers, and the incomplete
            // draft cannot be submitted.
            var draft = questions.Take(3).ToDictionary(q => q.Id, q => 4);
            draft[questions[3].Id] = 9;
            draft[-1] = 3;
            Assert.True(_service.SaveDraftAnswers(token, draft).Success);
            Assert.Equal(3, _service.GetExistingAnswerMapForParent(eval.EvalId, EvalType.AlertnessAssessment).Count);
            Assert.False(_service.SubmitAnswers(token, draft).Success);

            var submitted = _service.SubmitAnswers(token, FullAnswers(eval.EvalId));
            Assert.True(submitted.Success, submitted.Message);
            Assert.True(new AlertnessAssessmentService().GetResult(user, eval.EvalId).Success);
            Assert.Equal(1, _service.GetLatestLink(user, eval.EvalId, BaseUrl).Data.SubmittedCount);
            // The link allows two submissions, yet the second submit is refused with the locked
            // code once the form has been submitted.
            Assert.Contains("PARENT_FORM_LOCKED_BY_WEB", _service.SubmitAnswers(token, FullAnswers(eval.EvalId)).Message);
        }

        [Fact]
        public void ReopenForParent_SubmittedEvaluationTakesANewLinkWithItsAnswers()
        {
            var eval = NewAlertnessEvaluation(out var user);
            string token = CreateLink(user, eval.EvalId).Token;
            Assert.True(_service.SubmitAnswers(token, FullAnswers(eval.EvalId)).Success);
            // After the parent's submission, creating another link is refused with the
            // already-submitted code.
            Assert.Contains("PARENT_FORM_ALREADY_SUBMITTED", _service.CreateLink(user, eval.EvalId, DateTime.Now.AddDays(7), 2, BaseUrl).Message);

            // Reopening removes the result but keeps all 20 answers, and a new link can then save
            // a draft again.
            Assert.True(_service.ReopenForParent(user, eval.EvalId).Success);
            Assert.False(new AlertnessAssessmentService().GetResult(user, eval.EvalId).Success);
            Assert.Equal(20, _service.GetExistingAnswerMapForParent(eval.EvalId, EvalType.AlertnessAssessment).Count);
            Assert.True(_service.SaveDraftAnswers(CreateLink(user, eval.EvalId).Token, FullAnswers(eval.EvalId)).Success);
        }

        [Fact]
        public void ValidateLink_ErrorCodesForUnknownClosedAndExpired()
        {
            var eval = NewAlertnessEvaluation(out var user);
            var link = CreateLink(user, eval.EvalId);
            // A random token that matches no link gives the invalid code, which ExtractErrorCode
            // reads out of the message.
            Assert.Equal("PARENT_LINK_INVALID", ParentFormService.ExtractErrorCode(_service.ValidateLink(Guid.NewGuid().ToString("N")).Message));

            Assert.True(_service.CloseActiveLink(user, eval.EvalId).Success);
            var closed = _service.ValidateLink(link.Token);
            Assert.Equal("PARENT_LINK_DISABLED", ParentFormService.ExtractErrorCode(closed.Message));
            // Tracking a visit on a closed link fails, here with no IP given.
            Assert.False(_service.TrackAccess(link.Token, null).Success);

            // The repository is called directly because the service refuses an expiry in the past,
            // as the first link test shows.
            new ParentFormLinkRepository().Reactivate(link.LinkId, DateTime.Now.AddMinutes(-1), 2);
            var expired = _service.ValidateLink(link.Token);
            Assert.Equal("PARENT_LINK_EXPIRED", ParentFormService.ExtractErrorCode(expired.Message));
            // Submitting on the expired link is checked only for a message with no '|' character
            // in it.
            Assert.DoesNotContain("|", _service.SubmitAnswers(link.Token, FullAnswers(eval.EvalId)).Message);
        }
    }
}
