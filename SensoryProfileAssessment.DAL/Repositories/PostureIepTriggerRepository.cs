/*
 * Reads and edits the dbo.PostureIepTriggerTemplate rows of one template version. GetIepTriggers
 * runs a parameterized query and turns each returned row into an entity through MapIepTrigger.
 * UpdateIepTriggerText rewrites the text of one trigger key within a version.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.DAL.Repositories
{
    public class PostureIepTriggerRepository
    {
        #region PostureIepTriggerTemplate

        /// <summary>
        /// Returns every trigger row of the given version, active or not, in Id order. An unknown
        /// version yields an empty list rather than null.
        /// </summary>
        public List<PostureIepTriggerTemplate> GetIepTriggers(int versionNo)
        {
            const string sql = @"SELECT Id, TriggerKey, IepText, IsRequired, VersionNo, IsActive, CreatedAt, UpdatedAt
                                 FROM dbo.PostureIepTriggerTemplate
                                 WHERE VersionNo = @VersionNo
                                 ORDER BY Id";

            DataTable dt = SqlDbHelper.ExecuteDataTable(sql, new SqlParameter("@VersionNo", versionNo));
            var list = new List<PostureIepTriggerTemplate>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(MapIepTrigger(row));
            }
            return list;
        }

        /// <summary>
        /// Changes only IepText and stamps UpdatedAt with the database clock. A null iepText is
        /// written as NULL. The count from SqlDbHelper.ExecuteNonQuery is passed back unchanged.
        /// </summary>
        public int UpdateIepTriggerText(int versionNo, string triggerKey, string iepText)
        {
            const string sql = @"UPDATE dbo.PostureIepTriggerTemplate
                                 SET IepText = @IepText,
                                     UpdatedAt = GETDATE()
                                 WHERE VersionNo = @VersionNo
                                   AND TriggerKey = @TriggerKey";

            return SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@VersionNo", versionNo),
                new SqlParameter("@TriggerKey", triggerKey),
                new SqlParameter("@IepText", (object)iepText ?? DBNull.Value));
        }

        private static PostureIepTriggerTemplate MapIepTrigger(DataRow row)
        {
            // NULL IepText and UpdatedAt become null, and NULL IsRequired or IsActive become
            // false. Id, VersionNo and CreatedAt are converted without a null check, so they must
            // hold values.
            return new PostureIepTriggerTemplate
            {
                Id = Convert.ToInt64(row["Id"]),
                TriggerKey = row["TriggerKey"].ToString(),
                IepText = row["IepText"] == DBNull.Value ? null : row["IepText"].ToString(),
                IsRequired = row["IsRequired"] != DBNull.Value && Convert.ToBoolean(row["IsRequired"]),
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                IsActive = row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
            };
        }

        #endregion
    }
}
