/*
 * Persists the sensory regulation assessment in SQL Server through SqlDbHelper: a versioned
 * question bank, the answers recorded for each evaluation, and one computed result row per
 * evaluation. Question versions share a QuestionCode, and the IsActive flag decides which rows
 * GetQuestions serves; CreateNewVersion and PublishVersionByVersionNo move that flag. Answers are
 * replaced wholesale per EvalId, and InputSource is written or filtered only when the database has
 * that column, checked at run time. Results are upserted by EvalId. The class holds no state, and
 * every call opens its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.DAL.Repositories
{
    public class SensoryRegulationAssessmentRepository
    {
        /// <summary>
        /// Serves only active rows, ordered by type and then SortOrder; the inner join drops
        /// questions whose TypeId has no matching type row.
        /// </summary>
        public List<SensoryRegulationQuestion> GetQuestions()
        {
            var sql = @"SELECT q.QuestionId, q.TypeId, t.TypeCode, t.TypeName, t.SenseSystem, t.PatternType,
                                        q.QuestionCode, q.Content, q.EvalAngle, q.SortOrder,
                                        q.VersionNo, q.IsActive
                                 FROM dbo.SensoryRegulationQuestion q
                                 INNER JOIN dbo.SensoryRegulationType t ON t.TypeId = q.TypeId
                                 WHERE q.IsActive = 1
                                 ORDER BY q.TypeId, q.SortOrder";
            var dt = SqlDbHelper.ExecuteDataTable(sql);
            var list = new List<SensoryRegulationQuestion>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(MapQuestion(row));
            }
            return list;
        }

        /// <summary>
        /// Returns every version, active or not, grouped by QuestionCode with versions ascending,
        /// e.g. Q01 v1, Q01 v2, Q02 v1.
        /// </summary>
        public List<SensoryRegulationQuestion> GetAllQuestionsForManagement()
        {
            var sql = @"SELECT q.QuestionId, q.TypeId, t.TypeCode, t.TypeName, t.SenseSystem, t.PatternType,
                                        q.QuestionCode, q.Content, q.EvalAngle, q.SortOrder,
                                        q.VersionNo, q.IsActive
                                 FROM dbo.SensoryRegulationQuestion q
                                 INNER JOIN dbo.SensoryRegulationType t ON t.TypeId = q.TypeId
                                 ORDER BY q.QuestionCode, q.VersionNo";
            var dt = SqlDbHelper.ExecuteDataTable(sql);
            var list = new List<SensoryRegulationQuestion>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(MapQuestion(row));
            }
            return list;
        }

        /// <summary>
        /// Edits the given row in place without creating a version, so a published question changes
        /// directly; a null evalAngle is stored as NULL.
        /// </summary>
        public void UpdateQuestion(int questionId, string content, string evalAngle, int sortOrder)
        {
            const string sql = @"UPDATE dbo.SensoryRegulationQuestion
                                 SET Content = @Content, EvalAngle = @EvalAngle, SortOrder = @SortOrder
                                 WHERE QuestionId = @QuestionId";
            SqlDbHelper.ExecuteNonQuery(
                sql,
                new SqlParameter("@QuestionId", questionId),
                new SqlParameter("@Content", content),
                new SqlParameter("@EvalAngle", (object)evalAngle ?? DBNull.Value),
                new SqlParameter("@SortOrder", sortOrder));
        }

        /// <summary>
        /// Copies the row identified by questionId, not necessarily the latest version, into a new
        /// row numbered one above the highest VersionNo for its code, after deactivating every row
        /// of that code. Example: Q01 has versions 1 and 2 and questionId points at version 1;
        /// version 1's content is copied as version 3, which becomes the only active Q01 row.
        /// Returns the new QuestionId taken from SCOPE_IDENTITY.
        /// </summary>
        public int CreateNewVersion(int questionId)
        {
            var sql = @"
                DECLARE @Code VARCHAR(20), @TypeId INT, @Content NVARCHAR(MAX), @EvalAngle NVARCHAR(100),
                        @SortOrder INT, @MaxVer INT;
                SELECT @Code = QuestionCode, @TypeId = TypeId, @Content = Content,
                       @EvalAngle = EvalAngle, @SortOrder = SortOrder
                FROM dbo.SensoryRegulationQuestion WHERE QuestionId = @QuestionId;

                SELECT @MaxVer = ISNULL(MAX(VersionNo), 1) FROM dbo.SensoryRegulationQuestion WHERE QuestionCode = @Code;

                UPDATE dbo.SensoryRegulationQuestion SET IsActive = 0 WHERE QuestionCode = @Code;

                INSERT INTO dbo.SensoryRegulationQuestion(TypeId, QuestionCode, Content, EvalAngle, SortOrder, VersionNo, IsActive)
                VALUES(@TypeId, @Code, @Content, @EvalAngle, @SortOrder, @MaxVer + 1, 1);

                SELECT CAST(SCOPE_IDENTITY() AS INT);";
            var scalar = SqlDbHelper.ExecuteScalar(sql, new SqlParameter("@QuestionId", questionId));
            // A null or DBNull scalar maps to 0, so callers can test the result against 0.
            return scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
        }

        /// <summary>
        /// Deactivates every active question across all codes, then activates every row carrying
        /// versionNo; reversing the two statements would leave nothing active. A code with no row
        /// of that number ends up with no active row, e.g. publishing 3 when Q02 has only version 1
        /// removes Q02 from GetQuestions.
        /// </summary>
        public void PublishVersionByVersionNo(int versionNo)
        {
            SqlDbHelper.ExecuteNonQuery(@"
                UPDATE dbo.SensoryRegulationQuestion
                SET IsActive = 0
                WHERE IsActive = 1;

                UPDATE dbo.SensoryRegulationQuestion
                SET IsActive = 1
                WHERE VersionNo = @VersionNo;",
                new SqlParameter("@VersionNo", versionNo));
        }

        /// <summary>
        /// Columns missing from the row's table fall back instead of throwing: VersionNo becomes 1
        /// and IsActive false, and a NULL in either does the same. EvalAngle keeps NULL as null,
        /// while the other text columns turn NULL into an empty string through DBNull.ToString.
        /// </summary>
        private static SensoryRegulationQuestion MapQuestion(DataRow row)
        {
            return new SensoryRegulationQuestion
            {
                QuestionId = Convert.ToInt32(row["QuestionId"]),
                TypeId = Convert.ToInt32(row["TypeId"]),
                TypeCode = row["TypeCode"].ToString(),
                TypeName = row["TypeName"].ToString(),
                SenseSystem = row["SenseSystem"].ToString(),
                PatternType = row["PatternType"].ToString(),
                QuestionCode = row["QuestionCode"].ToString(),
                Content = row["Content"].ToString(),
                EvalAngle = row["EvalAngle"] == DBNull.Value ? null : row["EvalAngle"].ToString(),
                SortOrder = Convert.ToInt32(row["SortOrder"]),
                VersionNo = row.Table.Columns.Contains("VersionNo") && row["VersionNo"] != DBNull.Value ? Convert.ToInt32(row["VersionNo"]) : 1,
                IsActive = row.Table.Columns.Contains("IsActive") && row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"])
            };
        }

        /// <summary>
        /// The inner join omits answers whose question row no longer exists, and with no ORDER BY
        /// the list order is whatever SQL Server returns.
        /// </summary>
        public List<SensoryRegulationAnswerItem> GetAnswers(long evalId)
        {
            var sql = @"SELECT a.QuestionId, q.QuestionCode, a.AnswerValue
                                 FROM dbo.SensoryRegulationAnswer a
                                 INNER JOIN dbo.SensoryRegulationQuestion q ON q.QuestionId = a.QuestionId
                                 WHERE a.EvalId = @EvalId";
            var dt = SqlDbHelper.ExecuteDataTable(sql, new SqlParameter("@EvalId", evalId));
            var list = new List<SensoryRegulationAnswerItem>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(new SensoryRegulationAnswerItem
                {
                    QuestionId = Convert.ToInt32(row["QuestionId"]),
                    QuestionCode = row["QuestionCode"].ToString(),
                    AnswerValue = Convert.ToInt32(row["AnswerValue"])
                });
            }
            return list;
        }

        /// <summary>
        /// Replaces the full answer set of an evaluation in one batch: a delete, then one INSERT
        /// per item, all inside a transaction. A null or empty list therefore leaves the evaluation
        /// with no answers.
        /// </summary>
        public void SaveAnswers(long evalId, List<SensoryRegulationAnswerItem> answers, string inputSource = "WEB")
        {
            var safeAnswers = answers ?? new List<SensoryRegulationAnswerItem>();
            // A blank source becomes "WEB"; others are trimmed and upper-cased, so " parent " is
            // stored as "PARENT", the value HasNonParentAnswers compares against.
            var normalizedSource = string.IsNullOrWhiteSpace(inputSource) ? "WEB" : inputSource.Trim().ToUpperInvariant();
            // Probed on every call so the same code runs against schemas with or without the
            // InputSource column; when the column is absent, normalizedSource is not used.
            var hasInputSourceColumn = Convert.ToInt32(SqlDbHelper.ExecuteScalar(@"SELECT CASE WHEN COL_LENGTH('dbo.SensoryRegulationAnswer', 'InputSource') IS NULL THEN 0 ELSE 1 END")) == 1;

            var sbSql = new System.Text.StringBuilder();
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@EvalId", evalId)
            };
            if (hasInputSourceColumn)
            {
                parameters.Add(new SqlParameter("@InputSource", normalizedSource));
            }
            // XACT_ABORT makes any runtime error roll back the whole transaction, so a failing
            // insert leaves the earlier answers in place rather than a half-replaced set.
            sbSql.AppendLine("SET XACT_ABORT ON; BEGIN TRAN;");
            sbSql.AppendLine("DELETE FROM dbo.SensoryRegulationAnswer WHERE EvalId = @EvalId;");
            // Each item gets indexed parameter names, e.g. the third answer uses @QuestionId2 and
            // @AnswerValue2, while @EvalId and @InputSource are shared by all inserts. The
            // parameter count grows by two per answer, and SQL Server caps the parameters of one
            // request.
            for (var i = 0; i < safeAnswers.Count; i++)
            {
                var item = safeAnswers[i];
                if (hasInputSourceColumn)
                {
                    sbSql.AppendLine($@"INSERT INTO dbo.SensoryRegulationAnswer(EvalId, QuestionId, AnswerValue, InputSource, CreatedAt)
VALUES(@EvalId, @QuestionId{i}, @AnswerValue{i}, @InputSource, GETDATE());");
                }
                else
                {
                    sbSql.AppendLine($@"INSERT INTO dbo.SensoryRegulationAnswer(EvalId, QuestionId, AnswerValue, CreatedAt)
VALUES(@EvalId, @QuestionId{i}, @AnswerValue{i}, GETDATE());");
                }
                parameters.Add(new SqlParameter("@QuestionId" + i, item.QuestionId));
                parameters.Add(new SqlParameter("@AnswerValue" + i, item.AnswerValue));
            }

            sbSql.AppendLine("COMMIT TRAN;");
            // The whole batch runs in one round trip on one connection, which the BEGIN/COMMIT
            // pair depends on.
            SqlDbHelper.ExecuteNonQuery(sbSql.ToString(), parameters.ToArray());
        }

        /// <summary>
        /// Without an InputSource column every stored answer counts; otherwise only rows whose
        /// source is not PARENT, with NULL treated as WEB. The filtered query goes through
        /// sp_executesql because SQL Server compiles the whole batch first, and a direct reference
        /// to a missing column would fail even in the branch not taken; quotes are doubled inside
        /// the dynamic string.
        /// </summary>
        public bool HasNonParentAnswers(long evalId)
        {
            var sql = @"
IF COL_LENGTH('dbo.SensoryRegulationAnswer', 'InputSource') IS NULL
BEGIN
    SELECT CASE WHEN EXISTS (
        SELECT 1 FROM dbo.SensoryRegulationAnswer WHERE EvalId = @EvalId
    ) THEN 1 ELSE 0 END;
END
ELSE
BEGIN
    EXEC sp_executesql N'SELECT CASE WHEN EXISTS (
        SELECT 1
        FROM dbo.SensoryRegulationAnswer
        WHERE EvalId = @EvalId
          AND ISNULL(InputSource, ''WEB'') <> ''PARENT''
    ) THEN 1 ELSE 0 END;', N'@EvalId BIGINT', @EvalId = @EvalId;
END";
            var value = SqlDbHelper.ExecuteScalar(sql, new SqlParameter("@EvalId", evalId));
            // A null scalar counts as no answers.
            return Convert.ToInt32(value ?? 0) == 1;
        }

        /// <summary>
        /// Returns null when the evaluation has no result; if several rows match, only the first is
        /// mapped.
        /// </summary>
        public SensoryRegulationAssessmentResult GetResult(long evalId)
        {
            var sql = @"SELECT ResultId, EvalId, ChildName,
                                        ScoreA1, ScoreA2, ScoreB1, ScoreB2, ScoreC1,
                                        LevelA1, LevelA2, LevelB1, LevelB2, LevelC1,
                                        DominantType, DominantTypeName, OverallLevel,
                                        WarningText, Conclusion, CreatedAt, UpdatedAt
                                 FROM dbo.SensoryRegulationResult
                                 WHERE EvalId = @EvalId";
            var dt = SqlDbHelper.ExecuteDataTable(sql, new SqlParameter("@EvalId", evalId));
            if (dt.Rows.Count == 0) return null;
            return MapResult(dt.Rows[0]);
        }

        /// <summary>
        /// EXISTS makes the scalar 0 or 1 however many rows match.
        /// </summary>
        public bool HasResult(long evalId)
        {
            var sql = @"SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.SensoryRegulationResult WHERE EvalId = @EvalId) THEN 1 ELSE 0 END";
            var value = SqlDbHelper.ExecuteScalar(sql, new SqlParameter("@EvalId", evalId));
            return Convert.ToInt32(value ?? 0) == 1;
        }

        /// <summary>
        /// Returns the number of rows removed, 0 when the evaluation had no result.
        /// </summary>
        public int DeleteResult(long evalId)
        {
            return SqlDbHelper.ExecuteNonQuery("DELETE FROM dbo.SensoryRegulationResult WHERE EvalId = @EvalId", new SqlParameter("@EvalId", evalId));
        }

        /// <summary>
        /// Upserts by EvalId: an existing row is updated and gets UpdatedAt while CreatedAt stays
        /// untouched; a new row gets CreatedAt, and this statement sets no UpdatedAt for it.
        /// </summary>
        public void SaveResult(SensoryRegulationAssessmentResult result)
        {
            var sql = @"IF EXISTS (SELECT 1 FROM dbo.SensoryRegulationResult WHERE EvalId = @EvalId)
                                 BEGIN
                                     UPDATE dbo.SensoryRegulationResult
                                     SET ChildName = @ChildName,
                                         ScoreA1 = @ScoreA1,
                                         ScoreA2 = @ScoreA2,
                                         ScoreB1 = @ScoreB1,
                                         ScoreB2 = @ScoreB2,
                                         ScoreC1 = @ScoreC1,
                                         LevelA1 = @LevelA1,
                                         LevelA2 = @LevelA2,
                                         LevelB1 = @LevelB1,
                                         LevelB2 = @LevelB2,
                                         LevelC1 = @LevelC1,
                                         DominantType = @DominantType,
                                         DominantTypeName = @DominantTypeName,
                                         OverallLevel = @OverallLevel,
                                         WarningText = @WarningText,
                                         Conclusion = @Conclusion,
                                         UpdatedAt = GETDATE()
                                     WHERE EvalId = @EvalId;
                                 END
                                 ELSE
                                 BEGIN
                                     INSERT INTO dbo.SensoryRegulationResult
                                     (EvalId, ChildName, ScoreA1, ScoreA2, ScoreB1, ScoreB2, ScoreC1,
                                      LevelA1, LevelA2, LevelB1, LevelB2, LevelC1,
                                      DominantType, DominantTypeName, OverallLevel,
                                      WarningText, Conclusion, CreatedAt)
                                     VALUES
                                     (@EvalId, @ChildName, @ScoreA1, @ScoreA2, @ScoreB1, @ScoreB2, @ScoreC1,
                                      @LevelA1, @LevelA2, @LevelB1, @LevelB2, @LevelC1,
                                      @DominantType, @DominantTypeName, @OverallLevel,
                                      @WarningText, @Conclusion, GETDATE());
                                 END";

            // Only WarningText and Conclusion are converted from null to DBNull; every other value
            // is passed exactly as it is on result.
            SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@EvalId", result.EvalId),
                new SqlParameter("@ChildName", result.ChildName),
                new SqlParameter("@ScoreA1", result.ScoreA1),
                new SqlParameter("@ScoreA2", result.ScoreA2),
                new SqlParameter("@ScoreB1", result.ScoreB1),
                new SqlParameter("@ScoreB2", result.ScoreB2),
                new SqlParameter("@ScoreC1", result.ScoreC1),
                new SqlParameter("@LevelA1", result.LevelA1),
                new SqlParameter("@LevelA2", result.LevelA2),
                new SqlParameter("@LevelB1", result.LevelB1),
                new SqlParameter("@LevelB2", result.LevelB2),
                new SqlParameter("@LevelC1", result.LevelC1),
                new SqlParameter("@DominantType", result.DominantType),
                new SqlParameter("@DominantTypeName", result.DominantTypeName),
                new SqlParameter("@OverallLevel", result.OverallLevel),
                new SqlParameter("@WarningText", (object)result.WarningText ?? DBNull.Value),
                new SqlParameter("@Conclusion", (object)result.Conclusion ?? DBNull.Value));
        }

        /// <summary>
        /// Scores, ids and CreatedAt are converted without NULL checks, so a NULL there throws;
        /// WarningText, Conclusion and UpdatedAt map NULL to null, and a NULL level or type column
        /// becomes an empty string.
        /// </summary>
        private static SensoryRegulationAssessmentResult MapResult(DataRow row)
        {
            return new SensoryRegulationAssessmentResult
            {
                ResultId = Convert.ToInt64(row["ResultId"]),
                EvalId = Convert.ToInt64(row["EvalId"]),
                ChildName = row["ChildName"].ToString(),
                ScoreA1 = Convert.ToInt32(row["ScoreA1"]),
                ScoreA2 = Convert.ToInt32(row["ScoreA2"]),
                ScoreB1 = Convert.ToInt32(row["ScoreB1"]),
                ScoreB2 = Convert.ToInt32(row["ScoreB2"]),
                ScoreC1 = Convert.ToInt32(row["ScoreC1"]),
                LevelA1 = row["LevelA1"].ToString(),
                LevelA2 = row["LevelA2"].ToString(),
                LevelB1 = row["LevelB1"].ToString(),
                LevelB2 = row["LevelB2"].ToString(),
                LevelC1 = row["LevelC1"].ToString(),
                DominantType = row["DominantType"].ToString(),
                DominantTypeName = row["DominantTypeName"].ToString(),
                OverallLevel = row["OverallLevel"].ToString(),
                WarningText = row["WarningText"] == DBNull.Value ? null : row["WarningText"].ToString(),
                Conclusion = row["Conclusion"] == DBNull.Value ? null : row["Conclusion"].ToString(),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
            };
        }
    }
}
