/*
 * Manages versioned posture scoring templates spread over four tables: dimensions, text score
 * rules, timed score rules and IEP triggers, all keyed by VersionNo and flagged by IsActive. Reads
 * fetch one version's rows from a table and map them into entities, and trigger calls pass through
 * to PostureIepTriggerRepository. CreateNewVersionFrom copies a version into a new inactive
 * version number, the update methods then change single rows of that version, and PublishVersion
 * moves the IsActive flag to the chosen version. The active version number itself is taken from
 * the dimension table alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.DAL.Repositories
{
    public class PostureTemplateRepository
    {
        /// <summary>
        /// Trigger-table repository created with this one, so callers can reach all four tables
        /// through this class.
        /// </summary>
        private readonly PostureIepTriggerRepository _iepRepo = new PostureIepTriggerRepository();

        #region Query

        /// <summary>
        /// Finds the highest VersionNo among active dimension rows. ISNULL turns the MAX over no
        /// rows into 0, so 0 means no version is active. A null scalar is also mapped to 0. Active
        /// flags in the rule and trigger tables are not consulted.
        /// </summary>
        public int GetActiveVersionNo()
        {
            const string sql = @"SELECT ISNULL(MAX(VersionNo), 0)
                                 FROM dbo.PostureDimensionTemplate
                                 WHERE IsActive = 1";
            object obj = SqlDbHelper.ExecuteScalar(sql);
            return obj == null ? 0 : Convert.ToInt32(obj);
        }

        /// <summary>
        /// Lists each version number found in the dimension table, newest first, active or not. A
        /// version present only in the rule or trigger tables does not appear.
        /// </summary>
        public List<int> GetAllVersions()
        {
            const string sql = @"SELECT DISTINCT VersionNo
                                 FROM dbo.PostureDimensionTemplate
                                 ORDER BY VersionNo DESC";

            DataTable dt = SqlDbHelper.ExecuteDataTable(sql);
            var list = new List<int>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(Convert.ToInt32(row["VersionNo"]));
            }
            return list;
        }

        /// <summary>
        /// Returns all dimension rows of one version in SortOrder, with DimensionCode breaking
        /// ties. For example, two rows with SortOrder 1 come out with their codes in ascending
        /// order.
        /// </summary>
        public List<PostureDimensionTemplate> GetDimensions(int versionNo)
        {
            const string sql = @"SELECT Id, DimensionCode, DimensionName, IsTimed, EvalMethod,
                                        SortOrder, VersionNo, IsActive, CreatedAt, UpdatedAt
                                 FROM dbo.PostureDimensionTemplate
                                 WHERE VersionNo = @VersionNo
                                 ORDER BY SortOrder, DimensionCode";

            DataTable dt = SqlDbHelper.ExecuteDataTable(sql, new SqlParameter("@VersionNo", versionNo));
            var list = new List<PostureDimensionTemplate>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(MapDimension(row));
            }
            return list;
        }

        /// <summary>
        /// Returns the text rules of one version grouped by DimensionCode and, within each code, in
        /// ascending ScoreValue.
        /// </summary>
        public List<PostureScoreRuleText> GetTextRules(int versionNo)
        {
            const string sql = @"SELECT Id, DimensionCode, ScoreValue, RuleText, VersionNo, IsActive, CreatedAt, UpdatedAt
                                 FROM dbo.PostureScoreRuleText
                                 WHERE VersionNo = @VersionNo
                                 ORDER BY DimensionCode, ScoreValue";

            DataTable dt = SqlDbHelper.ExecuteDataTable(sql, new SqlParameter("@VersionNo", versionNo));
            var list = new List<PostureScoreRuleText>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(MapTextRule(row));
            }
            return list;
        }

        public List<PostureScoreRuleTimed> GetTimedRules(int versionNo)
        {
            // The CASE puts age group '3-4' first, '5-6' second and every other label after them.
            // Within a dimension the rows therefore come as all '3-4' scores ascending, then
            // '5-6', then the rest ordered only by ScoreValue.
            const string sql = @"SELECT Id, DimensionCode, AgeGroup, ScoreValue,
                                        MinSeconds, MaxSeconds, MinInclusive, MaxInclusive,
                                        ThresholdUnit, RuleText, VersionNo, IsActive, CreatedAt, UpdatedAt
                                 FROM dbo.PostureScoreRuleTimed
                                 WHERE VersionNo = @VersionNo
                                 ORDER BY DimensionCode,
                                          CASE AgeGroup WHEN '3-4' THEN 1 WHEN '5-6' THEN 2 ELSE 3 END,
                                          ScoreValue";

            DataTable dt = SqlDbHelper.ExecuteDataTable(sql, new SqlParameter("@VersionNo", versionNo));
            var list = new List<PostureScoreRuleTimed>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(MapTimedRule(row));
            }
            return list;
        }

        /// <summary>
        /// Pass-through to PostureIepTriggerRepository.GetIepTriggers with the same version number.
        /// </summary>
        public List<PostureIepTriggerTemplate> GetIepTriggers(int versionNo)
        {
            return _iepRepo.GetIepTriggers(versionNo);
        }

        #endregion

        #region Version control

        /// <summary>
        /// Makes versionNo the active version across the four tables. Every currently active row is
        /// cleared first, then every row of versionNo is set active, and UpdatedAt is refreshed on
        /// both sets.
        /// </summary>
        public void PublishVersion(int versionNo)
        {
            // The clearing statements must come before the setting ones, or re-publishing the
            // current version would switch its own rows back off. If versionNo has no rows,
            // nothing is left active and GetActiveVersionNo then returns 0.
            const string sql = @"
UPDATE dbo.PostureDimensionTemplate SET IsActive = 0, UpdatedAt = GETDATE() WHERE IsActive = 1;
UPDATE dbo.PostureScoreRuleText SET IsActive = 0, UpdatedAt = GETDATE() WHERE IsActive = 1;
UPDATE dbo.PostureScoreRuleTimed SET IsActive = 0, UpdatedAt = GETDATE() WHERE IsActive = 1;
UPDATE dbo.PostureIepTriggerTemplate SET IsActive = 0, UpdatedAt = GETDATE() WHERE IsActive = 1;

UPDATE dbo.PostureDimensionTemplate SET IsActive = 1, UpdatedAt = GETDATE() WHERE VersionNo = @VersionNo;
UPDATE dbo.PostureScoreRuleText SET IsActive = 1, UpdatedAt = GETDATE() WHERE VersionNo = @VersionNo;
UPDATE dbo.PostureScoreRuleTimed SET IsActive = 1, UpdatedAt = GETDATE() WHERE VersionNo = @VersionNo;
UPDATE dbo.PostureIepTriggerTemplate SET IsActive = 1, UpdatedAt = GETDATE() WHERE VersionNo = @VersionNo;";

            // All eight statements are sent as one batch sharing the single @VersionNo parameter,
            // and nothing is returned.
            SqlDbHelper.ExecuteNonQuery(sql, new SqlParameter("@VersionNo", versionNo));
        }

        /// <summary>
        /// Copies one version into a fresh version number and returns that number. The copies start
        /// inactive, so they can be edited before PublishVersion is called.
        /// </summary>
        public int CreateNewVersionFrom(int sourceVersionNo)
        {
            // The new number is one above the highest VersionNo in the dimension table, not above
            // the source: with versions 1, 2 and 3 stored, copying version 1 creates version 4. Id
            // and UpdatedAt are left out of the column lists, so the tables supply them, and
            // CreatedAt is set to now. A source with no rows still gets the next number, with
            // nothing copied.
            const string sql = @"
DECLARE @NewVersionNo INT = ISNULL((SELECT MAX(VersionNo) FROM dbo.PostureDimensionTemplate), 0) + 1;

INSERT INTO dbo.PostureDimensionTemplate
(DimensionCode, DimensionName, IsTimed, EvalMethod, SortOrder, VersionNo, IsActive, CreatedAt)
SELECT DimensionCode, DimensionName, IsTimed, EvalMethod, SortOrder, @NewVersionNo, 0, GETDATE()
FROM dbo.PostureDimensionTemplate
WHERE VersionNo = @SourceVersionNo;

INSERT INTO dbo.PostureScoreRuleText
(DimensionCode, ScoreValue, RuleText, VersionNo, IsActive, CreatedAt)
SELECT DimensionCode, ScoreValue, RuleText, @NewVersionNo, 0, GETDATE()
FROM dbo.PostureScoreRuleText
WHERE VersionNo = @SourceVersionNo;

INSERT INTO dbo.PostureScoreRuleTimed
(DimensionCode, AgeGroup, ScoreValue, MinSeconds, MaxSeconds, MinInclusive, MaxInclusive,
 ThresholdUnit, RuleText, VersionNo, IsActive, CreatedAt)
SELECT DimensionCode, AgeGroup, ScoreValue, MinSeconds, MaxSeconds, MinInclusive, MaxInclusive,
       ThresholdUnit, RuleText, @NewVersionNo, 0, GETDATE()
FROM dbo.PostureScoreRuleTimed
WHERE VersionNo = @SourceVersionNo;

INSERT INTO dbo.PostureIepTriggerTemplate
(TriggerKey, IepText, IsRequired, VersionNo, IsActive, CreatedAt)
SELECT TriggerKey, IepText, IsRequired, @NewVersionNo, 0, GETDATE()
FROM dbo.PostureIepTriggerTemplate
WHERE VersionNo = @SourceVersionNo;

SELECT @NewVersionNo;";

            // The closing SELECT @NewVersionNo is the only statement that yields a row, and it
            // feeds this scalar read. A null result becomes 0.
            object obj = SqlDbHelper.ExecuteScalar(sql, new SqlParameter("@SourceVersionNo", sourceVersionNo));
            return obj == null ? 0 : Convert.ToInt32(obj);
        }

        #endregion

        #region Update config

        /// <summary>
        /// Sets EvalMethod for one dimension code within a version, writing NULL for a null
        /// evalMethod. The count from SqlDbHelper.ExecuteNonQuery is passed back.
        /// </summary>
        public int UpdateDimensionEvalMethod(int versionNo, string dimensionCode, string evalMethod)
        {
            const string sql = @"UPDATE dbo.PostureDimensionTemplate
                                 SET EvalMethod = @EvalMethod,
                                     UpdatedAt = GETDATE()
                                 WHERE VersionNo = @VersionNo
                                   AND DimensionCode = @DimensionCode";

            return SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@VersionNo", versionNo),
                new SqlParameter("@DimensionCode", dimensionCode),
                new SqlParameter("@EvalMethod", (object)evalMethod ?? DBNull.Value));
        }

        /// <summary>
        /// A text rule is located by version, dimension code and score value together. Only
        /// RuleText and UpdatedAt change, and a null ruleText is stored as NULL.
        /// </summary>
        public int UpdateTextRule(int versionNo, string dimensionCode, int scoreValue, string ruleText)
        {
            const string sql = @"UPDATE dbo.PostureScoreRuleText
                                 SET RuleText = @RuleText,
                                     UpdatedAt = GETDATE()
                                 WHERE VersionNo = @VersionNo
                                   AND DimensionCode = @DimensionCode
                                   AND ScoreValue = @ScoreValue";

            return SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@VersionNo", versionNo),
                new SqlParameter("@DimensionCode", dimensionCode),
                new SqlParameter("@ScoreValue", scoreValue),
                new SqlParameter("@RuleText", (object)ruleText ?? DBNull.Value));
        }

        /// <summary>
        /// A timed rule is located by version, dimension code, age group and score value. The
        /// remaining arguments overwrite all its threshold fields and text, so callers must pass
        /// every value, not just the changed ones.
        /// </summary>
        public int UpdateTimedRule(int versionNo, string dimensionCode, string ageGroup, int scoreValue,
                                   decimal minSeconds, decimal? maxSeconds, bool minInclusive,
                                   bool maxInclusive, string thresholdUnit, string ruleText)
        {
            const string sql = @"UPDATE dbo.PostureScoreRuleTimed
                                 SET MinSeconds = @MinSeconds,
                                     MaxSeconds = @MaxSeconds,
                                     MinInclusive = @MinInclusive,
                                     MaxInclusive = @MaxInclusive,
                                     ThresholdUnit = @ThresholdUnit,
                                     RuleText = @RuleText,
                                     UpdatedAt = GETDATE()
                                 WHERE VersionNo = @VersionNo
                                   AND DimensionCode = @DimensionCode
                                   AND AgeGroup = @AgeGroup
                                   AND ScoreValue = @ScoreValue";

            // minSeconds, minInclusive and maxInclusive are always written as values. A null
            // maxSeconds, thresholdUnit or ruleText becomes NULL, and MapTimedRule reads a NULL
            // MaxSeconds back as null.
            return SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@VersionNo", versionNo),
                new SqlParameter("@DimensionCode", dimensionCode),
                new SqlParameter("@AgeGroup", ageGroup),
                new SqlParameter("@ScoreValue", scoreValue),
                new SqlParameter("@MinSeconds", minSeconds),
                new SqlParameter("@MaxSeconds", (object)maxSeconds ?? DBNull.Value),
                new SqlParameter("@MinInclusive", minInclusive),
                new SqlParameter("@MaxInclusive", maxInclusive),
                new SqlParameter("@ThresholdUnit", (object)thresholdUnit ?? DBNull.Value),
                new SqlParameter("@RuleText", (object)ruleText ?? DBNull.Value));
        }

        /// <summary>
        /// Pass-through to PostureIepTriggerRepository.UpdateIepTriggerText, returning its count.
        /// </summary>
        public int UpdateIepTriggerText(int versionNo, string triggerKey, string iepText)
        {
            return _iepRepo.UpdateIepTriggerText(versionNo, triggerKey, iepText);
        }

        #endregion

        #region Mapping

        /// <summary>
        /// NULL IsTimed or IsActive read as false, and NULL EvalMethod or UpdatedAt as null. Id,
        /// SortOrder, VersionNo and CreatedAt are converted without null checks, so they must be
        /// present.
        /// </summary>
        private static PostureDimensionTemplate MapDimension(DataRow row)
        {
            return new PostureDimensionTemplate
            {
                Id = Convert.ToInt64(row["Id"]),
                DimensionCode = row["DimensionCode"].ToString(),
                DimensionName = row["DimensionName"].ToString(),
                IsTimed = row["IsTimed"] != DBNull.Value && Convert.ToBoolean(row["IsTimed"]),
                EvalMethod = row["EvalMethod"] == DBNull.Value ? null : row["EvalMethod"].ToString(),
                SortOrder = Convert.ToInt32(row["SortOrder"]),
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                IsActive = row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
            };
        }

        /// <summary>
        /// Same null handling as MapDimension: NULL RuleText becomes null and NULL IsActive becomes
        /// false. ScoreValue must hold a value for Convert.ToInt32 to succeed.
        /// </summary>
        private static PostureScoreRuleText MapTextRule(DataRow row)
        {
            return new PostureScoreRuleText
            {
                Id = Convert.ToInt64(row["Id"]),
                DimensionCode = row["DimensionCode"].ToString(),
                ScoreValue = Convert.ToInt32(row["ScoreValue"]),
                RuleText = row["RuleText"] == DBNull.Value ? null : row["RuleText"].ToString(),
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                IsActive = row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
            };
        }

        /// <summary>
        /// MinSeconds must hold a value, while a NULL MaxSeconds maps to null. NULL inclusiveness
        /// flags read as false, so an unset flag and an explicit false look the same to callers.
        /// </summary>
        private static PostureScoreRuleTimed MapTimedRule(DataRow row)
        {
            return new PostureScoreRuleTimed
            {
                Id = Convert.ToInt64(row["Id"]),
                DimensionCode = row["DimensionCode"].ToString(),
                AgeGroup = row["AgeGroup"].ToString(),
                ScoreValue = Convert.ToInt32(row["ScoreValue"]),
                MinSeconds = Convert.ToDecimal(row["MinSeconds"]),
                MaxSeconds = row["MaxSeconds"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["MaxSeconds"]),
                MinInclusive = row["MinInclusive"] != DBNull.Value && Convert.ToBoolean(row["MinInclusive"]),
                MaxInclusive = row["MaxInclusive"] != DBNull.Value && Convert.ToBoolean(row["MaxInclusive"]),
                ThresholdUnit = row["ThresholdUnit"] == DBNull.Value ? null : row["ThresholdUnit"].ToString(),
                RuleText = row["RuleText"] == DBNull.Value ? null : row["RuleText"].ToString(),
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                IsActive = row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
            };
        }

        #endregion
    }
}
