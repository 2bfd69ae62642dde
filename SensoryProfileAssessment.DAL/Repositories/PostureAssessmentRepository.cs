using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.DAL.Repositories
{
  /// <summary>
  /// Data access for posture assessment answers and the scored result, keyed by EvalId. The
  /// columns of dbo.PostureAssessmentAnswer and dbo.PostureAssessmentResult carry the names of the
  /// entity properties, so each property is read and written under its own name.
  /// </summary>
  public class PostureAssessmentRepository
  {
    private static readonly PropertyInfo[] AnswerColumns = typeof(PostureAssessmentAnswerItem).GetProperties();

    private static readonly PropertyInfo[] ResultColumns = typeof(PostureAssessmentResult).GetProperties()
      .Where(p => p.CanWrite && p.Name != "ResultId" && p.Name != "EvalId" && p.Name != "CreatedAt" && p.Name != "UpdatedAt")
      .ToArray();

    /// <summary>
    /// Answers come back ordered by DimensionCode.
    /// </summary>
    public List<PostureAssessmentAnswerItem> GetAnswers(long evalId)
    {
      string sql = "SELECT " + string.Join(", ", AnswerColumns.Select(p => p.Name)) + @"
                                 FROM dbo.PostureAssessmentAnswer
                                 WHERE EvalId = @EvalId
                                 ORDER BY DimensionCode";

      DataTable dt = SqlDbHelper.ExecuteDataTable(sql, new[] { new SqlParameter("@EvalId", evalId) });
      List<PostureAssessmentAnswerItem> result = new List<PostureAssessmentAnswerItem>();
      foreach (DataRow row in dt.Rows)
      {
        result.Add(Map(new PostureAssessmentAnswerItem(), AnswerColumns, row));
      }
      return result;
    }

    /// <summary>
    /// Replaces every stored answer for the evaluation in one batch: the existing rows are deleted
    /// first, then each item is inserted. A null or empty list just clears the answers.
    /// </summary>
    public void SaveAnswers(long evalId, List<PostureAssessmentAnswerItem> answers, string inputSource = "WEBFORM")
    {
      List<PostureAssessmentAnswerItem> list = answers ?? new List<PostureAssessmentAnswerItem>();
      string normalizedInputSource = string.IsNullOrWhiteSpace(inputSource) ? "WEBFORM" : inputSource.Trim().ToUpperInvariant();

      StringBuilder sb = new StringBuilder();
      List<SqlParameter> paras = new List<SqlParameter>
      {
        new SqlParameter("@EvalId", evalId),
        new SqlParameter("@InputSource", normalizedInputSource)
      };

      sb.AppendLine("SET XACT_ABORT ON; BEGIN TRAN;");
      sb.AppendLine("DELETE FROM dbo.PostureAssessmentAnswer WHERE EvalId = @EvalId;");
      for (int i = 0; i < list.Count; i++)
      {
        sb.AppendLine(string.Format("INSERT INTO dbo.PostureAssessmentAnswer(EvalId, {0}, InputSource, CreatedAt) VALUES(@EvalId, {1}, @InputSource, GETDATE());",
          string.Join(", ", AnswerColumns.Select(p => p.Name)),
          string.Join(", ", AnswerColumns.Select(p => "@" + p.Name + i))));
        paras.AddRange(ToParameters(list[i], AnswerColumns, i.ToString()));
      }

      sb.AppendLine("COMMIT TRAN;");
      SqlDbHelper.ExecuteNonQuery(sb.ToString(), paras.ToArray());
    }

    /// <summary>
    /// True when a result row exists for the evaluation.
    /// </summary>
    public bool HasResult(long evalId)
    {
      const string sql = "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.PostureAssessmentResult WHERE EvalId = @EvalId) THEN 1 ELSE 0 END";
      return Convert.ToInt32(SqlDbHelper.ExecuteScalar(sql, new[] { new SqlParameter("@EvalId", evalId) }) ?? 0) == 1;
    }

    public PostureAssessmentResult GetResult(long evalId)
    {
      string sql = "SELECT ResultId, EvalId, " + string.Join(", ", ResultColumns.Select(p => p.Name)) + @", CreatedAt, UpdatedAt
                                 FROM dbo.PostureAssessmentResult
                                 WHERE EvalId = @EvalId";

      DataTable dt = SqlDbHelper.ExecuteDataTable(sql, new[] { new SqlParameter("@EvalId", evalId) });
      if (dt.Rows.Count == 0)
      {
        return null;
      }

      DataRow row = dt.Rows[0];
      PostureAssessmentResult result = Map(new PostureAssessmentResult(), ResultColumns, row);
      result.ResultId = Convert.ToInt64(row["ResultId"]);
      result.EvalId = Convert.ToInt64(row["EvalId"]);
      result.CreatedAt = Convert.ToDateTime(row["CreatedAt"]);
      result.UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"]);
      return result;
    }

    /// <summary>
    /// Upserts the single result row per evaluation. An existing row keeps its ResultId and
    /// CreatedAt and gets UpdatedAt stamped; otherwise a new row is inserted.
    /// </summary>
    public void SaveResult(PostureAssessmentResult result)
    {
      string sql = string.Format(@"IF EXISTS (SELECT 1 FROM dbo.PostureAssessmentResult WHERE EvalId = @EvalId)
BEGIN
    UPDATE dbo.PostureAssessmentResult SET {0}, UpdatedAt = GETDATE() WHERE EvalId = @EvalId;
END
ELSE
BEGIN
    INSERT INTO dbo.PostureAssessmentResult (EvalId, {1}, CreatedAt) VALUES (@EvalId, {2}, GETDATE());
END",
        string.Join(", ", ResultColumns.Select(p => p.Name + " = @" + p.Name)),
        string.Join(", ", ResultColumns.Select(p => p.Name)),
        string.Join(", ", ResultColumns.Select(p => "@" + p.Name)));

      List<SqlParameter> paras = new List<SqlParameter> { new SqlParameter("@EvalId", result.EvalId) };
      paras.AddRange(ToParameters(result, ResultColumns, string.Empty));
      SqlDbHelper.ExecuteNonQuery(sql, paras.ToArray());
    }

    private static IEnumerable<SqlParameter> ToParameters(object entity, PropertyInfo[] columns, string suffix)
    {
      return columns.Select(p => new SqlParameter("@" + p.Name + suffix, p.GetValue(entity) ?? DBNull.Value));
    }

    private static T Map<T>(T entity, PropertyInfo[] columns, DataRow row)
    {
      foreach (PropertyInfo p in columns)
      {
        object value = row[p.Name];
        if (value != DBNull.Value)
        {
          p.SetValue(entity, Convert.ChangeType(value, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
        }
      }
      return entity;
    }
  }
}
