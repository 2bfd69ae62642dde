/*
 * Reads and writes dbo.Organization rows through SqlDbHelper and maps them to Organization
 * entities. Both queries select the same nine columns and pass each DataRow to MapOrganization.
 * That method turns DBNull in the optional columns into null and the stored Status byte back into
 * RecordStatus. Insert and Update write null optional fields as DBNull, cast Status to byte and
 * stamp CreatedAt or UpdatedAt with the server's GETDATE(). Insert returns the new identity, while
 * Update and Delete return affected row counts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;

namespace SensoryProfileAssessment.DAL.Repositories
{
    /// <summary>
    /// Organisations carry a licence quota in AuthQuota and a RecordStatus stored as a byte.
    /// </summary>
    public class OrganizationRepository
    {
        public List<Organization> GetAll()
        {
            // Rows come back in descending OrgId order, so the largest identity values come first.
            // An empty table gives an empty list, not null.
            DataTable table = SqlDbHelper.ExecuteDataTable(
                @"SELECT OrgId, OrgName, OrgShortName, AuthQuota, ContactName, ContactPhone, Status, CreatedAt, UpdatedAt
                                 FROM dbo.Organization
                                 ORDER BY OrgId DESC");

            List<Organization> list = new List<Organization>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(MapOrganization(row));
            }
            return list;
        }

        public Organization GetById(long orgId)
        {
            // Only the first row is mapped if several share the id.
            DataTable table = SqlDbHelper.ExecuteDataTable(
                @"SELECT OrgId, OrgName, OrgShortName, AuthQuota, ContactName, ContactPhone, Status, CreatedAt, UpdatedAt
                                 FROM dbo.Organization
                                 WHERE OrgId = @OrgId",
                new SqlParameter("@OrgId", orgId));

            // Returns null when no row has this id.
            return table.Rows.Count == 0 ? null : MapOrganization(table.Rows[0]);
        }

        /// <summary>
        /// Pass excludeOrgId to skip the organisation being edited, so renaming it to its own name
        /// does not count as a duplicate. The default of 0 checks every row.
        /// </summary>
        public bool ExistsByName(string orgName, long excludeOrgId = 0)
        {
            // COUNT(1) always yields one row, so the scalar is a number even when nothing matches.
            // For example, if only org 7 is named "A", ExistsByName("A", 7) counts 0 and returns
            // false, while ExistsByName("A") counts 1 and returns true.
            object count = SqlDbHelper.ExecuteScalar(
                @"SELECT COUNT(1)
                                 FROM dbo.Organization
                                 WHERE OrgName = @OrgName
                                   AND (@ExcludeOrgId = 0 OR OrgId <> @ExcludeOrgId)",
                new SqlParameter("@OrgName", orgName), new SqlParameter("@ExcludeOrgId", excludeOrgId));

            return Convert.ToInt32(count) > 0;
        }

        public long Insert(Organization entity)
        {
            // The insert and the SCOPE_IDENTITY select run as one batch, so the returned id is the
            // one generated by this insert. CreatedAt comes from the server clock, not from the
            // entity.
            const string sql = @"INSERT INTO dbo.Organization (OrgName, OrgShortName, AuthQuota, ContactName, ContactPhone, Status, CreatedAt)
                                 VALUES (@OrgName, @OrgShortName, @AuthQuota, @ContactName, @ContactPhone, @Status, GETDATE());
                                 SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";

            // Status is sent as its byte value, which matches how MapOrganization reads it back
            // with Convert.ToByte.
            object scalar = SqlDbHelper.ExecuteScalar(sql,
                new SqlParameter("@OrgName", entity.OrgName),
                new SqlParameter("@OrgShortName", (object)entity.OrgShortName ?? DBNull.Value),
                new SqlParameter("@AuthQuota", entity.AuthQuota),
                new SqlParameter("@ContactName", (object)entity.ContactName ?? DBNull.Value),
                new SqlParameter("@ContactPhone", (object)entity.ContactPhone ?? DBNull.Value),
                new SqlParameter("@Status", (byte)entity.Status));

            return Convert.ToInt64(scalar);
        }

        /// <summary>
        /// Every listed column is overwritten, so any null optional field clears its stored value.
        /// Returns the number of rows affected, which is 0 for an unknown id.
        /// </summary>
        public int Update(Organization entity)
        {
            // CreatedAt is not in the SET list, so it keeps its insert-time value. OrgId appears
            // only in the WHERE clause and is never changed.
            const string sql = @"UPDATE dbo.Organization
                                 SET OrgName = @OrgName,
                                     OrgShortName = @OrgShortName,
                                     AuthQuota = @AuthQuota,
                                     ContactName = @ContactName,
                                     ContactPhone = @ContactPhone,
                                     Status = @Status,
                                     UpdatedAt = GETDATE()
                                 WHERE OrgId = @OrgId";

            return SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@OrgId", entity.OrgId),
                new SqlParameter("@OrgName", entity.OrgName),
                new SqlParameter("@OrgShortName", (object)entity.OrgShortName ?? DBNull.Value),
                new SqlParameter("@AuthQuota", entity.AuthQuota),
                new SqlParameter("@ContactName", (object)entity.ContactName ?? DBNull.Value),
                new SqlParameter("@ContactPhone", (object)entity.ContactPhone ?? DBNull.Value),
                new SqlParameter("@Status", (byte)entity.Status));
        }

        /// <summary>
        /// Returns the number of rows deleted, which is 0 if the id does not exist.
        /// </summary>
        public int Delete(long orgId)
        {
            const string sql = "DELETE FROM dbo.Organization WHERE OrgId = @OrgId";
            return SqlDbHelper.ExecuteNonQuery(sql, new SqlParameter("@OrgId", orgId));
        }

        private static Organization MapOrganization(DataRow row)
        {
            // OrgId, AuthQuota, Status and CreatedAt are converted without a DBNull check, so they
            // must be non-null; Convert on DBNull throws InvalidCastException. The cast to
            // RecordStatus does not check that the byte is a defined member.
            return new Organization
            {
                OrgId = Convert.ToInt64(row["OrgId"]),
                OrgName = row["OrgName"].ToString(),
                OrgShortName = row["OrgShortName"] == DBNull.Value ? null : row["OrgShortName"].ToString(),
                AuthQuota = Convert.ToInt32(row["AuthQuota"]),
                ContactName = row["ContactName"] == DBNull.Value ? null : row["ContactName"].ToString(),
                ContactPhone = row["ContactPhone"] == DBNull.Value ? null : row["ContactPhone"].ToString(),
                Status = (RecordStatus)Convert.ToByte(row["Status"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
            };
        }
    }
}
