/*
 * Exercises the account services end to end: sign-in with countdown and lockout, organisation
 * create, edit and delete with quota checks, assessor management with a refused cross-organisation
 * edit, child profiles with paging and ownership, and the preconditions for creating an
 * evaluation. Each test builds its own organisation, users and children through the TestData
 * helpers with unique names and mobiles, so no test depends on another's rows. The assessor test
 * also drives AssessorUserManagementForm, which reads AppSession.CurrentUser, so that user is set
 * before the form is constructed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using SensoryProfileAssessment.WinForm.Forms;
using SensoryProfileAssessment.WinForm.Session;
using Xunit;

namespace SensoryProfileAssessment.Tests
{
    /// <summary>Sign-in, organisations, assessors and children through the services, on the stand-in.</summary>
    public class AccountTests
    {
        [Fact]
        public void SignIn_SeededSuperAdministrator()
        {
            var admin = TestData.SuperAdmin();
            Assert.True(admin.IsSuperAdmin);
            // A password of a single space fails sign-in; only Success is checked, so the reason
            // given is not pinned down.
            Assert.True(new AuthService().Login("13800000000", " ").Success == false);
            // A mobile with no account gets the account-does-not-exist message rather than a
            // password error.
            Assert.Contains("账号不存在", new AuthService().Login("13000000000", "whatever1").Message);
        }

        [Fact]
        public void SignIn_WrongPasswordsCountDownThenLockUntilUnlocked()
        {
            long orgId = TestData.CreateOrganization(5);
            var assessor = TestData.CreateAssessor(orgId);
            var auth = new AuthService();

            // The first wrong password leaves four tries. That allows five failures in all: this
            // one, the three in the loop, and the fifth on the next line, which reports the
            // 30-minute lock.
            Assert.Contains("还可尝试 4 次", auth.Login(assessor.Mobile, "wrong-pass").Message);
            for (int i = 0; i < 3; i++) auth.Login(assessor.Mobile, "wrong-pass");
            Assert.Contains("锁定 30 分钟", auth.Login(assessor.Mobile, "wrong-pass").Message);
            // Once locked, even the correct password is refused with the locked message, so the
            // lock outranks a right password.
            Assert.Contains("被锁定", auth.Login(assessor.Mobile, TestData.Password).Message);

            // The Unlock call goes through a different service from the AuthService above, yet the
            // same auth instance then signs in, so the lock is not held inside that instance.
            Assert.True(new AssessorUserService().Unlock(TestData.SuperAdmin(), assessor.UserId).Success);
            Assert.True(auth.Login(assessor.Mobile, TestData.Password).Success);
        }

        [Fact]
        public void Organization_CreateEditDeleteWithUniqueNameAndQuota()
        {
            var admin = TestData.SuperAdmin();
            var service = new OrganizationService();
            string name = TestData.Unique("机构");
            var created = service.Create(admin, new Organization { OrgName = name, AuthQuota = 3 });
            Assert.True(created.Success, created.Message);
            // The same name padded with spaces must be refused, so the test relies on names being
            // compared after trimming.
            Assert.False(service.Create(admin, new Organization { OrgName = " " + name + " " }).Success);
            // A fresh unique name with a negative quota is refused, so the quota check stands on
            // its own.
            Assert.False(service.Create(admin, new Organization { OrgName = TestData.Unique("机构"), AuthQuota = -1 }).Success);

            // Create returns the new OrgId in Data, which is used to pick the row back out of
            // GetAll.
            var org = service.GetAll(admin).Single(o => o.OrgId == created.Data);
            Assert.Equal(RecordStatus.Enabled, org.Status);
            org.AuthQuota = 10;
            Assert.True(service.Update(admin, org).Success);
            Assert.Equal(10, service.GetAll(admin).Single(o => o.OrgId == created.Data).AuthQuota);

            // The assessor belongs to the new organisation. It may not create organisations, and
            // Delete still succeeds with this assessor attached.
            var assessor = TestData.CreateAssessor(created.Data);
            Assert.False(service.Create(assessor, new Organization { OrgName = TestData.Unique("机构") }).Success);
            Assert.True(service.Delete(admin, created.Data).Success);
        }

        [Fact]
        public void Assessor_CreateEditResetPasswordDelete()
        {
            var admin = TestData.SuperAdmin();
            var service = new AssessorUserService();
            long orgId = TestData.CreateOrganization(5);
            var assessor = TestData.CreateAssessor(orgId);

            // A second user with an existing mobile is refused with exactly this message, even in
            // the same organisation.
            var duplicate = service.Create(admin, new AssessorUser { OrgId = orgId, RealName = "重复", Mobile = assessor.Mobile, RoleCode = UserRole.Assessor }, TestData.Password);
            Assert.Equal("手机号已存在。", duplicate.Message);
            // A five-character password is refused, with RoleCode left at its default.
            Assert.False(service.Create(admin, new AssessorUser { OrgId = orgId, RealName = "短密码", Mobile = TestData.UniqueMobile() }, "short").Success);

            var stored = service.GetList(admin).Single(u => u.UserId == assessor.UserId);
            stored.RealName = "改名评估员";
            stored.CanDeleteEval = false;
            Assert.True(service.Update(admin, stored).Success);
            // A fresh sign-in returns the stored flag, so the edit reaches the session on the next
            // login and not before.
            Assert.False(TestData.SignIn(assessor.Mobile, TestData.Password).CanDeleteEval);

            // An org admin cannot take over another organization's user by sending its id.
            var orgAdmin = TestData.CreateAssessor(orgId, UserRole.OrgAdmin);
            var other = TestData.CreateAssessor(TestData.CreateOrganization(1));
            var foreign = service.GetList(admin).Single(u => u.UserId == other.UserId);
            foreign.OrgId = orgId;
            Assert.False(service.Update(orgAdmin, foreign).Success);
            // The stored OrgId is re-read and must still be the other organisation's, so the
            // refused update wrote nothing.
            Assert.Equal(other.OrgId, service.GetList(admin).Single(u => u.UserId == other.UserId).OrgId);

            // An org admin who clicks his own row and presses 保存 gets the service's refusal.
            AppSession.CurrentUser = orgAdmin;
            using (var form = new AssessorUserManagementForm())
            {
                form.Show();
                var controls = TestData.AllControls(form).ToList();
                var grid = controls.OfType<DataGridView>().Single();
                // The row is found by its bound UserId because grid order is not fixed.
                int row = grid.Rows.Cast<DataGridViewRow>().Single(r => ((AssessorUser)r.DataBoundItem).UserId == orgAdmin.UserId).Index;
                // OnCellClick is protected, so reflection raises the same handler a user's click
                // on column 0 would.
                typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, row) });
                // The result is compared with a single 错误 entry, so pressing 保存 must show exactly
                // one error box and nothing else.
                Assert.Equal(new[] { "错误" }, TestData.ClosingMessageBoxes(form, controls.OfType<Button>().Single(b => b.Text == "保存").PerformClick));
            }

            Assert.True(service.ResetPassword(admin, assessor.UserId, "NewPass#2026").Success);
            // After the reset, the old password no longer signs in.
            Assert.False(new AuthService().Login(assessor.Mobile, TestData.Password).Success);
            // An assessor cannot delete the super administrator.
            Assert.False(service.Delete(assessor, admin.UserId).Success);
            Assert.True(service.Delete(admin, assessor.UserId).Success);
            // A deleted assessor no longer appears in the administrator's list.
            Assert.DoesNotContain(service.GetList(admin), u => u.UserId == assessor.UserId);
        }

        [Fact]
        public void Child_CreateEditPagedSearchDelete()
        {
            long orgId = TestData.CreateOrganization(5);
            var assessor = TestData.CreateAssessor(orgId);
            var service = new ChildProfileService();
            // Three children are created; only the first id is kept, for the edit and delete
            // below.
            long first = TestData.CreateChild(assessor, new DateTime(2020, 3, 1));
            TestData.CreateChild(assessor, new DateTime(2019, 5, 1));
            TestData.CreateChild(assessor, new DateTime(2021, 7, 1));

            // Page 2 with page size 2 over three matches leaves one item, while TotalCount still
            // counts all three.
            var page = service.GetPagedList(assessor, null, -1, 2, 2, "ChildName", true);
            Assert.Equal(3, page.TotalCount);
            Assert.Single(page.Items);
            // Every child listed for the assessor belongs to the assessor's organisation.
            Assert.All(service.GetList(assessor), c => Assert.Equal(orgId, c.OrgId));

            var child = service.GetList(assessor).Single(c => c.ChildId == first);
            child.ChildName = TestData.Unique("改名儿童");
            child.CategoryCode = ChildCategory.SensoryDisorder;
            Assert.True(service.Update(assessor, child).Success);
            // Searching by the new unique name must return exactly one child, carrying the changed
            // category.
            var found = service.GetPagedList(assessor, child.ChildName, -1, 1, 20, null, false);
            Assert.Equal(ChildCategory.SensoryDisorder, found.Items.Single().CategoryCode);

            var stranger = TestData.CreateAssessor(TestData.CreateOrganization(1));
            // An assessor from another organisation cannot delete the child. The owner can, after
            // which the total drops from 3 to 2.
            Assert.False(service.Delete(stranger, first).Success);
            Assert.True(service.Delete(assessor, first).Success);
            Assert.Equal(2, service.GetPagedList(assessor, null, -1, 1, 20, null, false).TotalCount);
        }

        [Fact]
        public void Evaluation_CreateNeedsQuotaAndAgeForPosture()
        {
            long orgId = TestData.CreateOrganization(1);
            var assessor = TestData.CreateAssessor(orgId);
            // Thirty months old is under three years, which is allowed for the alertness
            // assessment but not for posture.
            long toddler = TestData.CreateChild(assessor, DateTime.Today.AddMonths(-30));
            var evaluation = TestData.CreateEvaluation(assessor, toddler, EvalType.AlertnessAssessment);
            // A new evaluation starts UNSTARTED and is assigned to the assessor who created it.
            Assert.Equal("UNSTARTED", evaluation.EntryStatus);
            Assert.Equal(assessor.UserId, evaluation.AssessorUserId);

            var posture = new EvaluationService().Create(assessor, new EvaluationRecord { ChildId = toddler, EvalType = EvalType.PostureDisorderAssessment });
            Assert.Contains("年龄满3周岁", posture.Message);

            // The organisation has quota 0, and the child's birth date makes age no obstacle, so
            // the insufficient-authorisation message is the only refusal left.
            var noQuota = TestData.CreateAssessor(TestData.CreateOrganization(0));
            long child = TestData.CreateChild(noQuota, new DateTime(2019, 1, 1));
            Assert.Contains("授权数不足", new EvaluationService().Create(noQuota, new EvaluationRecord { ChildId = child, EvalType = EvalType.AlertnessAssessment }).Message);
        }
    }
}
