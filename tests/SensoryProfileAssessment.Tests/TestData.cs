using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using Xunit;

namespace SensoryProfileAssessment.Tests
{
    /// <summary>
    /// Signs in and creates the rows a test needs through the services, on the SQL Server stand-in
    /// that tests/run.sh starts with the seed data. Every name and mobile is new, so tests don't
    /// meet each other's rows.
    /// </summary>
    internal static class TestData
    {
        public const string Password = "Passw0rd!";
        private static int _counter = Environment.TickCount & 0xFFFF;

        public static string Unique(string prefix)
        {
            return prefix + Interlocked.Increment(ref _counter);
        }

        public static string UniqueMobile()
        {
            return "139" + Interlocked.Increment(ref _counter).ToString("D8");
        }

        public static CurrentUserContext SignIn(string mobile, string password)
        {
            var result = new AuthService().Login(mobile, password);
            Assert.True(result.Success, result.Message);
            return result.Data;
        }

        public static CurrentUserContext SuperAdmin()
        {
            return SignIn("13800000000", "Admin@2026");
        }

        public static long CreateOrganization(int quota)
        {
            var result = new OrganizationService().Create(SuperAdmin(), new Organization { OrgName = Unique("测试机构"), AuthQuota = quota });
            Assert.True(result.Success, result.Message);
            return result.Data;
        }

        /// <summary>An assessor (or, given the role, an admin) of the organisation with every permission, signed in.</summary>
        public static CurrentUserContext CreateAssessor(long orgId, UserRole role = UserRole.Assessor)
        {
            string mobile = UniqueMobile();
            var result = new AssessorUserService().Create(SuperAdmin(), new AssessorUser
            {
                OrgId = orgId, RealName = Unique("评估员"), Mobile = mobile, RoleCode = role,
                CanCreateEval = true, CanEditEval = true, CanDeleteEval = true, CanViewResult = true, CanExportReport = true, CanCreateParentLink = true
            }, Password);
            Assert.True(result.Success, result.Message);
            return SignIn(mobile, Password);
        }

        public static long CreateChild(CurrentUserContext user, DateTime birthDate)
        {
            var result = new ChildProfileService().Create(user, new ChildProfile
            {
                ChildName = Unique("儿童"), Gender = Gender.Female, BirthDate = birthDate, CategoryCode = ChildCategory.Autism, IsInTraining = true
            });
            Assert.True(result.Success, result.Message);
            return result.Data;
        }

        public static EvaluationRecord CreateEvaluation(CurrentUserContext user, long childId, EvalType type)
        {
            var service = new EvaluationService();
            var created = service.Create(user, new EvaluationRecord { ChildId = childId, EvalType = type, EvalTime = DateTime.Now });
            Assert.True(created.Success, created.Message);
            return service.GetById(user, created.Data).Data;
        }

        /// <summary>An answer to every alertness question the entry service hands out for the evaluation, all with one value (1-5).</summary>
        public static System.Collections.Generic.List<AlertnessAnswerItem> FullAlertnessAnswers(CurrentUserContext user, long evalId, int value)
        {
            var questions = new AlertnessAssessmentService().GetQuestions(user, evalId);
            Assert.True(questions.Success, questions.Message);
            return questions.Data.ConvertAll(q => new AlertnessAnswerItem { QuestionId = q.Id, QuestionCode = q.QuestionCode, AnswerValue = value });
        }

        /// <summary>Runs the action and closes every message box that it opens over the form; returns their captions.</summary>
        public static System.Collections.Generic.List<string> ClosingMessageBoxes(Form owner, Action action)
        {
            var captions = new System.Collections.Generic.List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != owner).ToList())
                    {
                        captions.Add(box.Text);
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
            return captions;
        }

        /// <summary>Every control inside the parent, at any depth.</summary>
        public static System.Collections.Generic.IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in AllControls(child))
                    yield return grandChild;
            }
        }

        /// <summary>The text of a PDF file, by poppler's pdftotext.</summary>
        public static string PdfText(string pdfPath)
        {
            var start = new System.Diagnostics.ProcessStartInfo("pdftotext", "\"" + pdfPath + "\" -")
            {
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            using (var process = System.Diagnostics.Process.Start(start))
            {
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return text;
            }
        }
    }
}
