/*
 * Checks static rules that need no database: the ENC(...) wrapping of connection strings, version
 * comparison, the password length rule and salted hashing, and the fixed question orders of the
 * three questionnaires. Each order policy takes a question list and a number, and returns a new
 * ordering numbered 1..n in SortOrder. When the list is incomplete, it falls back to another
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;
using Xunit;

namespace SensoryProfileAssessment.Tests
{
    /// <summary>Rules that run without a database.</summary>
    public class RulesTests
    {
        [Fact]
        public void ConnectionString_EncRoundTripAndErrors()
        {
            const string plain = "Data Source=db;Initial Catalog=x;User ID=a;Password=b";
            string encrypted = SqlDbHelper.EncryptConnectionString(plain);
            // EncryptConnectionString wraps its output in an ENC( prefix.
            Assert.StartsWith("ENC(", encrypted);
            // The prefix is matched without regard to case, and a string without the prefix is
            // returned unchanged.
            Assert.Equal(plain, SqlDbHelper.DecryptConnectionString("enc(" + encrypted.Substring(4)));
            Assert.Equal(plain, SqlDbHelper.DecryptConnectionString(plain));
            // A wrapped value that cannot be decrypted throws InvalidOperationException. When the
            // text is not valid Base64, the exception carries an inner exception.
            Assert.Throws<InvalidOperationException>(() => SqlDbHelper.DecryptConnectionString("ENC(QUJD"));
            var bad = Assert.Throws<InvalidOperationException>(() => SqlDbHelper.DecryptConnectionString("ENC(not base64!)"));
            Assert.NotNull(bad.InnerException);
            // Input that is only whitespace cannot be encrypted.
            Assert.Throws<ArgumentException>(() => SqlDbHelper.EncryptConnectionString(" "));
        }

        [Fact]
        public void CompareVersion_PadsAndTreatsBadPartsAsZero()
        {
            // Missing parts count as zero, so 1.2 equals 1.2.0.0. Parts compare as numbers, so 10
            // is greater than 9.
            Assert.Equal(0, AppUpgradeService.CompareVersion("1.2", "1.2.0.0"));
            Assert.Equal(1, AppUpgradeService.CompareVersion("1.10", "1.9"));
            // An empty string compares as all zeros, and a part that is not a number, such as x,
            // also counts as zero.
            Assert.Equal(-1, AppUpgradeService.CompareVersion("", "0.0.0.1"));
            Assert.Equal(0, AppUpgradeService.CompareVersion("1.x.3", "1.0.3"));
        }

        [Fact]
        public void Password_PolicyAndSaltedHash()
        {
            // Seven characters fail and eight pass, and the requirement message names the 8.
            Assert.False(PasswordPolicy.IsValid("1234567"));
            Assert.True(PasswordPolicy.IsValid("12345678"));
            Assert.Contains("8", PasswordPolicy.BuildRequirementMessage("密码"));

            // Each call yields a different salt. The hash depends on both the salt and the
            // password and is repeatable for the same pair.
            string salt = PasswordHasher.GenerateSalt();
            Assert.NotEqual(salt, PasswordHasher.GenerateSalt());
            Assert.Equal(PasswordHasher.Hash("Secret#123", salt), PasswordHasher.Hash("Secret#123", salt));
            Assert.NotEqual(PasswordHasher.Hash("Secret#123", salt), PasswordHasher.Hash("Secret#123", PasswordHasher.GenerateSalt()));
            Assert.NotEqual(PasswordHasher.Hash("Secret#123", salt), PasswordHasher.Hash("Secret#124", salt));
        }

        [Fact]
        public void AlertnessOrder_FollowsTheFormOfTheEvaluationOrFallsBack()
        {
            // There are twenty questions, five for each of dimensions A-D, with Id and SortOrder
            // running 1..20; for example C2 is 12.
            var questions = "ABCD".SelectMany(d => Enumerable.Range(1, 5).Select(i => new AlertnessQuestion
            {
                Id = (d - 'A') * 5 + i, DimensionCode = d.ToString(), QuestionCode = d.ToString() + i, SortOrder = (d - 'A') * 5 + i
            })).ToList();

            // With 7 the order begins D1, B1, C1, A1, C2. A1 lands fourth, yet the input's first
            // item keeps SortOrder 1, so the renumbered items are separate objects.
            var ordered = AlertnessQuestionOrderPolicy.BuildFixedOrder(questions, 7);
            Assert.Equal(new[] { "D1", "B1", "C1", "A1", "C2" }, ordered.Take(5).Select(q => q.QuestionCode));
            Assert.Equal(Enumerable.Range(1, 20), ordered.Select(q => q.SortOrder));
            Assert.Equal(20, ordered.Select(q => q.Id).Distinct().Count());
            Assert.Equal(1, questions[0].SortOrder);

            // Without A1 the fixed order is not used, and the fallback starts at A2.
            var incomplete = AlertnessQuestionOrderPolicy.BuildFixedOrder(questions.Skip(1).ToList(), 7);
            Assert.Equal("A2", incomplete[0].QuestionCode);
        }

        [Fact]
        public void RegulationAndDiscriminationOrder_FollowTheFormOfTheEvaluationOrGroupByType()
        {
            // There are five questions for each of the types A1, A2, B1, B2 and C1, with codes
            // such as B2-3, and form 5 begins with the first question of B1.
            var fullRegulation = new[] { "A1", "A2", "B1", "B2", "C1" }.SelectMany((t, k) => Enumerable.Range(1, 5).Select(i => new SensoryRegulationQuestion
            {
                QuestionId = k * 5 + i, TypeCode = t, QuestionCode = t + "-" + i, SortOrder = k * 5 + i
            })).ToList();
            Assert.Equal(new[] { "B1-1", "A2-1", "B2-1", "A1-1", "C1-1" },
                SensoryRegulationQuestionOrderPolicy.BuildFixedOrder(fullRegulation, 5).Take(5).Select(q => q.QuestionCode));

            // There are fifteen questions across T, V and P. Form 2 begins P1, T1, V1, V2, P2 and
            // keeps all fifteen ids.
            var fullDiscrimination = "TVP".SelectMany((d, k) => Enumerable.Range(1, 5).Select(i => new SensoryDiscriminationQuestion
            {
                QuestionId = k * 5 + i, ItemCode = d.ToString() + i, SortOrder = k * 5 + i
            })).ToList();
            var form = SensoryDiscriminationQuestionOrderPolicy.BuildFixedOrder(fullDiscrimination, 2);
            Assert.Equal(new[] { "P1", "T1", "V1", "V2", "P2" }, form.Take(5).Select(q => q.ItemCode));
            Assert.Equal(15, form.Select(q => q.QuestionId).Distinct().Count());

            var regulation = new List<SensoryRegulationQuestion>
            {
                new SensoryRegulationQuestion { QuestionId = 1, TypeCode = "C1", SortOrder = 1 },
                new SensoryRegulationQuestion { QuestionId = 2, TypeCode = "ZZ", SortOrder = 2 },
                new SensoryRegulationQuestion { QuestionId = 3, TypeCode = " a2 ", SortOrder = 3 },
                new SensoryRegulationQuestion { QuestionId = 4, TypeCode = "A1", SortOrder = 4 }
            };
            // For this incomplete list the fallback groups by type: A1, then " a2 " matched after
            // trimming and ignoring case, then C1, with the unknown ZZ last.
            Assert.Equal(new[] { 4, 3, 1, 2 }, SensoryRegulationQuestionOrderPolicy.BuildFixedOrder(regulation, 1).Select(q => q.QuestionId));

            var discrimination = new List<SensoryDiscriminationQuestion>
            {
                new SensoryDiscriminationQuestion { QuestionId = 1, ItemCode = "P1", DimensionCode = "T", SortOrder = 1 },
                new SensoryDiscriminationQuestion { QuestionId = 2, ItemCode = "", DimensionCode = "V", SortOrder = 2 },
                new SensoryDiscriminationQuestion { QuestionId = 3, ItemCode = "T1", SortOrder = 3 }
            };
            var ordered = SensoryDiscriminationQuestionOrderPolicy.BuildFixedOrder(discrimination, 1);
            // Question 1, whose ItemCode P1 disagrees with its DimensionCode T, comes last, and
            // the result is renumbered 1..3.
            Assert.Equal(new[] { 3, 2, 1 }, ordered.Select(q => q.QuestionId));
            Assert.Equal(new[] { 1, 2, 3 }, ordered.Select(q => q.SortOrder));
        }
    }
}
