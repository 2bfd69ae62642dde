/*
 * Reads and writes parent form links in dbo.ParentFormLink through SqlDbHelper, and shapes each
 * statement around whether the access-tracking columns exist in the live schema. Insert,
 * Reactivate, TryIncreaseAccessCount and the shared SELECT check the schema through HasColumn
 * before building SQL, so the same code runs against tables with or without AccessCount,
 * LastAccessAt, LastAccessIp and UpdatedAt. Every read goes through BuildBaseSelectSql, which
 * fills any absent columns with constants, and then Map, which turns the first row into a
 * ParentFormLink. The two counter updates put their validity checks in the WHERE clause, so
 * callers learn the outcome from the affected-row count.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.DAL.Repositories
{
    public class ParentFormLinkRepository
    {
        /// <summary>
        /// Returns the new LinkId, which SCOPE_IDENTITY reads in the same batch. CreatedAt comes
        /// from the server's GETDATE, not from the entity. The schema check costs up to three extra
        /// round trips per insert.
        /// </summary>
        public long Insert(ParentFormLink entity)
        {
            var hasAccessColumns = HasAccessColumns();

            // The two statements differ only in the three access columns. Each must stay in step
            // with its parameter array below, because a placeholder with no matching parameter
            // fails when the statement runs.
            string sql = hasAccessColumns
                ? @"INSERT INTO dbo.ParentFormLink
(EvalId, Token, FormType, ExpireAt, MaxSubmitCount, SubmittedCount, AccessCount, LastAccessAt, LastAccessIp, Status, CreatedBy, CreatedAt)
VALUES
(@EvalId, @Token, @FormType, @ExpireAt, @MaxSubmitCount, @SubmittedCount, @AccessCount, @LastAccessAt, @LastAccessIp, @Status, @CreatedBy, GETDATE());
SELECT CAST(SCOPE_IDENTITY() AS BIGINT);"
                : @"INSERT INTO dbo.ParentFormLink
(EvalId, Token, FormType, ExpireAt, MaxSubmitCount, SubmittedCount, Status, CreatedBy, CreatedAt)
VALUES
(@EvalId, @Token, @FormType, @ExpireAt, @MaxSubmitCount, @SubmittedCount, @Status, @CreatedBy, GETDATE());
SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";

            SqlParameter[] parameters;

            if (!hasAccessColumns)
            {
                parameters = new[]
                {
                    new SqlParameter("@EvalId", entity.EvalId),
                    new SqlParameter("@Token", entity.Token),
                    new SqlParameter("@FormType", entity.FormType),
                    new SqlParameter("@ExpireAt", entity.ExpireAt),
                    new SqlParameter("@MaxSubmitCount", entity.MaxSubmitCount),
                    new SqlParameter("@SubmittedCount", entity.SubmittedCount),
                    new SqlParameter("@Status", entity.Status),
                    new SqlParameter("@CreatedBy", entity.CreatedBy)
                };
            }
            else
            {
                // The nullable access fields are swapped for DBNull.Value because ADO.NET treats a
                // parameter whose value is null as not supplied.
                parameters = new[]
                {
                    new SqlParameter("@EvalId", entity.EvalId),
                    new SqlParameter("@Token", entity.Token),
                    new SqlParameter("@FormType", entity.FormType),
                    new SqlParameter("@ExpireAt", entity.ExpireAt),
                    new SqlParameter("@MaxSubmitCount", entity.MaxSubmitCount),
                    new SqlParameter("@SubmittedCount", entity.SubmittedCount),
                    new SqlParameter("@AccessCount", entity.AccessCount),
                    new SqlParameter("@LastAccessAt", (object)entity.LastAccessAt ?? DBNull.Value),
                    new SqlParameter("@LastAccessIp", (object)entity.LastAccessIp ?? DBNull.Value),
                    new SqlParameter("@Status", entity.Status),
                    new SqlParameter("@CreatedBy", entity.CreatedBy)
                };
            }

            return Convert.ToInt64(SqlDbHelper.ExecuteScalar(sql, parameters));
        }

        /// <summary>
        /// Returns null when no row has the token. Otherwise it returns the single row, since the
        /// base query already applies TOP 1.
        /// </summary>
        public ParentFormLink GetByToken(string token)
        {
            string sql = BuildBaseSelectSql() + @"
WHERE Token = @Token";

            DataTable dt = SqlDbHelper.ExecuteDataTable(
                sql,
                new SqlParameter("@Token", token));

            if (dt.Rows.Count == 0) return null;
            return Map(dt.Rows[0]);
        }

        /// <summary>
        /// The ORDER BY works with the base query's TOP 1, so the newest active link is returned.
        /// LinkId breaks ties between links that share a CreatedAt value.
        /// </summary>
        public ParentFormLink GetActiveByEvalId(long evalId)
        {
            string sql = BuildBaseSelectSql() + @"
WHERE EvalId = @EvalId
    AND Status = 1
ORDER BY CreatedAt DESC, LinkId DESC";

            DataTable dt = SqlDbHelper.ExecuteDataTable(
                sql,
                new SqlParameter("@EvalId", evalId));

            if (dt.Rows.Count == 0) return null;
            return Map(dt.Rows[0]);
        }

        /// <summary>
        /// Uses the same ordering as GetActiveByEvalId but ignores Status, so a disabled link can
        /// be returned.
        /// </summary>
        public ParentFormLink GetLatestByEvalId(long evalId)
        {
            string sql = BuildBaseSelectSql() + @"
WHERE EvalId = @EvalId
ORDER BY CreatedAt DESC, LinkId DESC";

            DataTable dt = SqlDbHelper.ExecuteDataTable(
                sql,
                new SqlParameter("@EvalId", evalId));

            if (dt.Rows.Count == 0) return null;
            return Map(dt.Rows[0]);
        }

        /// <summary>
        /// Sets every active link for the evaluation to Status 0 and returns how many rows changed.
        /// Zero means none were active.
        /// </summary>
        public int DisableActiveByEvalId(long evalId)
        {
            string sql = @"UPDATE dbo.ParentFormLink
SET Status = 0
WHERE EvalId = @EvalId
  AND Status = 1";

            return SqlDbHelper.ExecuteNonQuery(sql, new SqlParameter("@EvalId", evalId));
        }

        /// <summary>
        /// Returns 0 when no row has the LinkId. SubmittedCount is reset to 0 on both schemas.
        /// </summary>
        public int Reactivate(long linkId, DateTime expireAt, int maxSubmitCount)
        {
            bool hasAccessCols = HasAccessColumns();

            // Only the access-column variant clears the access data and stamps UpdatedAt. The
            // other variant leaves UpdatedAt alone even if that column exists, because the choice
            // is gated on the access columns only.
            string sql = hasAccessCols
                ? @"UPDATE dbo.ParentFormLink
SET Status = 1,
    ExpireAt = @ExpireAt,
    MaxSubmitCount = @MaxSubmitCount,
    SubmittedCount = 0,
    AccessCount = 0,
    LastAccessAt = NULL,
    LastAccessIp = NULL,
    UpdatedAt = GETDATE()
WHERE LinkId = @LinkId"
                : @"UPDATE dbo.ParentFormLink
SET Status = 1,
    ExpireAt = @ExpireAt,
    MaxSubmitCount = @MaxSubmitCount,
    SubmittedCount = 0
WHERE LinkId = @LinkId";

            return SqlDbHelper.ExecuteNonQuery(
                sql,
                new SqlParameter("@LinkId", linkId),
                new SqlParameter("@ExpireAt", expireAt),
                new SqlParameter("@MaxSubmitCount", maxSubmitCount));
        }

        /// <summary>
        /// Returns 1 when a submission slot is claimed, and 0 when the link is missing, disabled,
        /// expired or full. For example, with MaxSubmitCount 1 and SubmittedCount 0, the first call
        /// raises the count to 1 and returns 1. A second call then fails SubmittedCount &lt;
        /// MaxSubmitCount and returns 0. The check and the increment happen in one statement.
        /// </summary>
        public int TryIncreaseSubmittedCount(string token)
        {
            string sql = @"UPDATE dbo.ParentFormLink
SET SubmittedCount = SubmittedCount + 1
WHERE Token = @Token
  AND Status = 1
  AND ExpireAt > GETDATE()
  AND SubmittedCount < MaxSubmitCount";

            return SqlDbHelper.ExecuteNonQuery(sql, new SqlParameter("@Token", token));
        }

        public int TryIncreaseAccessCount(string token, string accessIp)
        {
            // Returns 0 without contacting the table when tracking columns are absent. Callers
            // cannot tell this apart from a rejected link.
            if (!HasAccessColumns())
            {
                return 0;
            }

            // Uses the same conditions as the submit counter, so an access is recorded only while
            // the link can still take a submission. ISNULL counts a NULL AccessCount as 0.
            string sql = @"UPDATE dbo.ParentFormLink
SET AccessCount = ISNULL(AccessCount, 0) + 1,
    LastAccessAt = GETDATE(),
    LastAccessIp = @LastAccessIp,
    UpdatedAt = GETDATE()
WHERE Token = @Token
  AND Status = 1
  AND ExpireAt > GETDATE()
  AND SubmittedCount < MaxSubmitCount";

            return SqlDbHelper.ExecuteNonQuery(
                sql,
                new SqlParameter("@Token", token),
                new SqlParameter("@LastAccessIp", (object)accessIp ?? DBNull.Value));
        }

        /// <summary>
        /// Converts required columns directly, so a DBNull in any of them makes Convert throw. The
        /// optional columns are checked both for presence and for DBNull, and they default to 0 or
        /// null.
        /// </summary>
        private static ParentFormLink Map(DataRow row)
        {
            return new ParentFormLink
            {
                LinkId = Convert.ToInt64(row["LinkId"]),
                EvalId = Convert.ToInt64(row["EvalId"]),
                Token = row["Token"].ToString(),
                FormType = row["FormType"].ToString(),
                ExpireAt = Convert.ToDateTime(row["ExpireAt"]),
                MaxSubmitCount = Convert.ToInt32(row["MaxSubmitCount"]),
                SubmittedCount = Convert.ToInt32(row["SubmittedCount"]),
                AccessCount = row.Table.Columns.Contains("AccessCount") && row["AccessCount"] != DBNull.Value
                    ? Convert.ToInt32(row["AccessCount"])
                    : 0,
                LastAccessAt = row.Table.Columns.Contains("LastAccessAt") && row["LastAccessAt"] != DBNull.Value
                    ? Convert.ToDateTime(row["LastAccessAt"])
                    : (DateTime?)null,
                LastAccessIp = row.Table.Columns.Contains("LastAccessIp") && row["LastAccessIp"] != DBNull.Value
                    ? row["LastAccessIp"].ToString()
                    : null,
                Status = Convert.ToByte(row["Status"]),
                CreatedBy = Convert.ToInt64(row["CreatedBy"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row.Table.Columns.Contains("UpdatedAt") && row["UpdatedAt"] != DBNull.Value
                    ? Convert.ToDateTime(row["UpdatedAt"])
                    : (DateTime?)null
            };
        }

        /// <summary>
        /// Builds the shared SELECT TOP 1 prefix that callers extend with WHERE and ORDER BY. A
        /// missing column is replaced by a constant aliased to the same name, so Map always finds
        /// it. Each call makes four schema queries.
        /// </summary>
        private static string BuildBaseSelectSql()
        {
            bool hasAccessColumns = HasAccessColumns();
            string accessCountExpr = hasAccessColumns ? "AccessCount" : "0 AS AccessCount";
            string lastAccessAtExpr = hasAccessColumns ? "LastAccessAt" : "NULL AS LastAccessAt";
            string lastAccessIpExpr = hasAccessColumns ? "LastAccessIp" : "NULL AS LastAccessIp";
            string updatedAtExpr = HasColumn("UpdatedAt") ? "UpdatedAt" : "NULL AS UpdatedAt";

            return $@"SELECT TOP 1 LinkId, EvalId, Token, FormType, ExpireAt,
       MaxSubmitCount, SubmittedCount, {accessCountExpr}, {lastAccessAtExpr}, {lastAccessIpExpr}, Status, CreatedBy, CreatedAt, {updatedAtExpr}
FROM dbo.ParentFormLink";
        }

        /// <summary>
        /// All three columns must exist. If any one is missing, every method treats access tracking
        /// as unavailable.
        /// </summary>
        private static bool HasAccessColumns()
        {
            return HasColumn("AccessCount")
                && HasColumn("LastAccessAt")
                && HasColumn("LastAccessIp");
        }

        /// <summary>
        /// COL_LENGTH yields NULL for a missing column or table, so the CASE returns 0. For
        /// example, HasColumn("UpdatedAt") on a table without that column gives 0 and so false. The
        /// ?? 0 maps a null scalar to false.
        /// </summary>
        private static bool HasColumn(string columnName)
        {
            const string sql = @"SELECT CASE WHEN COL_LENGTH('dbo.ParentFormLink', @ColumnName) IS NULL THEN 0 ELSE 1 END";
            return Convert.ToInt32(SqlDbHelper.ExecuteScalar(
                sql,
                new SqlParameter("@ColumnName", columnName)) ?? 0) == 1;
        }
    }
}
