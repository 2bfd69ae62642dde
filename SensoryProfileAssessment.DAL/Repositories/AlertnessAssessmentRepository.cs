/*
 * Reads and writes the alertness questionnaire data in SQL Server through SqlDbHelper: the
 * versioned question bank, the answers for each evaluation, the single result row for each
 * evaluation, and intervention template items. Each method sends one SQL text or batch, with
 * values passed as SqlParameter objects, and turns the returned DataTable rows into entities,
 * either through MapQuestion and MapResult or inline. Versions of a question share a QuestionCode,
 * and CreateNewVersion and PublishVersionByVersionNo move the IsActive flag that GetQuestions
 * filters on. Answers and results are keyed by EvalId: SaveAnswers replaces the whole answer set,
 * and SaveResult inserts or updates the one result row. The answer table's InputSource column is
 * checked for at run time, so SaveAnswers and HasNonParentAnswers work whether or not the column
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.DAL.Repositories
{
    public class AlertnessAssessmentRepository
    {
        /// <summary>
        /// Returns only the active questions, in SortOrder order, with each question's dimension
        /// code and name joined in. A question whose DimensionId has no matching AlertnessDimension
        /// row is dropped by the inner join.
        /// </summary>
        public List<AlertnessQuestion> GetQuestions()
        {
            DataTable dt = SqlDbHelper.ExecuteDataTable(
                @"SELECT q.Id, q.DimensionId, d.Code AS DimensionCode, d.Name AS DimensionName,
                                        q.QuestionCode, q.Content, q.SortOrder,
                                        q.VersionNo, q.IsActive
                                 FROM dbo.AlertnessQuestion q
                                 INNER JOIN dbo.AlertnessDimension d ON d.Id = q.DimensionId
                                 WHERE q.IsActive = 1
                                 ORDER BY q.SortOrder");

            List<AlertnessQuestion> list = new List<AlertnessQuestion>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(MapQuestion(row));
            }

            return list;
        }

        /// <summary>
        /// Returns every question, active or not, ordered by QuestionCode and then VersionNo, so
        /// all versions of one question come out next to each other, oldest first.
        /// </summary>
        public List<AlertnessQuestion> GetAllQuestionsForManagement()
        {
            DataTable dt = SqlDbHelper.ExecuteDataTable(
                @"SELECT q.Id, q.DimensionId, d.Code AS DimensionCode, d.Name AS DimensionName,
                                        q.QuestionCode, q.Content, q.SortOrder,
                                        q.VersionNo, q.IsActive
                                 FROM dbo.AlertnessQuestion q
                                 INNER JOIN dbo.AlertnessDimension d ON d.Id = q.DimensionId
                                 ORDER BY q.QuestionCode, q.VersionNo");

            List<AlertnessQuestion> list = new List<AlertnessQuestion>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(MapQuestion(row));
            }

            return list;
        }

        /// <summary>
        /// Edits the row with this Id in place. It does not create a new version or change
        /// IsActive, so an edit to an active row shows up at once in GetQuestions.
        /// </summary>
        public void UpdateQuestion(int id, string content, int sortOrder)
        {
            SqlDbHelper.ExecuteNonQuery(
                @"UPDATE dbo.AlertnessQuestion
                                 SET Content = @Content, SortOrder = @SortOrder
                                 WHERE Id = @Id",
                new SqlParameter("@Id", id),
                new SqlParameter("@Content", content),
                new SqlParameter("@SortOrder", sortOrder));
        }

        public int CreateNewVersion(int id)
        {
            // 获取当前题目信息
            object result = SqlDbHelper.ExecuteScalar(
                @"
                DECLARE @Code VARCHAR(20), @DimId INT, @Content NVARCHAR(MAX), @SortOrder INT, @MaxVer INT;
                SELECT @Code = QuestionCode, @DimId = DimensionId, @Content = Content, @SortOrder = SortOrder
                FROM dbo.AlertnessQuestion WHERE Id = @Id;

                SELECT @MaxVer = ISNULL(MAX(VersionNo), 1) FROM dbo.AlertnessQuestion WHERE QuestionCode = @Code;

                UPDATE dbo.AlertnessQuestion SET IsActive = 0 WHERE QuestionCode = @Code;

                INSERT INTO dbo.AlertnessQuestion(DimensionId, QuestionCode, Content, SortOrder, VersionNo, IsActive)
                VALUES(@DimId, @Code, @Content, @SortOrder, @MaxVer + 1, 1);

                SELECT CAST(SCOPE_IDENTITY() AS INT);",
                new SqlParameter("@Id", id));

            return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
        }

        /// <summary>
        /// Deactivates every active question, then activates all rows whose VersionNo equals
        /// versionNo, whatever their QuestionCode. A code with no row at that version ends up with
        /// no active question, and GetQuestions leaves it out.
        /// </summary>
        public void PublishVersionByVersionNo(int versionNo)
        {
            SqlDbHelper.ExecuteNonQuery(@"
                UPDATE dbo.AlertnessQuestion
                SET IsActive = 0
                WHERE IsActive = 1;

                UPDATE dbo.AlertnessQuestion
                SET IsActive = 1
                WHERE VersionNo = @VersionNo;",
                new SqlParameter("@VersionNo", versionNo));
        }

        /// <summary>
        /// The Columns.Contains checks let this mapper accept result sets that lack VersionNo or
        /// IsActive. A missing or null VersionNo becomes 1, and a missing or null IsActive becomes
        /// false.
        /// </summary>
        private static AlertnessQuestion MapQuestion(DataRow row)
        {
            return new AlertnessQuestion
            {
                Id = Convert.ToInt32(row["Id"]),
                DimensionId = Convert.ToInt32(row["DimensionId"]),
                DimensionCode = row["DimensionCode"].ToString(),
                DimensionName = row["DimensionName"].ToString(),
                QuestionCode = row["QuestionCode"].ToString(),
                Content = row["Content"].ToString(),
                SortOrder = Convert.ToInt32(row["SortOrder"]),
                VersionNo = row.Table.Columns.Contains("VersionNo") && row["VersionNo"] != DBNull.Value ? Convert.ToInt32(row["VersionNo"]) : 1,
                IsActive = row.Table.Columns.Contains("IsActive") && row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"])
            };
        }

        /// <summary>
        /// Returns the stored answers for one evaluation with each question's code joined in. Rows
        /// carry no order, because the query has no ORDER BY.
        /// </summary>
        public List<AlertnessAnswerItem> GetAnswers(long evalId)
        {
            DataTable dt = SqlDbHelper.ExecuteDataTable(
                @"SELECT a.QuestionId, q.QuestionCode, a.AnswerValue
                                 FROM dbo.AlertnessAssessmentAnswer a
                                 INNER JOIN dbo.AlertnessQuestion q ON q.Id = a.QuestionId
                                 WHERE a.EvalId = @EvalId",
                new SqlParameter("@EvalId", evalId));

            List<AlertnessAnswerItem> list = new List<AlertnessAnswerItem>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(new AlertnessAnswerItem
                {
                    QuestionId = Convert.ToInt32(row["QuestionId"]),
                    QuestionCode = row["QuestionCode"].ToString(),
                    AnswerValue = Convert.ToInt32(row["AnswerValue"])
                });
            }

            return list;
        }

        /// <summary>
        /// Replaces the evaluation's whole answer set. A null list is treated as empty, so the call
        /// then only deletes the existing answers. The input source is trimmed and upper-cased, so
        /// " parent " is stored as "PARENT", and blank or null becomes "WEB".
        /// </summary>
        public void SaveAnswers(long evalId, List<AlertnessAnswerItem> answers, string inputSource = "WEB")
        {
            List<AlertnessAnswerItem> safeAnswers = answers ?? new List<AlertnessAnswerItem>();
            string normalizedInputSource = string.IsNullOrWhiteSpace(inputSource) ? "WEB" : inputSource.Trim().ToUpperInvariant();
            // Checks on each call whether the answer table has an InputSource column. The INSERT
            // text and the @InputSource parameter are chosen from this result, so both table
            // layouts work.
            bool hasInputSourceColumn = Convert.ToInt32(SqlDbHelper.ExecuteScalar(
                @"SELECT CASE WHEN COL_LENGTH('dbo.AlertnessAssessmentAnswer', 'InputSource') IS NULL THEN 0 ELSE 1 END")) == 1;

            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("@EvalId", evalId)
            };

            if (hasInputSourceColumn)
            {
                parameters.Add(new SqlParameter("@InputSource", normalizedInputSource));
            }

            // With XACT_ABORT ON, a run-time error in any statement rolls back the whole
            // transaction. The DELETE and all the INSERTs therefore take effect together or not at
            // all.
            sql.AppendLine("SET XACT_ABORT ON; BEGIN TRAN;");
            sql.AppendLine("DELETE FROM dbo.AlertnessAssessmentAnswer WHERE EvalId = @EvalId;");

            // Each answer gets its own numbered parameters, for example @QuestionId0 and
            // @AnswerValue0, so every INSERT in the batch binds its own values. Each answer adds
            // two parameters, so the count grows with the list.
            for (int i = 0; i < safeAnswers.Count; i++)
            {
                AlertnessAnswerItem item = safeAnswers[i];
                if (hasInputSourceColumn)
                {
                    sql.AppendLine($@"INSERT INTO dbo.AlertnessAssessmentAnswer(EvalId, QuestionId, AnswerValue, InputSource, CreatedAt)
VALUES(@EvalId, @QuestionId{i}, @AnswerValue{i}, @InputSource, GETDATE());");
                }
                else
                {
                    sql.AppendLine($@"INSERT INTO dbo.AlertnessAssessmentAnswer(EvalId, QuestionId, AnswerValue, CreatedAt)
VALUES(@EvalId, @QuestionId{i}, @AnswerValue{i}, GETDATE());");
                }

                parameters.Add(new SqlParameter("@QuestionId" + i, item.QuestionId));
                parameters.Add(new SqlParameter("@AnswerValue" + i, item.AnswerValue));
            }

            // The whole batch, including the transaction statements and every numbered parameter,
            // goes to the server in one ExecuteNonQuery call.
            sql.AppendLine("COMMIT TRAN;");
            SqlDbHelper.ExecuteNonQuery(sql.ToString(), parameters.ToArray());
        }

        /// <summary>
        /// Tells whether the evaluation has any answer not marked as coming from PARENT. Without an
        /// InputSource column, any answer at all counts. With the column, rows whose InputSource is
        /// null are read as WEB and so do count.
        /// </summary>
        public bool HasNonParentAnswers(long evalId)
        {
            object result = SqlDbHelper.ExecuteScalar(
                @"
IF COL_LENGTH('dbo.AlertnessAssessmentAnswer', 'InputSource') IS NULL
BEGIN
    SELECT CASE WHEN EXISTS (
        SELECT 1 FROM dbo.AlertnessAssessmentAnswer WHERE EvalId = @EvalId
    ) THEN 1 ELSE 0 END;
END
ELSE
BEGIN
    EXEC sp_executesql N'SELECT CASE WHEN EXISTS (
        SELECT 1
        FROM dbo.AlertnessAssessmentAnswer
        WHERE EvalId = @EvalId
          AND ISNULL(InputSource, ''WEB'') <> ''PARENT''
    ) THEN 1 ELSE 0 END;', N'@EvalId BIGINT', @EvalId = @EvalId;
END",
                new SqlParameter("@EvalId", evalId));

            return Convert.ToInt32(result ?? 0) == 1;
        }

        /// <summary>
        /// Returns null when the evaluation has no result row. Otherwise it maps only the first row
        /// returned.
        /// </summary>
        public AlertnessAssessmentResult GetResult(long evalId)
        {
            DataTable dt = SqlDbHelper.ExecuteDataTable(
                @"SELECT ResultId, EvalId, ChildName, ScoreA, ScoreB, ScoreC, ScoreD,
                                        DominantType, DominantTypeName, ThresholdResult, StrategyResult,
                                        WarningText, Conclusion, CreatedAt, UpdatedAt
                                 FROM dbo.AlertnessAssessmentResult
                                 WHERE EvalId = @EvalId",
                new SqlParameter("@EvalId", evalId));

            if (dt.Rows.Count == 0)
            {
                return null;
            }

            return MapResult(dt.Rows[0]);
        }

        /// <summary>
        /// The result ?? 0 guard turns a null scalar into false rather than letting it fail the
        /// comparison.
        /// </summary>
        public bool HasResult(long evalId)
        {
            object result = SqlDbHelper.ExecuteScalar(
                @"SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.AlertnessAssessmentResult WHERE EvalId = @EvalId) THEN 1 ELSE 0 END",
                new SqlParameter("@EvalId", evalId));

            return Convert.ToInt32(result ?? 0) == 1;
        }

        public int DeleteResult(long evalId)
        {
            return SqlDbHelper.ExecuteNonQuery(
                @"DELETE FROM dbo.AlertnessAssessmentResult WHERE EvalId = @EvalId",
                new SqlParameter("@EvalId", evalId));
        }

        /// <summary>
        /// Upserts the single result row for result.EvalId. The update branch sets UpdatedAt and
        /// leaves CreatedAt alone, and the insert branch sets CreatedAt and leaves UpdatedAt unset.
        /// WarningText and Conclusion go to the database as NULL when they are null. The EXISTS
        /// check and the write run as one batch, not inside an explicit transaction.
        /// </summary>
        public void SaveResult(AlertnessAssessmentResult result)
        {
            string sql = @"IF EXISTS (SELECT 1 FROM dbo.AlertnessAssessmentResult WHERE EvalId = @EvalId)
                                 BEGIN
                                     UPDATE dbo.AlertnessAssessmentResult
                                     SET ChildName = @ChildName,
                                         ScoreA = @ScoreA,
                                         ScoreB = @ScoreB,
                                         ScoreC = @ScoreC,
                                         ScoreD = @ScoreD,
                                         DominantType = @DominantType,
                                         DominantTypeName = @DominantTypeName,
                                         ThresholdResult = @ThresholdResult,
                                         StrategyResult = @StrategyResult,
                                         WarningText = @WarningText,
                                         Conclusion = @Conclusion,
                                         UpdatedAt = GETDATE()
                                     WHERE EvalId = @EvalId;
                                 END
                                 ELSE
                                 BEGIN
                                     INSERT INTO dbo.AlertnessAssessmentResult
                                     (EvalId, ChildName, ScoreA, ScoreB, ScoreC, ScoreD, DominantType, DominantTypeName,
                                      ThresholdResult, StrategyResult, WarningText, Conclusion, CreatedAt)
                                     VALUES
                                     (@EvalId, @ChildName, @ScoreA, @ScoreB, @ScoreC, @ScoreD, @DominantType, @DominantTypeName,
                                      @ThresholdResult, @StrategyResult, @WarningText, @Conclusion, GETDATE());
                                 END";

            SqlDbHelper.ExecuteNonQuery(
                sql,
                new SqlParameter("@EvalId", result.EvalId),
                new SqlParameter("@ChildName", result.ChildName),
                new SqlParameter("@ScoreA", result.ScoreA),
                new SqlParameter("@ScoreB", result.ScoreB),
                new SqlParameter("@ScoreC", result.ScoreC),
                new SqlParameter("@ScoreD", result.ScoreD),
                new SqlParameter("@DominantType", result.DominantType),
                new SqlParameter("@DominantTypeName", result.DominantTypeName),
                new SqlParameter("@ThresholdResult", result.ThresholdResult),
                new SqlParameter("@StrategyResult", result.StrategyResult),
                new SqlParameter("@WarningText", result.WarningText ?? (object)DBNull.Value),
                new SqlParameter("@Conclusion", result.Conclusion ?? (object)DBNull.Value));
        }

        /// <summary>
        /// The dominant type is trimmed and upper-cased before matching, so " a " looks up "A", and
        /// null becomes an empty string. The subquery picks a single template, the active one for
        /// that type with the highest VersionNo, with TemplateId breaking ties. Only that
        /// template's items are returned, in SortNo order.
        /// </summary>
        public List<AlertnessInterventionTemplateItem> GetInterventionTemplateItems(string dominantType)
        {
            DataTable dt = SqlDbHelper.ExecuteDataTable(
                @"SELECT ti.TemplateId, t.VersionNo, t.DominantType, ti.SortNo, ti.Content
                                 FROM dbo.AlertnessInterventionTemplate t
                                 INNER JOIN dbo.AlertnessInterventionTemplateItem ti ON ti.TemplateId = t.TemplateId
                                 WHERE t.DominantType = @DominantType
                                   AND t.IsActive = 1
                                   AND t.TemplateId = (
                                       SELECT TOP 1 TemplateId
                                       FROM dbo.AlertnessInterventionTemplate
                                       WHERE DominantType = @DominantType AND IsActive = 1
                                       ORDER BY VersionNo DESC, TemplateId DESC)
                                 ORDER BY ti.SortNo ASC",
                new SqlParameter("@DominantType", (dominantType ?? string.Empty).Trim().ToUpperInvariant()));

            List<AlertnessInterventionTemplateItem> list = new List<AlertnessInterventionTemplateItem>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(new AlertnessInterventionTemplateItem
                {
                    TemplateId = Convert.ToInt32(row["TemplateId"]),
                    VersionNo = row["VersionNo"].ToString(),
                    DominantType = row["DominantType"].ToString(),
                    SortNo = Convert.ToInt32(row["SortNo"]),
                    Content = row["Content"].ToString()
                });
            }

            return list;
        }

        /// <summary>
        /// Maps a result row. WarningText, Conclusion and UpdatedAt become null when the column is
        /// DBNull. Every other column is converted directly, so it is expected to hold a value.
        /// </summary>
        private static AlertnessAssessmentResult MapResult(DataRow row)
        {
            return new AlertnessAssessmentResult
            {
                ResultId = Convert.ToInt64(row["ResultId"]),
                EvalId = Convert.ToInt64(row["EvalId"]),
                ChildName = row["ChildName"].ToString(),
                ScoreA = Convert.ToInt32(row["ScoreA"]),
                ScoreB = Convert.ToInt32(row["ScoreB"]),
                ScoreC = Convert.ToInt32(row["ScoreC"]),
                ScoreD = Convert.ToInt32(row["ScoreD"]),
                DominantType = row["DominantType"].ToString(),
                DominantTypeName = row["DominantTypeName"].ToString(),
                ThresholdResult = row["ThresholdResult"].ToString(),
                StrategyResult = row["StrategyResult"].ToString(),
                WarningText = row["WarningText"] == DBNull.Value ? null : row["WarningText"].ToString(),
                Conclusion = row["Conclusion"] == DBNull.Value ? null : row["Conclusion"].ToString(),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row["UpdatedAt"] == DBNull.Value ? null : (DateTime?)Convert.ToDateTime(row["UpdatedAt"])
            };
        }
    }
}
