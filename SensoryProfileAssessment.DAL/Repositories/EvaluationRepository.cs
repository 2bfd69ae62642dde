/*
 * Reads and writes evaluation rows in SQL Server through SqlDbHelper and maps each result row to
 * an EvaluationRecord. The list, paged and single-record reads share two SQL fragments built here.
 * They derive each row's entry status and input source from correlated subqueries over per-type
 * answer and result tables, chosen by the EvalType text code. The enum-to-code conversion in both
 * directions must stay in step with the WHEN literals in those fragments. The writes cover insert
 * and update, a delete that first clears foreign-key child rows in one transaction, and a quota
 * charge that a log table limits to once per evaluation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using SensoryProfileAssessment.DAL.Infrastructure;

namespace SensoryProfileAssessment.DAL.Repositories
{
    /// <summary>
    /// Holds no fields. Each call builds its SQL and parameters afresh and hands them to
    /// SqlDbHelper, so no state carries over between calls.
    /// </summary>
    public class EvaluationRepository
    {
        /// <summary>
        /// Asks COL_LENGTH, which yields NULL when either the table or the column is missing, and
        /// the CASE turns that into 0 or 1. A null scalar is also read as 0, so any missing result
        /// counts as "no column".
        /// </summary>
        private static bool HasColumn(string tableName, string columnName)
        {
            const string sql = "SELECT CASE WHEN COL_LENGTH(@TableName, @ColumnName) IS NULL THEN 0 ELSE 1 END";
            object value = SqlDbHelper.ExecuteScalar(sql, new[]
            {
                new SqlParameter("@TableName", tableName),
                new SqlParameter("@ColumnName", columnName)
            });

            return Convert.ToInt32(value ?? 0) == 1;
        }
        /// <summary>
        /// Builds the InputSource fragment. For the evaluation's type it takes the newest answer
        /// row, ordered by CreatedAt with AnswerId breaking ties, and reads its InputSource with
        /// 'WEBFORM' in place of NULL. It runs five HasColumn queries on every call, so each read
        /// that uses it makes five extra round trips.
        /// </summary>
        private static string BuildInputSourceExpression()
        {
            bool hasAlertness = HasColumn("dbo.AlertnessAssessmentAnswer", "InputSource");
            bool hasRegulation = HasColumn("dbo.SensoryRegulationAnswer", "InputSource");
            bool hasDiscrimination = HasColumn("dbo.SensoryDiscriminationAnswer", "InputSource");
            bool hasPosture = HasColumn("dbo.PostureAssessmentAnswer", "InputSource");
            bool hasPraxis = HasColumn("dbo.DyspraxiaAssessmentAnswer", "InputSource");

            // When a table lacks the column, the literal 'WEBFORM' takes its place so the fragment
            // still runs against that schema. Either way, an evaluation with no answer rows gets
            // NULL from its subquery, because ISNULL only applies to a row that exists.
            string alertnessSource = hasAlertness
                ? "ISNULL(aa.InputSource, 'WEBFORM')"
                : "'WEBFORM'";
            string regulationSource = hasRegulation
                ? "ISNULL(ra.InputSource, 'WEBFORM')"
                : "'WEBFORM'";
            string discriminationSource = hasDiscrimination
                ? "ISNULL(da.InputSource, 'WEBFORM')"
                : "'WEBFORM'";
            string postureSource = hasPosture
                ? "ISNULL(pa.InputSource, 'WEBFORM')"
                : "'WEBFORM'";
            string praxisSource = hasPraxis
                ? "ISNULL(dya.InputSource, 'WEBFORM')"
                : "'WEBFORM'";

            // Placeholders {0} to {4} follow the order of the five arguments below. Each source
            // string uses the alias of its FROM clause (aa, ra, da, pa, dya), so renaming an alias
            // means changing the matching string. An EvalType code outside the five listed yields
            // NULL.
            return string.Format(@"CASE e.EvalType
    WHEN 'ALERTNESS' THEN (
        SELECT TOP 1 {0}
        FROM dbo.AlertnessAssessmentAnswer aa
        WHERE aa.EvalId = e.EvalId
        ORDER BY aa.CreatedAt DESC, aa.AnswerId DESC
    )
    WHEN 'REGULATION_DISORDER' THEN (
        SELECT TOP 1 {1}
        FROM dbo.SensoryRegulationAnswer ra
        WHERE ra.EvalId = e.EvalId
        ORDER BY ra.CreatedAt DESC, ra.AnswerId DESC
    )
    WHEN 'DISCRIMINATION_DISORDER' THEN (
        SELECT TOP 1 {2}
        FROM dbo.SensoryDiscriminationAnswer da
        WHERE da.EvalId = e.EvalId
        ORDER BY da.CreatedAt DESC, da.AnswerId DESC
    )
    WHEN 'POSTURE_DISORDER' THEN (
        SELECT TOP 1 {3}
        FROM dbo.PostureAssessmentAnswer pa
        WHERE pa.EvalId = e.EvalId
        ORDER BY pa.CreatedAt DESC, pa.AnswerId DESC
    )
    WHEN 'PRAXIS_DISORDER' THEN (
        SELECT TOP 1 {4}
        FROM dbo.DyspraxiaAssessmentAnswer dya
        WHERE dya.EvalId = e.EvalId
        ORDER BY dya.CreatedAt DESC, dya.AnswerId DESC
    )
    ELSE NULL
END",
                alertnessSource,
                regulationSource,
                discriminationSource,
                postureSource,
                praxisSource);
        }

        /// <summary>
        /// Builds the EntryStatus fragment, where the first matching branch wins. A result row
        /// means SUBMITTED, then an open parent link means PENDING_PARENT, then any answer row
        /// means DRAFT, and otherwise UNSTARTED. A link counts as open only when Status is 1,
        /// ExpireAt is later than GETDATE() and SubmittedCount is below MaxSubmitCount. For
        /// example, a link with 2 of 2 submissions falls through to DRAFT or UNSTARTED.
        /// </summary>
        private static string BuildEntryStatusExpression()
        {
            // The posture and praxis branches have no parent-link test, so those types only report
            // SUBMITTED, DRAFT or UNSTARTED. Unknown types report UNSTARTED rather than NULL,
            // unlike the input-source fragment.
            return @"CASE e.EvalType
    WHEN 'ALERTNESS' THEN
        CASE
            WHEN EXISTS (SELECT 1 FROM dbo.AlertnessAssessmentResult ar WHERE ar.EvalId = e.EvalId) THEN 'SUBMITTED'
            WHEN EXISTS (
                SELECT 1 FROM dbo.ParentFormLink pl
                WHERE pl.EvalId = e.EvalId
                  AND pl.Status = 1
                  AND pl.ExpireAt > GETDATE()
                  AND pl.SubmittedCount < pl.MaxSubmitCount
            ) THEN 'PENDING_PARENT'
            WHEN EXISTS (SELECT 1 FROM dbo.AlertnessAssessmentAnswer aa WHERE aa.EvalId = e.EvalId) THEN 'DRAFT'
            ELSE 'UNSTARTED'
        END
    WHEN 'REGULATION_DISORDER' THEN
        CASE
            WHEN EXISTS (SELECT 1 FROM dbo.SensoryRegulationResult rr WHERE rr.EvalId = e.EvalId) THEN 'SUBMITTED'
            WHEN EXISTS (
                SELECT 1 FROM dbo.ParentFormLink pl
                WHERE pl.EvalId = e.EvalId
                  AND pl.Status = 1
                  AND pl.ExpireAt > GETDATE()
                  AND pl.SubmittedCount < pl.MaxSubmitCount
            ) THEN 'PENDING_PARENT'
            WHEN EXISTS (SELECT 1 FROM dbo.SensoryRegulationAnswer ra WHERE ra.EvalId = e.EvalId) THEN 'DRAFT'
            ELSE 'UNSTARTED'
        END
    WHEN 'DISCRIMINATION_DISORDER' THEN
        CASE
            WHEN EXISTS (SELECT 1 FROM dbo.SensoryDiscriminationResult dr WHERE dr.EvalId = e.EvalId) THEN 'SUBMITTED'
            WHEN EXISTS (
                SELECT 1 FROM dbo.ParentFormLink pl
                WHERE pl.EvalId = e.EvalId
                  AND pl.Status = 1
                  AND pl.ExpireAt > GETDATE()
                  AND pl.SubmittedCount < pl.MaxSubmitCount
            ) THEN 'PENDING_PARENT'
            WHEN EXISTS (SELECT 1 FROM dbo.SensoryDiscriminationAnswer da WHERE da.EvalId = e.EvalId) THEN 'DRAFT'
            ELSE 'UNSTARTED'
        END
    WHEN 'POSTURE_DISORDER' THEN
        CASE
            WHEN EXISTS (SELECT 1 FROM dbo.PostureAssessmentResult pr WHERE pr.EvalId = e.EvalId) THEN 'SUBMITTED'
            WHEN EXISTS (SELECT 1 FROM dbo.PostureAssessmentAnswer pa WHERE pa.EvalId = e.EvalId) THEN 'DRAFT'
            ELSE 'UNSTARTED'
        END
    WHEN 'PRAXIS_DISORDER' THEN
        CASE
            WHEN EXISTS (SELECT 1 FROM dbo.DyspraxiaAssessmentResult dyr WHERE dyr.EvalId = e.EvalId) THEN 'SUBMITTED'
            WHEN EXISTS (SELECT 1 FROM dbo.DyspraxiaAssessmentAnswer dya WHERE dya.EvalId = e.EvalId) THEN 'DRAFT'
            ELSE 'UNSTARTED'
        END
    ELSE 'UNSTARTED'
END";
        }

        /// <summary>
        /// Returns one page of evaluations plus the total matching the same filters. Each filter is
        /// a parameter that a sentinel (0, false or an empty string) switches off inside the shared
        /// WHERE clause, so one SQL text covers every combination. The count and the page are
        /// separate round trips, so rows written between them can make TotalCount disagree with the
        /// items.
        /// </summary>
        public PagedListResult<EvaluationRecord> GetByOrgPaged(
            long orgId,
            bool includeAllOrgs,
            bool restrictToManager,
            long managerUserId,
            string keyword,
            long filterOrgId,
            EvalType? filterEvalType,
            string filterEntryStatus,
            int page,
            int pageSize,
            string sortColumn,
            bool sortAscending)
        {
            // A non-positive page becomes 1 and a non-positive size becomes 20. For example, page
            // 0 with size -5 gives page 1 of 20 rows at offset 0.
            int normalizedPage = page <= 0 ? 1 : page;
            int normalizedPageSize = pageSize <= 0 ? 20 : pageSize;
            // The keyword is trimmed and wrapped in % for a contains match, so " Li " becomes "Li"
            // and "%Li%". An empty keyword turns the LIKE test off through @Keyword = ''. Any % or
            // _ the caller types is passed through and acts as a LIKE wildcard.
            string normalizedKeyword = (keyword ?? string.Empty).Trim();
            string keywordLike = "%" + normalizedKeyword + "%";
            // Any non-positive filterOrgId becomes 0, which the WHERE clause reads as no
            // organization filter.
            long normalizedFilterOrgId = filterOrgId <= 0 ? 0 : filterOrgId;
            // A null type becomes an empty string, which turns the type filter off. A set value
            // becomes the same code stored in e.EvalType.
            string normalizedEvalType = filterEvalType.HasValue ? ToEvalTypeCode(filterEvalType.Value) : string.Empty;
            // Upper-casing lets "draft" match the DRAFT literal produced by the entry-status CASE.
            string normalizedEntryStatus = (filterEntryStatus ?? string.Empty).Trim().ToUpperInvariant();
            string entryStatusExpression = BuildEntryStatusExpression();

            System.Text.StringBuilder whereClause = new System.Text.StringBuilder();
            // includeAllOrgs lifts the OrgId scope, and restrictToManager further limits rows to
            // one manager. The filterOrgId test applies on top, so with includeAllOrgs false and a
            // different filterOrgId no row can match.
            whereClause.AppendLine("WHERE (@IncludeAllOrgs = 1 OR e.OrgId = @OrgId)");
            whereClause.AppendLine("  AND (@RestrictToManager = 0 OR e.ManagerUserId = @ManagerUserId)");
            whereClause.AppendLine("  AND (@Keyword = '' OR c.ChildName LIKE @KeywordLike)");
            whereClause.AppendLine("  AND (@FilterOrgId = 0 OR e.OrgId = @FilterOrgId)");
            whereClause.AppendLine("  AND (@EvalType = '' OR e.EvalType = @EvalType)");
            // The whole CASE expression is embedded because a SELECT alias cannot be referenced in
            // WHERE. Each candidate row is therefore run through the correlated subqueries.
            whereClause.AppendLine("  AND (@EntryStatus = '' OR " + entryStatusExpression + " = @EntryStatus)");

            // These names must match the parameters in whereClause. The count query needs only the
            // filter set, without paging.
            SqlParameter[] filterParams = new[]
            {
                new SqlParameter("@OrgId", orgId),
                new SqlParameter("@IncludeAllOrgs", includeAllOrgs),
                new SqlParameter("@RestrictToManager", restrictToManager),
                new SqlParameter("@ManagerUserId", managerUserId),
                new SqlParameter("@Keyword", normalizedKeyword),
                new SqlParameter("@KeywordLike", keywordLike),
                new SqlParameter("@FilterOrgId", normalizedFilterOrgId),
                new SqlParameter("@EvalType", normalizedEvalType),
                new SqlParameter("@EntryStatus", normalizedEntryStatus)
            };

            // Only ChildProfile is joined because c.ChildName is the one joined column the WHERE
            // clause uses. The LEFT JOIN keeps evaluations that have no child row.
            string countSql = @"SELECT COUNT(1)
FROM dbo.Evaluation e
LEFT JOIN dbo.ChildProfile c ON c.ChildId = e.ChildId
" + whereClause.ToString();

            // A null scalar counts as 0.
            int totalCount = Convert.ToInt32(SqlDbHelper.ExecuteScalar(countSql, filterParams) ?? 0);

            // New SqlParameter objects are built instead of reusing filterParams, because ADO.NET
            // refuses a parameter that still belongs to another command's collection. Offset is
            // (page - 1) × size, so page 3 with size 20 skips 40 rows.
            SqlParameter[] sqlParams = new[]
            {
                new SqlParameter("@OrgId", orgId),
                new SqlParameter("@IncludeAllOrgs", includeAllOrgs),
                new SqlParameter("@RestrictToManager", restrictToManager),
                new SqlParameter("@ManagerUserId", managerUserId),
                new SqlParameter("@Keyword", normalizedKeyword),
                new SqlParameter("@KeywordLike", keywordLike),
                new SqlParameter("@FilterOrgId", normalizedFilterOrgId),
                new SqlParameter("@EvalType", normalizedEvalType),
                new SqlParameter("@EntryStatus", normalizedEntryStatus),
                new SqlParameter("@Offset", (normalizedPage - 1) * normalizedPageSize),
                new SqlParameter("@PageSize", normalizedPageSize)
            };

            // The column list matches GetByOrg and GetById, and MapEvaluation relies on it. ORDER
            // BY may name the InputSource and EntryStatus aliases because SQL Server resolves
            // SELECT aliases there. OFFSET/FETCH requires an ORDER BY, which BuildOrderBy always
            // returns.
            string sql = string.Format(@"SELECT e.EvalId, e.OrgId, o.OrgName, e.ChildId, c.ChildName, c.BirthDate, e.EvalType, e.EvalTime,
                                        e.AssessorUserId, au.RealName AS AssessorUserName,
                                        e.ManagerUserId, mu.RealName AS ManagerUserName,
                                 {0} AS InputSource,
                             {1} AS EntryStatus,
                                 e.Remark, e.CreatedAt, e.UpdatedAt
                                 FROM dbo.Evaluation e
                                 LEFT JOIN dbo.Organization o ON o.OrgId = e.OrgId
                                 LEFT JOIN dbo.ChildProfile c ON c.ChildId = e.ChildId
                                 LEFT JOIN dbo.AssessorUser au ON au.UserId = e.AssessorUserId
                                 LEFT JOIN dbo.AssessorUser mu ON mu.UserId = e.ManagerUserId
{2}
                                 ORDER BY {3}
                                 OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY",
                BuildInputSourceExpression(),
                BuildEntryStatusExpression(),
                whereClause.ToString(),
                BuildOrderBy(sortColumn, sortAscending));

            DataTable dt = SqlDbHelper.ExecuteDataTable(sql, sqlParams);
            // Page and PageSize report the normalized values, not the raw arguments. Items is
            // added to directly below, so it must already exist on a new PagedListResult.
            PagedListResult<EvaluationRecord> result = new PagedListResult<EvaluationRecord>
            {
                TotalCount = totalCount,
                Page = normalizedPage,
                PageSize = normalizedPageSize
            };

            foreach (DataRow row in dt.Rows)
            {
                result.Items.Add(MapEvaluation(row));
            }

            return result;
        }

        /// <summary>
        /// Maps a sort key to fixed ORDER BY text, so caller input never becomes SQL. Matching is
        /// exact and case-sensitive after trimming, and an unknown or empty key falls back to
        /// newest EvalId first. Every other key adds e.EvalId DESC as a tiebreaker so equal values
        /// keep a steady order across pages. For example, ("ChildName", true) gives "c.ChildName
        /// ASC, e.EvalId DESC".
        /// </summary>
        private static string BuildOrderBy(string sortColumn, bool sortAscending)
        {
            string direction = sortAscending ? "ASC" : "DESC";
            string code = (sortColumn ?? string.Empty).Trim();

            switch (code)
            {
                case "EvalId":
                    return "e.EvalId " + direction;
                case "OrgName":
                    return "o.OrgName " + direction + ", e.EvalId DESC";
                case "ChildName":
                    return "c.ChildName " + direction + ", e.EvalId DESC";
                case "ChildBirthDate":
                    return "c.BirthDate " + direction + ", e.EvalId DESC";
                case "EvalType":
                    return "e.EvalType " + direction + ", e.EvalId DESC";
                case "EntryStatus":
                    // These two name SELECT aliases rather than columns, so the text only works in
                    // a query that defines InputSource and EntryStatus.
                    return "EntryStatus " + direction + ", e.EvalId DESC";
                case "InputSource":
                    return "InputSource " + direction + ", e.EvalId DESC";
                case "EvalTime":
                    return "e.EvalTime " + direction + ", e.EvalId DESC";
                case "AssessorUserName":
                    return "au.RealName " + direction + ", e.EvalId DESC";
                case "ManagerUserName":
                    return "mu.RealName " + direction + ", e.EvalId DESC";
                case "Remark":
                    return "e.Remark " + direction + ", e.EvalId DESC";
                case "CreatedAt":
                    return "e.CreatedAt " + direction + ", e.EvalId DESC";
                default:
                    return "e.EvalId DESC";
            }
        }

        /// <summary>
        /// Returns every evaluation of one organization, or of all organizations when
        /// includeAllOrgs is true (orgId is then ignored). Results come newest EvalId first with no
        /// paging, and the list is empty when nothing matches.
        /// </summary>
        public List<EvaluationRecord> GetByOrg(long orgId, bool includeAllOrgs = false)
        {
            string sql = string.Format(@"SELECT e.EvalId, e.OrgId, o.OrgName, e.ChildId, c.ChildName, c.BirthDate, e.EvalType, e.EvalTime,
                                        e.AssessorUserId, au.RealName AS AssessorUserName,
                                        e.ManagerUserId, mu.RealName AS ManagerUserName,
                                 {0} AS InputSource,
                             {1} AS EntryStatus,
                                 e.Remark, e.CreatedAt, e.UpdatedAt
                                 FROM dbo.Evaluation e
                                 LEFT JOIN dbo.Organization o ON o.OrgId = e.OrgId
                                 LEFT JOIN dbo.ChildProfile c ON c.ChildId = e.ChildId
                                 LEFT JOIN dbo.AssessorUser au ON au.UserId = e.AssessorUserId
                                 LEFT JOIN dbo.AssessorUser mu ON mu.UserId = e.ManagerUserId
                                 WHERE (@IncludeAllOrgs = 1 OR e.OrgId = @OrgId)
                                 ORDER BY e.EvalId DESC",
                BuildInputSourceExpression(),
                BuildEntryStatusExpression());

            DataTable dt = SqlDbHelper.ExecuteDataTable(
                sql,
                new[]
                {
                    new SqlParameter("@OrgId", orgId),
                    new SqlParameter("@IncludeAllOrgs", includeAllOrgs)
                });

            List<EvaluationRecord> list = new List<EvaluationRecord>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(MapEvaluation(row));
            }

            return list;
        }

        /// <summary>
        /// Loads one evaluation with the same derived columns as the lists. Returns null when no
        /// row has that EvalId.
        /// </summary>
        public EvaluationRecord GetById(long evalId)
        {
            string sql = string.Format(@"SELECT e.EvalId, e.OrgId, o.OrgName, e.ChildId, c.ChildName, c.BirthDate, e.EvalType, e.EvalTime,
                                        e.AssessorUserId, au.RealName AS AssessorUserName,
                                        e.ManagerUserId, mu.RealName AS ManagerUserName,
                                 {0} AS InputSource,
                             {1} AS EntryStatus,
                                 e.Remark, e.CreatedAt, e.UpdatedAt
                                 FROM dbo.Evaluation e
                                 LEFT JOIN dbo.Organization o ON o.OrgId = e.OrgId
                                 LEFT JOIN dbo.ChildProfile c ON c.ChildId = e.ChildId
                                 LEFT JOIN dbo.AssessorUser au ON au.UserId = e.AssessorUserId
                                 LEFT JOIN dbo.AssessorUser mu ON mu.UserId = e.ManagerUserId
                                 WHERE e.EvalId = @EvalId",
                BuildInputSourceExpression(),
                BuildEntryStatusExpression());

            DataTable dt = SqlDbHelper.ExecuteDataTable(sql, new[] { new SqlParameter("@EvalId", evalId) });
            if (dt.Rows.Count == 0) return null;
            return MapEvaluation(dt.Rows[0]);
        }

        /// <summary>
        /// Inserts an evaluation and returns its new id. CreatedAt comes from the server clock and
        /// UpdatedAt is left unset. SCOPE_IDENTITY reads the identity produced by this batch's
        /// INSERT, not one produced by a trigger.
        /// </summary>
        public long Insert(EvaluationRecord entity)
        {
            const string sql = @"INSERT INTO dbo.Evaluation
                                 (OrgId, ChildId, EvalType, EvalTime, AssessorUserId, ManagerUserId, Remark, CreatedAt)
                                 VALUES
                                 (@OrgId, @ChildId, @EvalType, @EvalTime, @AssessorUserId, @ManagerUserId, @Remark, GETDATE());
                                 SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";

            // The type is sent as its text code. ToEvalTypeCode throws before any SQL runs for an
            // unmapped enum value. A null Remark is sent as DBNull because a parameter whose Value
            // is null counts as not supplied.
            object result = SqlDbHelper.ExecuteScalar(sql,
                new SqlParameter("@OrgId", entity.OrgId),
                new SqlParameter("@ChildId", entity.ChildId),
                new SqlParameter("@EvalType", ToEvalTypeCode(entity.EvalType)),
                new SqlParameter("@EvalTime", entity.EvalTime),
                new SqlParameter("@AssessorUserId", entity.AssessorUserId),
                new SqlParameter("@ManagerUserId", entity.ManagerUserId),
                new SqlParameter("@Remark", (object)entity.Remark ?? DBNull.Value));

            return Convert.ToInt64(result);
        }

        /// <summary>
        /// Overwrites the editable columns and stamps UpdatedAt; OrgId and CreatedAt are never
        /// changed here. Returns the number of rows affected, so 0 means no evaluation had that
        /// EvalId.
        /// </summary>
        public int Update(EvaluationRecord entity)
        {
            const string sql = @"UPDATE dbo.Evaluation
                                 SET ChildId = @ChildId,
                                     EvalType = @EvalType,
                                     EvalTime = @EvalTime,
                                     AssessorUserId = @AssessorUserId,
                                     ManagerUserId = @ManagerUserId,
                                     Remark = @Remark,
                                     UpdatedAt = GETDATE()
                                 WHERE EvalId = @EvalId";

            return SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@EvalId", entity.EvalId),
                new SqlParameter("@ChildId", entity.ChildId),
                new SqlParameter("@EvalType", ToEvalTypeCode(entity.EvalType)),
                new SqlParameter("@EvalTime", entity.EvalTime),
                new SqlParameter("@AssessorUserId", entity.AssessorUserId),
                new SqlParameter("@ManagerUserId", entity.ManagerUserId),
                new SqlParameter("@Remark", (object)entity.Remark ?? DBNull.Value));
        }

        /// <summary>
        /// Removes one evaluation after first deleting rows in every table with a foreign key to
        /// dbo.Evaluation.EvalId, all in one transaction. Returns the number of Evaluation rows
        /// deleted, 0 when the id did not exist.
        /// </summary>
        public int Delete(long evalId)
        {
            // Child tables are found at run time from the sys catalog views, and one DELETE per
            // referencing column is concatenated into a dynamic batch. sp_executesql runs in a
            // nested scope that still sees #TargetEvalIds. Only tables pointing directly at
            // Evaluation are cleared; rows that point at those child rows are not visited.
            // @@ROWCOUNT is read right after the Evaluation DELETE, before COMMIT. On any error,
            // XACT_ABORT and the CATCH roll back and re-raise the message at severity 16, which
            // reaches the caller as a SqlException.
            const string sql = @"
SET XACT_ABORT ON;

BEGIN TRY
    BEGIN TRAN;

    IF OBJECT_ID('tempdb..#TargetEvalIds') IS NOT NULL
    BEGIN
        DROP TABLE #TargetEvalIds;
    END

    CREATE TABLE #TargetEvalIds
    (
        EvalId BIGINT PRIMARY KEY
    );

    INSERT INTO #TargetEvalIds(EvalId)
    VALUES(@EvalId);

    DECLARE @deleteChildrenSql NVARCHAR(MAX) = N'';

    SELECT @deleteChildrenSql = @deleteChildrenSql + N'
DELETE t
FROM ' + QUOTENAME(ps.name) + N'.' + QUOTENAME(pt.name) + N' t
INNER JOIN #TargetEvalIds i ON t.' + QUOTENAME(pc.name) + N' = i.EvalId;'
    FROM sys.foreign_keys fk
    INNER JOIN sys.foreign_key_columns fkc ON fk.object_id = fkc.constraint_object_id
    INNER JOIN sys.tables rt ON fk.referenced_object_id = rt.object_id
    INNER JOIN sys.schemas rs ON rs.schema_id = rt.schema_id
    INNER JOIN sys.tables pt ON fk.parent_object_id = pt.object_id
    INNER JOIN sys.schemas ps ON ps.schema_id = pt.schema_id
    INNER JOIN sys.columns pc ON pc.object_id = pt.object_id AND pc.column_id = fkc.parent_column_id
    INNER JOIN sys.columns rc ON rc.object_id = rt.object_id AND rc.column_id = fkc.referenced_column_id
    WHERE rs.name = N'dbo'
      AND rt.name = N'Evaluation'
      AND rc.name = N'EvalId';

    IF LEN(@deleteChildrenSql) > 0
    BEGIN
        EXEC sp_executesql @deleteChildrenSql;
    END

    DELETE e
    FROM dbo.Evaluation e
    INNER JOIN #TargetEvalIds i ON e.EvalId = i.EvalId;

    DECLARE @deletedCount INT = @@ROWCOUNT;

    COMMIT TRAN;
    SELECT @deletedCount;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0
    BEGIN
        ROLLBACK TRAN;
    END

    DECLARE @ErrMsg NVARCHAR(4000) = ERROR_MESSAGE();
    RAISERROR(@ErrMsg, 16, 1);
END CATCH";

            // The batch selects the count only on success; a null result becomes 0.
            object result = SqlDbHelper.ExecuteScalar(sql, new SqlParameter("@EvalId", evalId));
            return Convert.ToInt32(result ?? 0);
        }

        /// <summary>
        /// Counts the evaluations that belong to one organization; 0 when there are none.
        /// </summary>
        public int CountByOrg(long orgId)
        {
            object scalar = SqlDbHelper.ExecuteScalar(
                @"SELECT COUNT(1)
                                 FROM dbo.Evaluation
                                 WHERE OrgId = @OrgId",
                new SqlParameter("@OrgId", orgId));

            return Convert.ToInt32(scalar ?? 0);
        }

        /// <summary>
        /// Counts the evaluations assigned to one assessor, across all organizations.
        /// </summary>
        public int CountByAssessor(long userId)
        {
            object scalar = SqlDbHelper.ExecuteScalar(
                @"SELECT COUNT(1)
                                 FROM dbo.Evaluation
                                 WHERE AssessorUserId = @UserId",
                new SqlParameter("@UserId", userId));

            return Convert.ToInt32(scalar ?? 0);
        }

        /// <summary>
        /// On an evaluation's first submit, takes one unit of organization quota, adds one to the
        /// user's EvalTotalCount and logs the charge, so later calls do nothing. It returns 1 when
        /// charged and 0 when already charged. It returns -1 when no quota is left or the
        /// organization is missing, and -2 when the user is missing, with the quota change rolled
        /// back. It returns -9 when the log table does not exist and -99 when no value comes back.
        /// </summary>
        public int ConsumeQuotaAndIncrementUserOnFirstSubmit(long evalId, long orgId, long userId)
        {
            // UPDLOCK with HOLDLOCK keeps the range for that EvalId locked until commit. Two
            // concurrent submits of the same evaluation are therefore serialized, and the second
            // sees the logged row and returns 0. The decrement applies only while AuthQuota > 0,
            // so quota stops at zero: quota 1 goes to 0, and the next evaluation gets -1.
            const string sql = @"
SET XACT_ABORT ON;

DECLARE @Result INT = 0;

IF OBJECT_ID(N'dbo.EvaluationQuotaConsumeLog', N'U') IS NULL
BEGIN
    SELECT -9;
    RETURN;
END

BEGIN TRY
    BEGIN TRAN;

    IF EXISTS (
        SELECT 1
        FROM dbo.EvaluationQuotaConsumeLog WITH (UPDLOCK, HOLDLOCK)
        WHERE EvalId = @EvalId
    )
    BEGIN
        SET @Result = 0;
        COMMIT TRAN;
        SELECT @Result;
        RETURN;
    END

    UPDATE dbo.Organization
    SET AuthQuota = AuthQuota - 1,
        UpdatedAt = GETDATE()
    WHERE OrgId = @OrgId
      AND AuthQuota > 0;

    IF @@ROWCOUNT = 0
    BEGIN
        ROLLBACK TRAN;
        SELECT -1;
        RETURN;
    END

    UPDATE dbo.AssessorUser
    SET EvalTotalCount = EvalTotalCount + 1,
        UpdatedAt = GETDATE()
    WHERE UserId = @UserId;

    IF @@ROWCOUNT = 0
    BEGIN
        ROLLBACK TRAN;
        SELECT -2;
        RETURN;
    END

    INSERT INTO dbo.EvaluationQuotaConsumeLog (EvalId, OrgId, UserId, ConsumedAt)
    VALUES (@EvalId, @OrgId, @UserId, GETDATE());

    SET @Result = 1;
    COMMIT TRAN;
    SELECT @Result;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0
    BEGIN
        ROLLBACK TRAN;
    END

    DECLARE @ErrMsg NVARCHAR(4000) = ERROR_MESSAGE();
    RAISERROR(@ErrMsg, 16, 1);
END CATCH";

            object result = SqlDbHelper.ExecuteScalar(
                sql,
                new SqlParameter("@EvalId", evalId),
                new SqlParameter("@OrgId", orgId),
                new SqlParameter("@UserId", userId));

            // -99 marks a missing scalar and differs from every code the batch selects.
            return Convert.ToInt32(result ?? -99);
        }

        /// <summary>
        /// Turns one result row into an EvaluationRecord. Ids, EvalType, EvalTime and CreatedAt are
        /// converted directly, and a NULL in them throws. Nullable text becomes null, and a missing
        /// BirthDate becomes DateTime.MinValue. EntryStatus and InputSource are guarded with
        /// Columns.Contains, so rows from queries lacking them still map. An unknown type code
        /// throws from ParseEvalType and fails the whole list being built.
        /// </summary>
        private static EvaluationRecord MapEvaluation(DataRow row)
        {
            return new EvaluationRecord
            {
                EvalId = Convert.ToInt64(row["EvalId"]),
                OrgId = Convert.ToInt64(row["OrgId"]),
                OrgName = row["OrgName"] == DBNull.Value ? null : row["OrgName"].ToString(),
                ChildId = Convert.ToInt64(row["ChildId"]),
                ChildName = row["ChildName"] == DBNull.Value ? null : row["ChildName"].ToString(),
                ChildBirthDate = row["BirthDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["BirthDate"]),
                EvalType = ParseEvalType(row["EvalType"].ToString()),
                EvalTime = Convert.ToDateTime(row["EvalTime"]),
                AssessorUserId = Convert.ToInt64(row["AssessorUserId"]),
                AssessorUserName = row["AssessorUserName"] == DBNull.Value ? null : row["AssessorUserName"].ToString(),
                ManagerUserId = Convert.ToInt64(row["ManagerUserId"]),
                ManagerUserName = row["ManagerUserName"] == DBNull.Value ? null : row["ManagerUserName"].ToString(),
                EntryStatus = row.Table.Columns.Contains("EntryStatus") && row["EntryStatus"] != DBNull.Value ? row["EntryStatus"].ToString() : null,
                InputSource = row.Table.Columns.Contains("InputSource") && row["InputSource"] != DBNull.Value ? row["InputSource"].ToString() : null,
                Remark = row["Remark"] == DBNull.Value ? null : row["Remark"].ToString(),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
            };
        }

        /// <summary>
        /// Gives the text stored in Evaluation.EvalType. These strings must equal the WHEN literals
        /// in both Build methods and the cases in ParseEvalType, or rows fall into the ELSE
        /// branches. Any other enum value throws InvalidOperationException.
        /// </summary>
        private static string ToEvalTypeCode(EvalType value)
        {
            switch (value)
            {
                case EvalType.AlertnessAssessment:
                    return "ALERTNESS";
                case EvalType.RegulationDisorderAssessment:
                    return "REGULATION_DISORDER";
                case EvalType.DiscriminationDisorderAssessment:
                    return "DISCRIMINATION_DISORDER";
                case EvalType.PostureDisorderAssessment:
                    return "POSTURE_DISORDER";
                case EvalType.PraxisDisorderAssessment:
                    return "PRAXIS_DISORDER";
                default:
                    throw new InvalidOperationException("不支持的评估类别枚举值: " + value.ToString());
            }
        }

        /// <summary>
        /// Reverses ToEvalTypeCode after trimming and upper-casing, so " alertness" also maps. Null
        /// or an unlisted code throws InvalidOperationException carrying the raw code.
        /// </summary>
        private static EvalType ParseEvalType(string evalTypeCode)
        {
            string normalized = (evalTypeCode ?? string.Empty).Trim().ToUpperInvariant();
            switch (normalized)
            {
                case "ALERTNESS":
                    return EvalType.AlertnessAssessment;
                case "REGULATION_DISORDER":
                    return EvalType.RegulationDisorderAssessment;
                case "DISCRIMINATION_DISORDER":
                    return EvalType.DiscriminationDisorderAssessment;
                case "POSTURE_DISORDER":
                    return EvalType.PostureDisorderAssessment;
                case "PRAXIS_DISORDER":
                    return EvalType.PraxisDisorderAssessment;
                default:
                    throw new InvalidOperationException("发现已移除或未知的评估类别代码: " + evalTypeCode + "。请先执行数据库迁移脚本清理旧数据。");
            }
        }
    }
}
