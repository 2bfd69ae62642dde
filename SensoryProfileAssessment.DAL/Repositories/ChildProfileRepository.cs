/*
 * Reads and writes child profile rows in dbo.ChildProfile through SqlDbHelper, joining
 * dbo.Organization to fill in the organisation name. Every read passes its rows through MapChild,
 * and CategoryCode makes a round trip: writes store the enum name in upper case, and ParseCategory
 * turns it back into the enum. GetByOrgPaged runs a count query and a page query that share one
 * WHERE text, so the total and the page always use the same filters. Sort column names are never
 * put into SQL directly; BuildOrderBy maps them to fixed ORDER BY fragments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;

namespace SensoryProfileAssessment.DAL.Repositories
{
  public class ChildProfileRepository
  {
    /// <summary>
    /// Returns one page of filtered profiles together with the total number of matching rows, which
    /// lets callers work out how many pages there are.
    /// </summary>
    public PagedListResult<ChildProfile> GetByOrgPaged(long orgId, bool includeAllOrgs, string keyword, int trainingStatus, int page, int pageSize, string sortColumn, bool sortAscending)
    {
      // Page numbers of zero or below become 1, and page sizes of zero or below become 20. For
      // example, page 0 with size -5 is read as page 1 of 20.
      int safePage = page <= 0 ? 1 : page;
      int safePageSize = pageSize <= 0 ? 20 : pageSize;
      string normalizedKeyword = (keyword ?? string.Empty).Trim();
      // A blank keyword still yields "%%", but the @Keyword = '' test in the WHERE clause skips
      // the LIKE checks in that case.
      string keywordLike = "%" + normalizedKeyword + "%";

      StringBuilder whereSql = new StringBuilder();
      whereSql.AppendLine("WHERE (@IncludeAllOrgs = 1 OR c.OrgId = @OrgId)");
      // A trainingStatus of -1 turns the training filter off. A value of 1 keeps only children in
      // training. Any other value, such as 0 or 2, makes @TrainingBool false, so only children not
      // in training are kept.
      whereSql.AppendLine("  AND (@TrainingStatus = -1 OR c.IsInTraining = @TrainingBool)");
      whereSql.AppendLine("  AND (@Keyword = '' OR c.ChildName LIKE @KeywordLike OR c.ContactPhone LIKE @KeywordLike OR c.ContactName LIKE @KeywordLike)");

      // The count query and the list query each get their own parameter array holding the same
      // filter values. A new filter added to whereSql needs its parameter added to both arrays.
      SqlParameter[] countParameters = new[]
        {
            new SqlParameter("@OrgId", orgId),
            new SqlParameter("@IncludeAllOrgs", includeAllOrgs),
            new SqlParameter("@TrainingStatus", trainingStatus),
            new SqlParameter("@TrainingBool", trainingStatus == 1),
            new SqlParameter("@Keyword", normalizedKeyword),
            new SqlParameter("@KeywordLike", keywordLike)
        };

      string countSql = @"SELECT COUNT(1)
FROM dbo.ChildProfile c
LEFT JOIN dbo.Organization o ON o.OrgId = c.OrgId
" + whereSql;

      object totalObj = SqlDbHelper.ExecuteScalar(countSql, countParameters);
      // A null scalar counts as zero matches.
      int totalCount = Convert.ToInt32(totalObj ?? 0);

      // The offset is (page - 1) * pageSize. For example, page 3 with size 20 skips 40 rows.
      SqlParameter[] listParameters = new[]
        {
            new SqlParameter("@OrgId", orgId),
            new SqlParameter("@IncludeAllOrgs", includeAllOrgs),
            new SqlParameter("@TrainingStatus", trainingStatus),
            new SqlParameter("@TrainingBool", trainingStatus == 1),
            new SqlParameter("@Keyword", normalizedKeyword),
            new SqlParameter("@KeywordLike", keywordLike),
            new SqlParameter("@Offset", (safePage - 1) * safePageSize),
            new SqlParameter("@PageSize", safePageSize)
        };

      string listSql = @"SELECT c.ChildId, c.OrgId, o.OrgName, c.IsInTraining, c.ChildName, c.Gender, c.BirthDate, c.CategoryCode,
       c.ContactName, c.ContactPhone, c.Remark, c.CreatedBy, c.CreatedAt, c.UpdatedAt
FROM dbo.ChildProfile c
LEFT JOIN dbo.Organization o ON o.OrgId = c.OrgId
" + whereSql + @"
ORDER BY " + BuildOrderBy(sortColumn, sortAscending) + @"
OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;";

      DataTable table = SqlDbHelper.ExecuteDataTable(listSql, listParameters);
      PagedListResult<ChildProfile> result = new PagedListResult<ChildProfile>
      {
        TotalCount = totalCount,
        Page = safePage,
        PageSize = safePageSize
      };

      foreach (DataRow row in table.Rows)
      {
        result.Items.Add(MapChild(row));
      }

      return result;
    }

    /// <summary>
    /// Returns every profile of one organisation, newest ChildId first, with no paging. When
    /// includeAllOrgs is true, orgId is ignored and all organisations are returned.
    /// </summary>
    public List<ChildProfile> GetByOrg(long orgId, bool includeAllOrgs = false)
    {
      string sql = @"SELECT c.ChildId, c.OrgId, o.OrgName, c.IsInTraining, c.ChildName, c.Gender, c.BirthDate, c.CategoryCode,
                             c.ContactName, c.ContactPhone, c.Remark, c.CreatedBy, c.CreatedAt, c.UpdatedAt
                         FROM dbo.ChildProfile c
                         LEFT JOIN dbo.Organization o ON o.OrgId = c.OrgId
                                 WHERE (@IncludeAllOrgs = 1 OR c.OrgId = @OrgId)
                         ORDER BY c.ChildId DESC";

      DataTable table = SqlDbHelper.ExecuteDataTable(sql, new[]
        {
            new SqlParameter("@OrgId", orgId),
            new SqlParameter("@IncludeAllOrgs", includeAllOrgs)
        });

      List<ChildProfile> result = new List<ChildProfile>();
      foreach (DataRow row in table.Rows)
      {
        result.Add(MapChild(row));
      }
      return result;
    }

    /// <summary>
    /// Returns null when no row has the given ChildId.
    /// </summary>
    public ChildProfile GetById(long childId)
    {
      string sql = @"SELECT c.ChildId, c.OrgId, o.OrgName, c.IsInTraining, c.ChildName, c.Gender, c.BirthDate, c.CategoryCode,
                             c.ContactName, c.ContactPhone, c.Remark, c.CreatedBy, c.CreatedAt, c.UpdatedAt
                         FROM dbo.ChildProfile c
                         LEFT JOIN dbo.Organization o ON o.OrgId = c.OrgId
                         WHERE c.ChildId = @ChildId";

      DataTable table = SqlDbHelper.ExecuteDataTable(sql, new[] { new SqlParameter("@ChildId", childId) });
      if (table.Rows.Count == 0)
      {
        return null;
      }

      return MapChild(table.Rows[0]);
    }

    /// <summary>
    /// Adds a profile and returns its new ChildId, which SCOPE_IDENTITY provides as a bigint.
    /// CreatedAt is set by the server through GETDATE(), so any value on the entity is not used.
    /// </summary>
    public long Insert(ChildProfile entity)
    {
      string sql = @"INSERT INTO dbo.ChildProfile
                                 (OrgId, IsInTraining, ChildName, Gender, BirthDate, CategoryCode, ContactName, ContactPhone, Remark, CreatedBy, CreatedAt)
                                 VALUES
                                 (@OrgId, @IsInTraining, @ChildName, @Gender, @BirthDate, @CategoryCode, @ContactName, @ContactPhone, @Remark, @CreatedBy, GETDATE());
                                 SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";

      object idObj = SqlDbHelper.ExecuteScalar(sql, new[]
        {
            new SqlParameter("@OrgId", entity.OrgId),
            new SqlParameter("@IsInTraining", entity.IsInTraining),
            new SqlParameter("@ChildName", entity.ChildName),
            new SqlParameter("@Gender", (byte)entity.Gender),
            new SqlParameter("@BirthDate", entity.BirthDate.Date),
            new SqlParameter("@CategoryCode", entity.CategoryCode.ToString().ToUpperInvariant()),
            new SqlParameter("@ContactName", (object)entity.ContactName ?? DBNull.Value),
            new SqlParameter("@ContactPhone", (object)entity.ContactPhone ?? DBNull.Value),
            new SqlParameter("@Remark", (object)entity.Remark ?? DBNull.Value),
            new SqlParameter("@CreatedBy", entity.CreatedBy)
        });

      return Convert.ToInt64(idObj);
    }

    /// <summary>
    /// Overwrites the editable fields and stamps UpdatedAt. OrgId, CreatedBy and CreatedAt are left
    /// unchanged. Returns the number of rows affected, which is 0 when the ChildId does not exist.
    /// </summary>
    public int Update(ChildProfile entity)
    {
      string sql = @"UPDATE dbo.ChildProfile
                                 SET IsInTraining = @IsInTraining,
                                     ChildName = @ChildName,
                                     Gender = @Gender,
                                     BirthDate = @BirthDate,
                                     CategoryCode = @CategoryCode,
                                     ContactName = @ContactName,
                                     ContactPhone = @ContactPhone,
                                     Remark = @Remark,
                                     UpdatedAt = GETDATE()
                                 WHERE ChildId = @ChildId";

      return SqlDbHelper.ExecuteNonQuery(sql, new[]
        {
            new SqlParameter("@ChildId", entity.ChildId),
            new SqlParameter("@IsInTraining", entity.IsInTraining),
            new SqlParameter("@ChildName", entity.ChildName),
            new SqlParameter("@Gender", (byte)entity.Gender),
            new SqlParameter("@BirthDate", entity.BirthDate.Date),
            new SqlParameter("@CategoryCode", entity.CategoryCode.ToString().ToUpperInvariant()),
            new SqlParameter("@ContactName", (object)entity.ContactName ?? DBNull.Value),
            new SqlParameter("@ContactPhone", (object)entity.ContactPhone ?? DBNull.Value),
            new SqlParameter("@Remark", (object)entity.Remark ?? DBNull.Value)
        });
    }

    /// <summary>
    /// Returns the number of rows deleted, which is 0 when no row has the given ChildId.
    /// </summary>
    public int Delete(long childId)
    {
      string sql = "DELETE FROM dbo.ChildProfile WHERE ChildId = @ChildId";
      return SqlDbHelper.ExecuteNonQuery(sql, new[] { new SqlParameter("@ChildId", childId) });
    }

    /// <summary>
    /// Turns one result row into a ChildProfile. It expects every column selected by the queries
    /// above.
    /// </summary>
    private static ChildProfile MapChild(DataRow row)
    {
      return new ChildProfile
      {
        ChildId = Convert.ToInt64(row["ChildId"]),
        OrgId = Convert.ToInt64(row["OrgId"]),
        OrgName = row.Table.Columns.Contains("OrgName") && row["OrgName"] != DBNull.Value ? row["OrgName"].ToString() : null,
        IsInTraining = row.Table.Columns.Contains("IsInTraining") && Convert.ToBoolean(row["IsInTraining"]),
        ChildName = row["ChildName"].ToString(),
        Gender = (Gender)Convert.ToByte(row["Gender"]),
        BirthDate = Convert.ToDateTime(row["BirthDate"]),
        CategoryCode = ParseCategory(row["CategoryCode"].ToString()),
        ContactName = row["ContactName"] == DBNull.Value ? null : row["ContactName"].ToString(),
        ContactPhone = row["ContactPhone"] == DBNull.Value ? null : row["ContactPhone"].ToString(),
        Remark = row["Remark"] == DBNull.Value ? null : row["Remark"].ToString(),
        CreatedBy = Convert.ToInt64(row["CreatedBy"]),
        CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
        UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
      };
    }

    /// <summary>
    /// Maps a sort column name to a fixed ORDER BY fragment. Apart from "ChildId", each fragment
    /// adds ChildId DESC as a tie-breaker, so rows with equal sort values keep a stable order from
    /// page to page. Unknown or null names fall back to newest ChildId first.
    /// </summary>
    private static string BuildOrderBy(string sortColumn, bool sortAscending)
    {
      string direction = sortAscending ? "ASC" : "DESC";
      switch ((sortColumn ?? string.Empty).Trim())
      {
        case "ChildId": return "c.ChildId " + direction;
        case "OrgName": return "o.OrgName " + direction + ", c.ChildId DESC";
        case "ChildName": return "c.ChildName " + direction + ", c.ChildId DESC";
        case "IsInTraining": return "c.IsInTraining " + direction + ", c.ChildId DESC";
        case "Gender": return "c.Gender " + direction + ", c.ChildId DESC";
        case "BirthDate": return "c.BirthDate " + direction + ", c.ChildId DESC";
        case "CategoryCode": return "c.CategoryCode " + direction + ", c.ChildId DESC";
        case "ContactName": return "c.ContactName " + direction + ", c.ChildId DESC";
        case "ContactPhone": return "c.ContactPhone " + direction + ", c.ChildId DESC";
        case "Remark": return "c.Remark " + direction + ", c.ChildId DESC";
        case "CreatedAt": return "c.CreatedAt " + direction + ", c.ChildId DESC";
        default: return "c.ChildId DESC";
      }
    }

    /// <summary>
    /// Accepts both the joined and the underscore spellings of each code. Anything unrecognised,
    /// including null, reads as Other.
    /// </summary>
    private static ChildCategory ParseCategory(string categoryCode)
    {
      switch ((categoryCode ?? string.Empty).Trim().ToUpperInvariant())
      {
        case "AUTISM":
          return ChildCategory.Autism;
        case "INTELLIGENCE":
          return ChildCategory.Intelligence;
        case "HEARING":
          return ChildCategory.Hearing;
        case "LANGUAGEDELAY":
        case "LANGUAGE_DELAY":
          return ChildCategory.LanguageDelay;
        case "LEARNINGDISABILITY":
        case "LEARNING_DISABILITY":
          return ChildCategory.LearningDisability;
        case "SENSORYDISORDER":
        case "SI_DISORDER":
          return ChildCategory.SensoryDisorder;
        default:
          return ChildCategory.Other;
      }
    }
  }
}
