/*
 * Reads and writes three kinds of data with parameterised SQL through SqlDbHelper: the versioned
 * question bank, one evaluation's answers, and the scored result row for that evaluation.
 * Questions are versioned per ItemCode. GetQuestions returns only active rows, the management read
 * returns every version, CreateNewVersion copies one row into a new active version, and
 * PublishVersionByVersionNo switches the active set across all items at once. SaveAnswers replaces
 * an evaluation's answers as a whole, and HasNonParentAnswers reads them back by InputSource when
 * that column exists. Results are keyed by EvalId: SaveResult updates or inserts the row, and
 * GetResult maps it back through MapResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.DAL.Repositories
{
    /// <summary>
    /// Has no fields; every method works only from its arguments and static SqlDbHelper calls, so
    /// calls do not depend on each other's order.
    /// </summary>
    public class SensoryDiscriminationAssessmentRepository
    {
        /// <summary>
        /// Returns only rows with IsActive = 1, ordered by SortOrder; with no active rows the list
        /// is empty. Rows that share a SortOrder come back in no defined order among themselves.
        /// </summary>
        public List<SensoryDiscriminationQuestion> GetQuestions()
        {
            var dt = SqlDbHelper.ExecuteDataTable(@"SELECT QuestionId, DimensionCode, DimensionName, ItemCode, ItemName, Content, SortOrder,
                                        VersionNo, IsActive
                                 FROM dbo.SensoryDiscriminationQuestion
                                 WHERE IsActive = 1
                                 ORDER BY SortOrder");
            var list = new List<SensoryDiscriminationQuestion>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(MapQuestion(row));
            }
            return list;
        }

        /// <summary>
        /// Returns every version of every item, active or not, grouped by ItemCode and then by
        /// ascending VersionNo. For example, item A versions 1 and 2 come before item B version 1.
        /// </summary>
        public List<SensoryDiscriminationQuestion> GetAllQuestionsForManagement()
        {
            var dt = SqlDbHelper.ExecuteDataTable(@"SELECT QuestionId, DimensionCode, DimensionName, ItemCode, ItemName, Content, SortOrder,
                                        VersionNo, IsActive
                                 FROM dbo.SensoryDiscriminationQuestion
                                 ORDER BY ItemCode, VersionNo");
            var list = new List<SensoryDiscriminationQuestion>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(MapQuestion(row));
            }
            return list;
        }

        /// <summary>
        /// Edits one row in place without creating a new version, so the change is visible at once
        /// if that row is active. A null itemName is stored as SQL NULL. When no row has the
        /// QuestionId, nothing changes and no error is raised.
        /// </summary>
        public void UpdateQuestion(int questionId, string content, string itemName, int sortOrder)
        {
            const string sql = @"UPDATE dbo.SensoryDiscriminationQuestion
                                 SET Content = @Content, ItemName = @ItemName, SortOrder = @SortOrder
                                 WHERE QuestionId = @QuestionId";
            SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@QuestionId", questionId),
                new SqlParameter("@Content", content),
                new SqlParameter("@ItemName", itemName ?? (object)DBNull.Value),
                new SqlParameter("@SortOrder", sortOrder));
        }

        /// <summary>
        /// If no row has the copied ItemCode, or all of its VersionNo values are NULL, ISNULL turns
        /// the maximum into 1 and the copy becomes version 2. Only rows with that ItemCode are
        /// deactivated; other items keep their active versions.
        /// </summary>
        public int CreateNewVersion(int questionId)
        {
            // Copies the row named by @QuestionId, deactivates every version that shares its
            // ItemCode and inserts the copy as MAX(VersionNo) + 1 with IsActive = 1. For example,
            // if the item holds versions 1 and 3, the new row is version 4 and is the only active
            // one for that ItemCode. The statements run as one batch, with no transaction around
            // them.
            var obj = SqlDbHelper.ExecuteScalar(@"
                DECLARE @ItemCode VARCHAR(10), @DimCode VARCHAR(2), @DimName NVARCHAR(20),
                        @ItemName NVARCHAR(30), @Content NVARCHAR(MAX), @SortOrder INT, @MaxVer INT;
                SELECT @ItemCode = ItemCode, @DimCode = DimensionCode, @DimName = DimensionName,
                       @ItemName = ItemName, @Content = Content, @SortOrder = SortOrder
                FROM dbo.SensoryDiscriminationQuestion WHERE QuestionId = @QuestionId;

                SELECT @MaxVer = ISNULL(MAX(VersionNo), 1) FROM dbo.SensoryDiscriminationQuestion WHERE ItemCode = @ItemCode;

                UPDATE dbo.SensoryDiscriminationQuestion SET IsActive = 0 WHERE ItemCode = @ItemCode;

                INSERT INTO dbo.SensoryDiscriminationQuestion(DimensionCode, DimensionName, ItemCode, ItemName, Content, SortOrder, VersionNo, IsActive)
                VALUES(@DimCode, @DimName, @ItemCode, @ItemName, @Content, @SortOrder, @MaxVer + 1, 1);

                SELECT CAST(SCOPE_IDENTITY() AS INT);",
                new SqlParameter("@QuestionId", questionId));
            // SCOPE_IDENTITY yields the new row's QuestionId. A null or DBNull scalar becomes 0
            // instead of reaching Convert.ToInt32.
            return obj == null || obj == DBNull.Value ? 0 : Convert.ToInt32(obj);
        }

        /// <summary>
        /// First clears IsActive on every active row of every item, then activates every row whose
        /// VersionNo matches, across all items. For example, publishing version 2 leaves any item
        /// without a version 2 with no active row, so GetQuestions omits it. The two updates run in
        /// one batch without an explicit transaction.
        /// </summary>
        public void PublishVersionByVersionNo(int versionNo)
        {
            SqlDbHelper.ExecuteNonQuery(@"
                UPDATE dbo.SensoryDiscriminationQuestion
                SET IsActive = 0
                WHERE IsActive = 1;

                UPDATE dbo.SensoryDiscriminationQuestion
                SET IsActive = 1
                WHERE VersionNo = @VersionNo;",
                new SqlParameter("@VersionNo", versionNo));
        }

        /// <summary>
        /// Used by both question reads. VersionNo falls back to 1 and IsActive to false when the
        /// column is missing from the DataTable or holds DBNull. Text columns holding DBNull become
        /// empty strings through ToString. A DBNull in QuestionId or SortOrder makes
        /// Convert.ToInt32 throw.
        /// </summary>
        private static SensoryDiscriminationQuestion MapQuestion(DataRow row)
        {
            return new SensoryDiscriminationQuestion
            {
                QuestionId = Convert.ToInt32(row["QuestionId"]),
                DimensionCode = row["DimensionCode"].ToString(),
                DimensionName = row["DimensionName"].ToString(),
                ItemCode = row["ItemCode"].ToString(),
                ItemName = row["ItemName"].ToString(),
                Content = row["Content"].ToString(),
                SortOrder = Convert.ToInt32(row["SortOrder"]),
                VersionNo = row.Table.Columns.Contains("VersionNo") && row["VersionNo"] != DBNull.Value ? Convert.ToInt32(row["VersionNo"]) : 1,
                IsActive = row.Table.Columns.Contains("IsActive") && row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"])
            };
        }

        /// <summary>
        /// The inner join supplies ItemCode, so an answer whose QuestionId has no question row is
        /// left out. A NULL ObserveMode reads as "V", the same default SaveAnswers writes. There is
        /// no ORDER BY, so row order is not fixed.
        /// </summary>
        public List<SensoryDiscriminationAnswerItem> GetAnswers(long evalId)
        {
            var dt = SqlDbHelper.ExecuteDataTable(@"SELECT a.QuestionId, q.ItemCode, a.ObserveMode, a.AnswerValue
                                 FROM dbo.SensoryDiscriminationAnswer a
                                 INNER JOIN dbo.SensoryDiscriminationQuestion q ON q.QuestionId = a.QuestionId
                                 WHERE a.EvalId = @EvalId",
                new SqlParameter("@EvalId", evalId));

            var list = new List<SensoryDiscriminationAnswerItem>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(new SensoryDiscriminationAnswerItem
                {
                    QuestionId = Convert.ToInt32(row["QuestionId"]),
                    ItemCode = row["ItemCode"].ToString(),
                    ObserveMode = row["ObserveMode"] == DBNull.Value ? "V" : row["ObserveMode"].ToString(),
                    AnswerValue = Convert.ToInt32(row["AnswerValue"])
                });
            }
            return list;
        }

        /// <summary>
        /// Replaces the whole answer set for evalId in one batch: it deletes the existing rows and
        /// then inserts each item inside a transaction. A null or empty answers list produces a
        /// batch that only deletes, which clears the evaluation's answers.
        /// </summary>
        public void SaveAnswers(long evalId, List<SensoryDiscriminationAnswerItem> answers, string inputSource = "WEB")
        {
            var payload = answers ?? new List<SensoryDiscriminationAnswerItem>();
            // Blank or null input falls back to "WEB", and other values are trimmed and
            // upper-cased. For example, " parent " becomes "PARENT", the one value
            // HasNonParentAnswers excludes.
            var normalizedInputSource = string.IsNullOrWhiteSpace(inputSource) ? "WEB" : inputSource.Trim().ToUpperInvariant();
            // Probes the schema on every call with COL_LENGTH. The InputSource column and its
            // parameter are used only when the column exists, so the same code runs against
            // databases with or without it.
            var hasInputSourceColumn = Convert.ToInt32(SqlDbHelper.ExecuteScalar(@"SELECT CASE WHEN COL_LENGTH('dbo.SensoryDiscriminationAnswer', 'InputSource') IS NULL THEN 0 ELSE 1 END")) == 1;

            var sb = new System.Text.StringBuilder();
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@EvalId", evalId)
            };
            if (hasInputSourceColumn)
            {
                parameters.Add(new SqlParameter("@InputSource", normalizedInputSource));
            }

            // With XACT_ABORT ON, a runtime error in any insert aborts the batch and rolls back
            // the whole transaction, so the earlier DELETE is undone too and the old answers
            // remain.
            sb.AppendLine("SET XACT_ABORT ON; BEGIN TRAN;");
            sb.AppendLine("DELETE FROM dbo.SensoryDiscriminationAnswer WHERE EvalId = @EvalId;");

            // Each answer gets its own numbered parameters. With three answers the batch uses
            // @QuestionId0 to @QuestionId2, and likewise for ObserveMode and AnswerValue. That
            // makes 1 + 3×3 = 10 parameters, or 11 with @InputSource.
            for (int i = 0; i < payload.Count; i++)
            {
                var item = payload[i];
                if (hasInputSourceColumn)
                {
                    sb.AppendLine($@"INSERT INTO dbo.SensoryDiscriminationAnswer(EvalId, QuestionId, ObserveMode, AnswerValue, InputSource, CreatedAt)
VALUES(@EvalId, @QuestionId{i}, @ObserveMode{i}, @AnswerValue{i}, @InputSource, GETDATE());");
                }
                else
                {
                    sb.AppendLine($@"INSERT INTO dbo.SensoryDiscriminationAnswer(EvalId, QuestionId, ObserveMode, AnswerValue, CreatedAt)
VALUES(@EvalId, @QuestionId{i}, @ObserveMode{i}, @AnswerValue{i}, GETDATE());");
                }

                parameters.Add(new SqlParameter("@QuestionId" + i, item.QuestionId));
                // A null ObserveMode is stored as "V", matching the default GetAnswers applies
                // when it reads a NULL back.
                parameters.Add(new SqlParameter("@ObserveMode" + i, item.ObserveMode ?? "V"));
                parameters.Add(new SqlParameter("@AnswerValue" + i, item.AnswerValue));
            }

            sb.AppendLine("COMMIT TRAN;");
            SqlDbHelper.ExecuteNonQuery(sb.ToString(), parameters.ToArray());
        }

        /// <summary>
        /// Returns true when the evaluation has any answer whose InputSource is not PARENT, with
        /// NULL counted as WEB. Without the column, any answer row counts. The query that names
        /// InputSource goes through sp_executesql so it is compiled only when that branch runs;
        /// written inline, the batch would fail to compile on a database that lacks the column.
        /// </summary>
        public bool HasNonParentAnswers(long evalId)
        {
            var sql = @"
IF COL_LENGTH('dbo.SensoryDiscriminationAnswer', 'InputSource') IS NULL
BEGIN
    SELECT CASE WHEN EXISTS (
        SELECT 1 FROM dbo.SensoryDiscriminationAnswer WHERE EvalId = @EvalId
    ) THEN 1 ELSE 0 END;
END
ELSE
BEGIN
    EXEC sp_executesql N'SELECT CASE WHEN EXISTS (
        SELECT 1
        FROM dbo.SensoryDiscriminationAnswer
        WHERE EvalId = @EvalId
          AND ISNULL(InputSource, ''WEB'') <> ''PARENT''
    ) THEN 1 ELSE 0 END;', N'@EvalId BIGINT', @EvalId = @EvalId;
END";
            var obj = SqlDbHelper.ExecuteScalar(sql, new SqlParameter("@EvalId", evalId));
            // A null scalar is treated as 0, giving false.
            return Convert.ToInt32(obj ?? 0) == 1;
        }

        /// <summary>
        /// Returns null when no result row exists for evalId. Otherwise only the first returned row
        /// is mapped.
        /// </summary>
        public SensoryDiscriminationAssessmentResult GetResult(long evalId)
        {
            var dt = SqlDbHelper.ExecuteDataTable(@"SELECT ResultId, EvalId, ChildName,
                                        ScoreT1, ScoreT2, ScoreT3, ScoreT4, ScoreT5,
                                        ScoreV1, ScoreV2, ScoreV3, ScoreV4, ScoreV5,
                                        ScoreP1, ScoreP2, ScoreP3, ScoreP4, ScoreP5,
                                        ScoreTS, ScoreVS, ScorePS,
                                        LevelTS, LevelVS, LevelPS, OverallLevel,
                                        HighRiskFlags, VisualCompensationFlags, SddsFlag, ArousalInterferenceFlag,
                                        WarningText, Conclusion, CreatedAt, UpdatedAt
                                 FROM dbo.SensoryDiscriminationResult
                                 WHERE EvalId = @EvalId",
                new SqlParameter("@EvalId", evalId));

            if (dt.Rows.Count == 0)
            {
                return null;
            }

            return MapResult(dt.Rows[0]);
        }

        /// <summary>
        /// Checks existence with EXISTS instead of loading the row; a null scalar reads as false.
        /// </summary>
        public bool HasResult(long evalId)
        {
            var obj = SqlDbHelper.ExecuteScalar(@"SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.SensoryDiscriminationResult WHERE EvalId = @EvalId) THEN 1 ELSE 0 END",
                new SqlParameter("@EvalId", evalId));
            return Convert.ToInt32(obj ?? 0) == 1;
        }

        /// <summary>
        /// Returns the number of rows deleted, which is 0 when the evaluation has no result.
        /// </summary>
        public int DeleteResult(long evalId)
        {
            return SqlDbHelper.ExecuteNonQuery(@"DELETE FROM dbo.SensoryDiscriminationResult WHERE EvalId = @EvalId",
                new SqlParameter("@EvalId", evalId));
        }

        /// <summary>
        /// Upserts by EvalId. IF EXISTS picks an UPDATE that stamps UpdatedAt or an INSERT that
        /// stamps CreatedAt, so CreatedAt keeps the first save time and UpdatedAt stays NULL until
        /// a second save. The four nullable text fields are sent as DBNull when null; the other
        /// values are passed as they are.
        /// </summary>
        public void SaveResult(SensoryDiscriminationAssessmentResult result)
        {
            const string sql = @"IF EXISTS (SELECT 1 FROM dbo.SensoryDiscriminationResult WHERE EvalId = @EvalId)
                                 BEGIN
                                     UPDATE dbo.SensoryDiscriminationResult
                                     SET ChildName = @ChildName,
                                         ScoreT1 = @ScoreT1, ScoreT2 = @ScoreT2, ScoreT3 = @ScoreT3, ScoreT4 = @ScoreT4, ScoreT5 = @ScoreT5,
                                         ScoreV1 = @ScoreV1, ScoreV2 = @ScoreV2, ScoreV3 = @ScoreV3, ScoreV4 = @ScoreV4, ScoreV5 = @ScoreV5,
                                         ScoreP1 = @ScoreP1, ScoreP2 = @ScoreP2, ScoreP3 = @ScoreP3, ScoreP4 = @ScoreP4, ScoreP5 = @ScoreP5,
                                         ScoreTS = @ScoreTS, ScoreVS = @ScoreVS, ScorePS = @ScorePS,
                                         LevelTS = @LevelTS, LevelVS = @LevelVS, LevelPS = @LevelPS, OverallLevel = @OverallLevel,
                                         HighRiskFlags = @HighRiskFlags,
                                         VisualCompensationFlags = @VisualCompensationFlags,
                                         SddsFlag = @SddsFlag,
                                         ArousalInterferenceFlag = @ArousalInterferenceFlag,
                                         WarningText = @WarningText,
                                         Conclusion = @Conclusion,
                                         UpdatedAt = GETDATE()
                                     WHERE EvalId = @EvalId;
                                 END
                                 ELSE
                                 BEGIN
                                     INSERT INTO dbo.SensoryDiscriminationResult
                                     (EvalId, ChildName,
                                      ScoreT1, ScoreT2, ScoreT3, ScoreT4, ScoreT5,
                                      ScoreV1, ScoreV2, ScoreV3, ScoreV4, ScoreV5,
                                      ScoreP1, ScoreP2, ScoreP3, ScoreP4, ScoreP5,
                                      ScoreTS, ScoreVS, ScorePS,
                                      LevelTS, LevelVS, LevelPS, OverallLevel,
                                      HighRiskFlags, VisualCompensationFlags, SddsFlag, ArousalInterferenceFlag,
                                      WarningText, Conclusion, CreatedAt)
                                     VALUES
                                     (@EvalId, @ChildName,
                                      @ScoreT1, @ScoreT2, @ScoreT3, @ScoreT4, @ScoreT5,
                                      @ScoreV1, @ScoreV2, @ScoreV3, @ScoreV4, @ScoreV5,
                                      @ScoreP1, @ScoreP2, @ScoreP3, @ScoreP4, @ScoreP5,
                                      @ScoreTS, @ScoreVS, @ScorePS,
                                      @LevelTS, @LevelVS, @LevelPS, @OverallLevel,
                                      @HighRiskFlags, @VisualCompensationFlags, @SddsFlag, @ArousalInterferenceFlag,
                                      @WarningText, @Conclusion, GETDATE());
                                 END";

            SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@EvalId", result.EvalId),
                new SqlParameter("@ChildName", result.ChildName),
                new SqlParameter("@ScoreT1", result.ScoreT1),
                new SqlParameter("@ScoreT2", result.ScoreT2),
                new SqlParameter("@ScoreT3", result.ScoreT3),
                new SqlParameter("@ScoreT4", result.ScoreT4),
                new SqlParameter("@ScoreT5", result.ScoreT5),
                new SqlParameter("@ScoreV1", result.ScoreV1),
                new SqlParameter("@ScoreV2", result.ScoreV2),
                new SqlParameter("@ScoreV3", result.ScoreV3),
                new SqlParameter("@ScoreV4", result.ScoreV4),
                new SqlParameter("@ScoreV5", result.ScoreV5),
                new SqlParameter("@ScoreP1", result.ScoreP1),
                new SqlParameter("@ScoreP2", result.ScoreP2),
                new SqlParameter("@ScoreP3", result.ScoreP3),
                new SqlParameter("@ScoreP4", result.ScoreP4),
                new SqlParameter("@ScoreP5", result.ScoreP5),
                new SqlParameter("@ScoreTS", result.ScoreTS),
                new SqlParameter("@ScoreVS", result.ScoreVS),
                new SqlParameter("@ScorePS", result.ScorePS),
                new SqlParameter("@LevelTS", result.LevelTS),
                new SqlParameter("@LevelVS", result.LevelVS),
                new SqlParameter("@LevelPS", result.LevelPS),
                new SqlParameter("@OverallLevel", result.OverallLevel),
                new SqlParameter("@HighRiskFlags", result.HighRiskFlags ?? (object)DBNull.Value),
                new SqlParameter("@VisualCompensationFlags", result.VisualCompensationFlags ?? (object)DBNull.Value),
                new SqlParameter("@SddsFlag", result.SddsFlag),
                new SqlParameter("@ArousalInterferenceFlag", result.ArousalInterferenceFlag),
                new SqlParameter("@WarningText", result.WarningText ?? (object)DBNull.Value),
                new SqlParameter("@Conclusion", result.Conclusion ?? (object)DBNull.Value));
        }

        /// <summary>
        /// The score columns and CreatedAt are read as required, and a DBNull there makes Convert
        /// throw. The nullable text columns map DBNull to null, unlike ChildName and the Level
        /// columns, where DBNull becomes an empty string. The two flags read false on DBNull, and
        /// UpdatedAt is null until SaveResult has updated the row.
        /// </summary>
        private static SensoryDiscriminationAssessmentResult MapResult(DataRow row)
        {
            return new SensoryDiscriminationAssessmentResult
            {
                ResultId = Convert.ToInt64(row["ResultId"]),
                EvalId = Convert.ToInt64(row["EvalId"]),
                ChildName = row["ChildName"].ToString(),
                ScoreT1 = Convert.ToInt32(row["ScoreT1"]),
                ScoreT2 = Convert.ToInt32(row["ScoreT2"]),
                ScoreT3 = Convert.ToInt32(row["ScoreT3"]),
                ScoreT4 = Convert.ToInt32(row["ScoreT4"]),
                ScoreT5 = Convert.ToInt32(row["ScoreT5"]),
                ScoreV1 = Convert.ToInt32(row["ScoreV1"]),
                ScoreV2 = Convert.ToInt32(row["ScoreV2"]),
                ScoreV3 = Convert.ToInt32(row["ScoreV3"]),
                ScoreV4 = Convert.ToInt32(row["ScoreV4"]),
                ScoreV5 = Convert.ToInt32(row["ScoreV5"]),
                ScoreP1 = Convert.ToInt32(row["ScoreP1"]),
                ScoreP2 = Convert.ToInt32(row["ScoreP2"]),
                ScoreP3 = Convert.ToInt32(row["ScoreP3"]),
                ScoreP4 = Convert.ToInt32(row["ScoreP4"]),
                ScoreP5 = Convert.ToInt32(row["ScoreP5"]),
                ScoreTS = Convert.ToInt32(row["ScoreTS"]),
                ScoreVS = Convert.ToInt32(row["ScoreVS"]),
                ScorePS = Convert.ToInt32(row["ScorePS"]),
                LevelTS = row["LevelTS"].ToString(),
                LevelVS = row["LevelVS"].ToString(),
                LevelPS = row["LevelPS"].ToString(),
                OverallLevel = row["OverallLevel"].ToString(),
                HighRiskFlags = row["HighRiskFlags"] == DBNull.Value ? null : row["HighRiskFlags"].ToString(),
                VisualCompensationFlags = row["VisualCompensationFlags"] == DBNull.Value ? null : row["VisualCompensationFlags"].ToString(),
                SddsFlag = row["SddsFlag"] != DBNull.Value && Convert.ToBoolean(row["SddsFlag"]),
                ArousalInterferenceFlag = row["ArousalInterferenceFlag"] != DBNull.Value && Convert.ToBoolean(row["ArousalInterferenceFlag"]),
                WarningText = row["WarningText"] == DBNull.Value ? null : row["WarningText"].ToString(),
                Conclusion = row["Conclusion"] == DBNull.Value ? null : row["Conclusion"].ToString(),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
            };
        }
    }
}
