/*
 * Loads the active client release record for an application name and channel by calling the stored
 * procedure dbo.usp_AppClientVersion_GetActive. The first returned row is mapped into an
 * AppClientVersion, or null is returned when the procedure yields no rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.DAL.Repositories
{
    public class AppClientVersionRepository
    {
        /// <summary>
        /// A null appName or channel is sent as DBNull, so the stored procedure decides how a
        /// missing filter is matched.
        /// </summary>
        public AppClientVersion GetActiveVersion(string appName, string channel)
        {
            string sql = "EXEC dbo.usp_AppClientVersion_GetActive @AppName, @Channel";
            var parameters = new SqlParameter[]
            {
                new SqlParameter("@AppName", (object)appName ?? DBNull.Value),
                new SqlParameter("@Channel", (object)channel ?? DBNull.Value)
            };

            DataTable dt = SqlDbHelper.ExecuteDataTable(sql, parameters);
            if (dt.Rows.Count == 0)
                return null;

            return Map(dt.Rows[0]);
        }

        /// <summary>
        /// Nullable columns map to null, and the flags IsMandatory and IsActive map to false when
        /// DBNull. PublishedAt and CreatedAt are converted without a DBNull check, so a row must
        /// carry both.
        /// </summary>
        private static AppClientVersion Map(DataRow row)
        {
            return new AppClientVersion
            {
                AppVersionId = Convert.ToInt64(row["AppVersionId"]),
                AppName = row["AppName"] == DBNull.Value ? null : row["AppName"].ToString(),
                VersionNo = row["VersionNo"] == DBNull.Value ? null : row["VersionNo"].ToString(),
                MinRequiredVersion = row["MinRequiredVersion"] == DBNull.Value ? null : row["MinRequiredVersion"].ToString(),
                IsMandatory = row["IsMandatory"] != DBNull.Value && Convert.ToBoolean(row["IsMandatory"]),
                PackageUrl = row["PackageUrl"] == DBNull.Value ? null : row["PackageUrl"].ToString(),
                PackageSha256 = row["PackageSha256"] == DBNull.Value ? null : row["PackageSha256"].ToString(),
                PackageSize = row["PackageSize"] == DBNull.Value ? (long?)null : Convert.ToInt64(row["PackageSize"]),
                ReleaseNotes = row["ReleaseNotes"] == DBNull.Value ? null : row["ReleaseNotes"].ToString(),
                DbScriptBaseline = row["DbScriptBaseline"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["DbScriptBaseline"]),
                Channel = row["Channel"] == DBNull.Value ? null : row["Channel"].ToString(),
                OrgScope = row["OrgScope"] == DBNull.Value ? null : row["OrgScope"].ToString(),
                IsActive = row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"]),
                PublishedAt = Convert.ToDateTime(row["PublishedAt"]),
                CreatedBy = row["CreatedBy"] == DBNull.Value ? (long?)null : Convert.ToInt64(row["CreatedBy"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
            };
        }
    }
}
