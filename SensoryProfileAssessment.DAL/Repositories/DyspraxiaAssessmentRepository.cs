/*
 * Stores and reads the motor-planning assessment data for one evaluation at a time: a list of
 * per-module answers and a single scored result row, all keyed by EvalId. SaveAnswers replaces the
 * whole answer set in one transactional batch, building one INSERT per item with indexed parameter
 * names, and GetAnswers reads the set back. SaveResult writes the result as an upsert in one
 * statement, HasResult checks whether that row exists, and GetResult turns it into an entity
 * through MapResult. The class keeps no state of its own and sends every statement through
 * SqlDbHelper, so its methods can be called in any order.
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
  /// <summary>
  /// Data access for motor-planning assessment answers and the scored result, keyed by EvalId.
  /// </summary>
  public class DyspraxiaAssessmentRepository
  {
    /// <summary>
    /// Answers come back ordered by ModuleCode.
    /// </summary>
    public List<DyspraxiaAssessmentAnswerItem> GetAnswers(long evalId)
    {
      string sql = @"SELECT ModuleCode, Score, Remark
                                 FROM dbo.DyspraxiaAssessmentAnswer
                                 WHERE EvalId = @EvalId
                                 ORDER BY ModuleCode";

      // An evaluation with no stored answers gives an empty list, not null.
      DataTable dt = SqlDbHelper.ExecuteDataTable(sql, new[] { new SqlParameter("@EvalId", evalId) });
      List<DyspraxiaAssessmentAnswerItem> result = new List<DyspraxiaAssessmentAnswerItem>();
      foreach (DataRow row in dt.Rows)
      {
        // Only Remark is checked for DBNull; ModuleCode and Score are converted directly, so those
        // columns are expected to hold values.
        result.Add(new DyspraxiaAssessmentAnswerItem
        {
          ModuleCode = row["ModuleCode"].ToString(),
          Score = Convert.ToInt32(row["Score"]),
          Remark = row["Remark"] == DBNull.Value ? null : row["Remark"].ToString()
        });
      }
      return result;
    }

    /// <summary>
    /// Replaces every stored answer for the evaluation. The existing rows are deleted first and
    /// then each item is inserted, all in one batch. A null or empty list just clears the answers.
    /// </summary>
    public void SaveAnswers(long evalId, List<DyspraxiaAssessmentAnswerItem> answers, string inputSource = "WEBFORM")
    {
      // Treating a null list as empty makes the loop below run zero times, so the batch holds only
      // the DELETE and the transaction statements.
      List<DyspraxiaAssessmentAnswerItem> list = answers ?? new List<DyspraxiaAssessmentAnswerItem>();
      // A blank source becomes "WEBFORM", and any other value is trimmed and upper-cased.
      string normalizedInputSource = string.IsNullOrWhiteSpace(inputSource) ? "WEBFORM" : inputSource.Trim().ToUpperInvariant();
      // Checks whether the InputSource column exists, so the same code writes to tables with or
      // without it. This check costs one extra round trip on every save.
      object hasInputSourceObj = SqlDbHelper.ExecuteScalar("SELECT CASE WHEN COL_LENGTH('dbo.DyspraxiaAssessmentAnswer', 'InputSource') IS NULL THEN 0 ELSE 1 END");
      // COL_LENGTH returns NULL for a missing column, which the CASE turns into 0, so
      // supportsInputSource is false on tables without InputSource.
      bool supportsInputSource = Convert.ToInt32(hasInputSourceObj) == 1;

      StringBuilder sb = new StringBuilder();
      // @EvalId, and @InputSource when present, are shared by every INSERT in the batch, so each
      // is added once here rather than per row.
      List<SqlParameter> paras = new List<SqlParameter>();
      paras.Add(new SqlParameter("@EvalId", evalId));
      if (supportsInputSource)
      {
        paras.Add(new SqlParameter("@InputSource", normalizedInputSource));
      }

      // The delete must come before the inserts in the batch, or the new rows would be removed
      // along with the old ones.
      sb.AppendLine("SET XACT_ABORT ON; BEGIN TRAN;");
      sb.AppendLine("DELETE FROM dbo.DyspraxiaAssessmentAnswer WHERE EvalId = @EvalId;");

      // Three items, for example, add @ModuleCode0 to @ModuleCode2, @Score0 to @Score2 and
      // @Remark0 to @Remark2, giving 10 parameters in total, or 11 when @InputSource is supported.
      for (int i = 0; i < list.Count; i++)
      {
        DyspraxiaAssessmentAnswerItem item = list[i];
        // This choice must match the one that decided whether @InputSource was added above, since
        // only this branch's SQL refers to that parameter.
        if (supportsInputSource)
        {
          // Each row gets its own indexed parameter names, such as @ModuleCode0 and @ModuleCode1,
          // so a single command can carry all the rows.
          sb.AppendLine(string.Format(@"INSERT INTO dbo.DyspraxiaAssessmentAnswer(EvalId, ModuleCode, Score, Remark, InputSource, CreatedAt)
VALUES(@EvalId, @ModuleCode{0}, @Score{0}, @Remark{0}, @InputSource, GETDATE());", i));
        }
        else
        {
          sb.AppendLine(string.Format(@"INSERT INTO dbo.DyspraxiaAssessmentAnswer(EvalId, ModuleCode, Score, Remark, CreatedAt)
VALUES(@EvalId, @ModuleCode{0}, @Score{0}, @Remark{0}, GETDATE());", i));
        }

        paras.Add(new SqlParameter("@ModuleCode" + i, item.ModuleCode));
        paras.Add(new SqlParameter("@Score" + i, item.Score));
        // A null remark is sent as DBNull, so the column is stored as SQL NULL and GetAnswers
        // reads it back as null.
        paras.Add(new SqlParameter("@Remark" + i, (object)item.Remark ?? DBNull.Value));
      }

      // With XACT_ABORT on, a failing INSERT rolls back the whole transaction, including the
      // DELETE, so the old answers stay; COMMIT is reached only when every statement succeeds.
      sb.AppendLine("COMMIT TRAN;");
      // The affected row count is discarded, so callers learn of a failure only through an
      // exception.
      SqlDbHelper.ExecuteNonQuery(sb.ToString(), paras.ToArray());
    }

    /// <summary>
    /// True when a result row exists for the evaluation. A null scalar counts as false.
    /// </summary>
    public bool HasResult(long evalId)
    {
      const string sql = "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.DyspraxiaAssessmentResult WHERE EvalId = @EvalId) THEN 1 ELSE 0 END";
      // EXISTS makes the query return exactly 1 or 0, and a null scalar is read as 0, so a missing
      // row gives false.
      return Convert.ToInt32(SqlDbHelper.ExecuteScalar(sql, new[] { new SqlParameter("@EvalId", evalId) }) ?? 0) == 1;
    }

    /// <summary>
    /// Returns null when the evaluation has no result row, without throwing; HasResult answers the
    /// same question without loading the columns.
    /// </summary>
    public DyspraxiaAssessmentResult GetResult(long evalId)
    {
      string sql = @"SELECT ResultId, EvalId, ChildName, AgeGroup,
                                        ScoreIdeation, ScorePlanning, ScoreExecution,
                                        ScoreSomato, ScoreBilateral,
                                        TotalScore, OverallLevel, DisorderTypes,
                                 CompositeFlag, WarningText, Conclusion,
                                 InterventionTemplateVersion, InterventionPlanSnapshot,
                                        CreatedAt, UpdatedAt
                                 FROM dbo.DyspraxiaAssessmentResult
                                 WHERE EvalId = @EvalId";

      DataTable dt = SqlDbHelper.ExecuteDataTable(sql, new[] { new SqlParameter("@EvalId", evalId) });
      // Only the first row is mapped; SaveResult keeps at most one row per EvalId by updating
      // instead of inserting when one exists.
      if (dt.Rows.Count == 0)
      {
        return null;
      }

      return MapResult(dt.Rows[0]);
    }

    /// <summary>
    /// Upserts the single result row per evaluation. An existing row is updated in place and keeps
    /// its ResultId and CreatedAt, while UpdatedAt is stamped. Otherwise a new row is inserted.
    /// </summary>
    public void SaveResult(DyspraxiaAssessmentResult result)
    {
      // The existence check and the write run as one batch in a single round trip. UpdatedAt is
      // not in the insert column list, so it is set only when a later save takes the update
      // branch.
      const string updateSql = @"IF EXISTS (SELECT 1 FROM dbo.DyspraxiaAssessmentResult WHERE EvalId = @EvalId)
                                 BEGIN
                                     UPDATE dbo.DyspraxiaAssessmentResult
                                     SET ChildName       = @ChildName,
                                         AgeGroup        = @AgeGroup,
                                         ScoreIdeation   = @ScoreIdeation,
                                         ScorePlanning   = @ScorePlanning,
                                         ScoreExecution  = @ScoreExecution,
                                         ScoreSomato     = @ScoreSomato,
                                         ScoreBilateral  = @ScoreBilateral,
                                         TotalScore      = @TotalScore,
                                         OverallLevel    = @OverallLevel,
                                         DisorderTypes   = @DisorderTypes,
                                         CompositeFlag   = @CompositeFlag,
                                         WarningText     = @WarningText,
                                         Conclusion      = @Conclusion,
                                         InterventionTemplateVersion = @InterventionTemplateVersion,
                                         InterventionPlanSnapshot = @InterventionPlanSnapshot,
                                         UpdatedAt       = GETDATE()
                                     WHERE EvalId = @EvalId;
                                 END
                                 ELSE
                                 BEGIN
                                     INSERT INTO dbo.DyspraxiaAssessmentResult
                                     (EvalId, ChildName, AgeGroup,
                                      ScoreIdeation, ScorePlanning, ScoreExecution,
                                      ScoreSomato, ScoreBilateral,
                                      TotalScore, OverallLevel, DisorderTypes,
                                       CompositeFlag, WarningText, Conclusion,
                                       InterventionTemplateVersion, InterventionPlanSnapshot, CreatedAt)
                                     VALUES
                                     (@EvalId, @ChildName, @AgeGroup,
                                      @ScoreIdeation, @ScorePlanning, @ScoreExecution,
                                      @ScoreSomato, @ScoreBilateral,
                                      @TotalScore, @OverallLevel, @DisorderTypes,
                                       @CompositeFlag, @WarningText, @Conclusion,
                                       @InterventionTemplateVersion, @InterventionPlanSnapshot, GETDATE());
                                 END";

      // One parameter array serves both branches, so every name used in either the UPDATE or the
      // INSERT must appear here. The optional text fields map null to DBNull, while ChildName,
      // AgeGroup and OverallLevel are passed as they are.
      SqlParameter[] paras = new[]
      {
        new SqlParameter("@EvalId", result.EvalId),
        new SqlParameter("@ChildName", result.ChildName),
        new SqlParameter("@AgeGroup", result.AgeGroup),
        new SqlParameter("@ScoreIdeation", result.ScoreIdeation),
        new SqlParameter("@ScorePlanning", result.ScorePlanning),
        new SqlParameter("@ScoreExecution", result.ScoreExecution),
        new SqlParameter("@ScoreSomato", result.ScoreSomato),
        new SqlParameter("@ScoreBilateral", result.ScoreBilateral),
        new SqlParameter("@TotalScore", result.TotalScore),
        new SqlParameter("@OverallLevel", result.OverallLevel),
        new SqlParameter("@DisorderTypes", (object)result.DisorderTypes ?? DBNull.Value),
        new SqlParameter("@CompositeFlag", result.CompositeFlag),
        new SqlParameter("@WarningText", (object)result.WarningText ?? DBNull.Value),
        new SqlParameter("@Conclusion", (object)result.Conclusion ?? DBNull.Value),
        new SqlParameter("@InterventionTemplateVersion", (object)result.InterventionTemplateVersion ?? DBNull.Value),
        new SqlParameter("@InterventionPlanSnapshot", (object)result.InterventionPlanSnapshot ?? DBNull.Value)
      };

      SqlDbHelper.ExecuteNonQuery(updateSql, paras);
    }

    /// <summary>
    /// CompositeFlag reads false when NULL, UpdatedAt becomes null when NULL, and the nullable text
    /// columns become null; the score, id and CreatedAt columns are converted directly and so must
    /// hold values.
    /// </summary>
    private static DyspraxiaAssessmentResult MapResult(DataRow row)
    {
      return new DyspraxiaAssessmentResult
      {
        ResultId = Convert.ToInt64(row["ResultId"]),
        EvalId = Convert.ToInt64(row["EvalId"]),
        ChildName = row["ChildName"].ToString(),
        AgeGroup = row["AgeGroup"].ToString(),
        ScoreIdeation = Convert.ToInt32(row["ScoreIdeation"]),
        ScorePlanning = Convert.ToInt32(row["ScorePlanning"]),
        ScoreExecution = Convert.ToInt32(row["ScoreExecution"]),
        ScoreSomato = Convert.ToInt32(row["ScoreSomato"]),
        ScoreBilateral = Convert.ToInt32(row["ScoreBilateral"]),
        TotalScore = Convert.ToInt32(row["TotalScore"]),
        OverallLevel = row["OverallLevel"].ToString(),
        DisorderTypes = row["DisorderTypes"] == DBNull.Value ? null : row["DisorderTypes"].ToString(),
        CompositeFlag = row["CompositeFlag"] != DBNull.Value && Convert.ToBoolean(row["CompositeFlag"]),
        WarningText = row["WarningText"] == DBNull.Value ? null : row["WarningText"].ToString(),
        Conclusion = row["Conclusion"] == DBNull.Value ? null : row["Conclusion"].ToString(),
        InterventionTemplateVersion = row["InterventionTemplateVersion"] == DBNull.Value ? null : row["InterventionTemplateVersion"].ToString(),
        InterventionPlanSnapshot = row["InterventionPlanSnapshot"] == DBNull.Value ? null : row["InterventionPlanSnapshot"].ToString(),
        CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
        UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
      };
    }
  }
}
