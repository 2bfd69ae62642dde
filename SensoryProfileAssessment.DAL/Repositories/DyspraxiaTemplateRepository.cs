/*
 * Reads and edits versioned dyspraxia templates stored in three tables: dimensions, evaluation
 * methods per dimension and age group, and score rules per dimension, age group and score. Every
 * row carries a VersionNo, and IsActive marks the published version. Each method runs one SQL
 * batch through SqlDbHelper and, for reads, maps the DataTable rows into model entities. A typical
 * sequence is: check IsSchemaReady, then pick a version, copy it with CreateNewVersionFrom, edit
 * the copy through the Update methods, and switch to it with PublishVersion. The class keeps no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.DAL.Repositories
{
    public class DyspraxiaTemplateRepository
    {
        /// <summary>
        /// OBJECT_ID with type 'U' looks for user tables, so the CASE yields 1 only when all three
        /// tables exist. A null result, or any value other than 1, gives false. The other methods
        /// query these tables, so callers can test this first.
        /// </summary>
        public bool IsSchemaReady()
        {
            var value = SqlDbHelper.ExecuteScalar(
                @"SELECT CASE
                                       WHEN OBJECT_ID('dbo.DyspraxiaDimensionTemplate', 'U') IS NOT NULL
                                        AND OBJECT_ID('dbo.DyspraxiaEvalMethodTemplate', 'U') IS NOT NULL
                                        AND OBJECT_ID('dbo.DyspraxiaScoreRuleTemplate', 'U') IS NOT NULL
                                       THEN 1 ELSE 0 END");
            return value != null && Convert.ToInt32(value) == 1;
        }

        /// <summary>
        /// The active version is the highest VersionNo among active dimension rows; the other two
        /// tables are not consulted. ISNULL turns "no active rows" into 0, so 0 means nothing is
        /// published.
        /// </summary>
        public int GetActiveVersionNo()
        {
            var value = SqlDbHelper.ExecuteScalar(
                @"SELECT ISNULL(MAX(VersionNo), 0)
                                 FROM dbo.DyspraxiaDimensionTemplate
                                 WHERE IsActive = 1");
            return value == null ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// Versions come only from the dimension table and are returned newest first, for example
        /// [3, 2, 1]. A version with rows only in the other two tables is not listed. No rows gives
        /// an empty list.
        /// </summary>
        public List<int> GetAllVersions()
        {
            DataTable table = SqlDbHelper.ExecuteDataTable(
                @"SELECT DISTINCT VersionNo
                                 FROM dbo.DyspraxiaDimensionTemplate
                                 ORDER BY VersionNo DESC");

            var list = new List<int>();
            foreach (DataRow row in table.Rows)
                list.Add(Convert.ToInt32(row["VersionNo"]));

            return list;
        }

        /// <summary>
        /// DimensionCode breaks ties between equal SortOrder values. An unknown version gives an
        /// empty list. A NULL IsActive maps to false and a NULL UpdatedAt maps to null.
        /// </summary>
        public List<DyspraxiaDimensionTemplate> GetDimensions(int versionNo)
        {
            DataTable table = SqlDbHelper.ExecuteDataTable(
                @"SELECT Id, DimensionCode, DimensionName, SortOrder,
                                        VersionNo, IsActive, CreatedAt, UpdatedAt
                                 FROM dbo.DyspraxiaDimensionTemplate
                                 WHERE VersionNo = @VersionNo
                                 ORDER BY SortOrder, DimensionCode",
                new SqlParameter("@VersionNo", versionNo));

            var list = new List<DyspraxiaDimensionTemplate>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(new DyspraxiaDimensionTemplate
                {
                    Id = Convert.ToInt64(row["Id"]),
                    DimensionCode = row["DimensionCode"].ToString(),
                    DimensionName = row["DimensionName"].ToString(),
                    SortOrder = Convert.ToInt32(row["SortOrder"]),
                    VersionNo = Convert.ToInt32(row["VersionNo"]),
                    IsActive = row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"]),
                    CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                    UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
                });
            }

            return list;
        }

        public List<DyspraxiaEvalMethodTemplate> GetEvalMethods(int versionNo)
        {
            // Within each dimension, age groups sort '3-4' first, then '5-6', then any other
            // value; groups in that last bucket have no defined order among themselves. A NULL
            // EvalMethod becomes a null string.
            DataTable table = SqlDbHelper.ExecuteDataTable(
                @"SELECT Id, DimensionCode, AgeGroup, EvalMethod,
                                        VersionNo, IsActive, CreatedAt, UpdatedAt
                                 FROM dbo.DyspraxiaEvalMethodTemplate
                                 WHERE VersionNo = @VersionNo
                                 ORDER BY DimensionCode,
                                          CASE AgeGroup WHEN '3-4' THEN 1 WHEN '5-6' THEN 2 ELSE 3 END",
                new SqlParameter("@VersionNo", versionNo));

            var list = new List<DyspraxiaEvalMethodTemplate>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(new DyspraxiaEvalMethodTemplate
                {
                    Id = Convert.ToInt64(row["Id"]),
                    DimensionCode = row["DimensionCode"].ToString(),
                    AgeGroup = row["AgeGroup"].ToString(),
                    EvalMethod = row["EvalMethod"] == DBNull.Value ? null : row["EvalMethod"].ToString(),
                    VersionNo = Convert.ToInt32(row["VersionNo"]),
                    IsActive = row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"]),
                    CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                    UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
                });
            }

            return list;
        }

        public List<DyspraxiaScoreRuleTemplate> GetScoreRules(int versionNo)
        {
            // This uses the same dimension and age-group order as GetEvalMethods, with ScoreValue
            // ascending last. Rows for ('5-6', 0), ('3-4', 2) and ('3-4', 0) come back as ('3-4',
            // 0), ('3-4', 2), ('5-6', 0).
            DataTable table = SqlDbHelper.ExecuteDataTable(
                @"SELECT Id, DimensionCode, AgeGroup, ScoreValue, RuleText,
                                        VersionNo, IsActive, CreatedAt, UpdatedAt
                                 FROM dbo.DyspraxiaScoreRuleTemplate
                                 WHERE VersionNo = @VersionNo
                                 ORDER BY DimensionCode,
                                          CASE AgeGroup WHEN '3-4' THEN 1 WHEN '5-6' THEN 2 ELSE 3 END,
                                          ScoreValue",
                new SqlParameter("@VersionNo", versionNo));

            var list = new List<DyspraxiaScoreRuleTemplate>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(new DyspraxiaScoreRuleTemplate
                {
                    Id = Convert.ToInt64(row["Id"]),
                    DimensionCode = row["DimensionCode"].ToString(),
                    AgeGroup = row["AgeGroup"].ToString(),
                    ScoreValue = Convert.ToInt32(row["ScoreValue"]),
                    RuleText = row["RuleText"] == DBNull.Value ? null : row["RuleText"].ToString(),
                    VersionNo = Convert.ToInt32(row["VersionNo"]),
                    IsActive = row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"]),
                    CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                    UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
                });
            }

            return list;
        }

        /// <summary>
        /// The new number is the highest VersionNo in the dimension table plus one, whatever the
        /// source is. With versions 1 to 3 present, copying version 1 creates version 4. The three
        /// INSERTs copy the source rows with IsActive 0, CreatedAt set to now and UpdatedAt left
        /// unset, and Ids are not copied. If the source has no dimension rows, the number is still
        /// returned but no dimension row holds it, so the next call computes the same number again.
        /// </summary>
        public int CreateNewVersionFrom(int sourceVersionNo)
        {
            var value = SqlDbHelper.ExecuteScalar(
                @"
DECLARE @NewVersionNo INT = ISNULL((SELECT MAX(VersionNo) FROM dbo.DyspraxiaDimensionTemplate), 0) + 1;

INSERT INTO dbo.DyspraxiaDimensionTemplate
(DimensionCode, DimensionName, SortOrder, VersionNo, IsActive, CreatedAt)
SELECT DimensionCode, DimensionName, SortOrder, @NewVersionNo, 0, GETDATE()
FROM dbo.DyspraxiaDimensionTemplate
WHERE VersionNo = @SourceVersionNo;

INSERT INTO dbo.DyspraxiaEvalMethodTemplate
(DimensionCode, AgeGroup, EvalMethod, VersionNo, IsActive, CreatedAt)
SELECT DimensionCode, AgeGroup, EvalMethod, @NewVersionNo, 0, GETDATE()
FROM dbo.DyspraxiaEvalMethodTemplate
WHERE VersionNo = @SourceVersionNo;

INSERT INTO dbo.DyspraxiaScoreRuleTemplate
(DimensionCode, AgeGroup, ScoreValue, RuleText, VersionNo, IsActive, CreatedAt)
SELECT DimensionCode, AgeGroup, ScoreValue, RuleText, @NewVersionNo, 0, GETDATE()
FROM dbo.DyspraxiaScoreRuleTemplate
WHERE VersionNo = @SourceVersionNo;

SELECT @NewVersionNo;",
                new SqlParameter("@SourceVersionNo", sourceVersionNo));
            // A null scalar maps to 0.
            return value == null ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// Clearing every active row comes before setting the chosen version, because doing it the
        /// other way round would deactivate the version just published. Both steps stamp UpdatedAt.
        /// Republishing the active version clears it and then sets it again. If the version has no
        /// rows, nothing is left active and GetActiveVersionNo returns 0.
        /// </summary>
        public void PublishVersion(int versionNo)
        {
            SqlDbHelper.ExecuteNonQuery(
                @"
UPDATE dbo.DyspraxiaDimensionTemplate SET IsActive = 0, UpdatedAt = GETDATE() WHERE IsActive = 1;
UPDATE dbo.DyspraxiaEvalMethodTemplate SET IsActive = 0, UpdatedAt = GETDATE() WHERE IsActive = 1;
UPDATE dbo.DyspraxiaScoreRuleTemplate SET IsActive = 0, UpdatedAt = GETDATE() WHERE IsActive = 1;

UPDATE dbo.DyspraxiaDimensionTemplate SET IsActive = 1, UpdatedAt = GETDATE() WHERE VersionNo = @VersionNo;
UPDATE dbo.DyspraxiaEvalMethodTemplate SET IsActive = 1, UpdatedAt = GETDATE() WHERE VersionNo = @VersionNo;
UPDATE dbo.DyspraxiaScoreRuleTemplate SET IsActive = 1, UpdatedAt = GETDATE() WHERE VersionNo = @VersionNo;",
                new SqlParameter("@VersionNo", versionNo));
        }

        /// <summary>
        /// The row is matched on version, dimension code and age group, and only EvalMethod and
        /// UpdatedAt change. The return value is the affected row count, so 0 means no match; no
        /// row is inserted. A null evalMethod is sent as DBNull, which stores NULL. The active flag
        /// is not checked, so a published version can be edited in place.
        /// </summary>
        public int UpdateEvalMethod(int versionNo, string dimensionCode, string ageGroup, string evalMethod)
        {
            return SqlDbHelper.ExecuteNonQuery(
                @"UPDATE dbo.DyspraxiaEvalMethodTemplate
                                 SET EvalMethod = @EvalMethod,
                                     UpdatedAt = GETDATE()
                                 WHERE VersionNo = @VersionNo
                                   AND DimensionCode = @DimensionCode
                                   AND AgeGroup = @AgeGroup",
                new SqlParameter("@VersionNo", versionNo),
                new SqlParameter("@DimensionCode", dimensionCode),
                new SqlParameter("@AgeGroup", ageGroup),
                new SqlParameter("@EvalMethod", (object)evalMethod ?? DBNull.Value));
        }

        /// <summary>
        /// ScoreValue is only part of the match here and is never changed; only RuleText and
        /// UpdatedAt are written. For example, version 4, a given dimension, '3-4' and score 2
        /// touches at most the rows with exactly those values. The count returned is 0 when none
        /// match. A null ruleText becomes DBNull.
        /// </summary>
        public int UpdateScoreRule(int versionNo, string dimensionCode, string ageGroup, int scoreValue, string ruleText)
        {
            return SqlDbHelper.ExecuteNonQuery(
                @"UPDATE dbo.DyspraxiaScoreRuleTemplate
                                 SET RuleText = @RuleText,
                                     UpdatedAt = GETDATE()
                                 WHERE VersionNo = @VersionNo
                                   AND DimensionCode = @DimensionCode
                                   AND AgeGroup = @AgeGroup
                                   AND ScoreValue = @ScoreValue",
                new SqlParameter("@VersionNo", versionNo),
                new SqlParameter("@DimensionCode", dimensionCode),
                new SqlParameter("@AgeGroup", ageGroup),
                new SqlParameter("@ScoreValue", scoreValue),
                new SqlParameter("@RuleText", (object)ruleText ?? DBNull.Value));
        }
    }
}
