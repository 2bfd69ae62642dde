/*
 * Reads and writes rows of dbo.AssessmentInterventionTemplate. Each template is keyed by
 * assessment type, severity level, optional age group and dimension code, and a key may hold
 * several numbered versions. Every read turns its rows into InterventionTemplate objects through
 * the shared Map method. The key-based queries treat a null or empty age group as matching rows
 * whose AgeGroup is NULL. GetNextVersionNo, DeactivateKey and Insert use the same key columns, and
 * version numbers are counted over active and inactive rows alike.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SensoryProfileAssessment.DAL.Infrastructure;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.DAL.Repositories
{
    public class InterventionTemplateRepository
    {
        public List<InterventionTemplate> GetList(string assessmentType)
        {
            // A null or empty assessmentType makes the WHERE test true for every row, so all
            // templates come back. Rows are grouped by key with the newest version first, and
            // ISNULL sorts NULL age groups together with empty ones.
            DataTable table = SqlDbHelper.ExecuteDataTable(@"SELECT TemplateId, AssessmentType, SeverityLevel, AgeGroup, DimensionCode,
                                        TemplateTitle, TemplateContent, VersionNo, IsActive, CreatedAt, UpdatedAt
                                 FROM dbo.AssessmentInterventionTemplate
                                 WHERE (@AssessmentType = '' OR AssessmentType = @AssessmentType)
                                 ORDER BY AssessmentType, SeverityLevel, ISNULL(AgeGroup, ''), DimensionCode, VersionNo DESC",
                new SqlParameter("@AssessmentType", assessmentType ?? string.Empty));

            List<InterventionTemplate> list = new List<InterventionTemplate>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(Map(row));
            }
            return list;
        }

        public List<InterventionTemplate> GetActiveTemplates(string assessmentType, string severityLevel, string ageGroup, List<string> dimensionCodes)
        {
            // With no dimension codes the query would end in an empty IN (), which SQL Server
            // rejects, so an empty list is returned without touching the database.
            if (dimensionCodes == null || dimensionCodes.Count == 0)
                return new List<InterventionTemplate>();

            // The {0} slot is filled below with parameter names only. An empty ageGroup matches
            // rows whose AgeGroup is NULL, and also rows holding an empty string; any other value
            // must match exactly.
            string sql = @"SELECT TemplateId, AssessmentType, SeverityLevel, AgeGroup, DimensionCode,
                               TemplateTitle, TemplateContent, VersionNo, IsActive, CreatedAt, UpdatedAt
                        FROM dbo.AssessmentInterventionTemplate
                        WHERE AssessmentType = @AssessmentType
                          AND SeverityLevel = @SeverityLevel
                          AND IsActive = 1
                          AND ((@AgeGroup = '' AND AgeGroup IS NULL) OR AgeGroup = @AgeGroup)
                          AND DimensionCode IN ({0})
                        ORDER BY DimensionCode";

            List<string> dimPlaceholders = new List<string>();
            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("@AssessmentType", assessmentType ?? string.Empty),
                new SqlParameter("@SeverityLevel", severityLevel ?? string.Empty),
                new SqlParameter("@AgeGroup", ageGroup ?? string.Empty)
            };

            // Each code gets its own parameter, so for codes ["A", "B"] the IN list becomes
            // (@Dim0,@Dim1) with @Dim0 = "A" and @Dim1 = "B". The code values never enter the SQL
            // text.
            for (int i = 0; i < dimensionCodes.Count; i++)
            {
                string p = "@Dim" + i;
                dimPlaceholders.Add(p);
                parameters.Add(new SqlParameter(p, dimensionCodes[i]));
            }

            DataTable table = SqlDbHelper.ExecuteDataTable(string.Format(sql, string.Join(",", dimPlaceholders)), parameters.ToArray());
            List<InterventionTemplate> list = new List<InterventionTemplate>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(Map(row));
            }
            return list;
        }

        public long Insert(InterventionTemplate entity)
        {
            // SCOPE_IDENTITY in the same batch returns the identity created by this INSERT.
            // CreatedAt is stamped by the server clock rather than taken from the entity.
            string sql = @"INSERT INTO dbo.AssessmentInterventionTemplate
                                 (AssessmentType, SeverityLevel, AgeGroup, DimensionCode,
                                  TemplateTitle, TemplateContent, VersionNo, IsActive, CreatedAt)
                                 VALUES
                                 (@AssessmentType, @SeverityLevel, @AgeGroup, @DimensionCode,
                                  @TemplateTitle, @TemplateContent, @VersionNo, @IsActive, GETDATE());
                                 SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";

            // A null AgeGroup or TemplateContent is written as NULL, and a NULL AgeGroup is what
            // the key queries match when they are given an empty age group.
            object scalar = SqlDbHelper.ExecuteScalar(sql,
                new SqlParameter("@AssessmentType", entity.AssessmentType),
                new SqlParameter("@SeverityLevel", entity.SeverityLevel),
                new SqlParameter("@AgeGroup", (object)entity.AgeGroup ?? DBNull.Value),
                new SqlParameter("@DimensionCode", entity.DimensionCode),
                new SqlParameter("@TemplateTitle", entity.TemplateTitle),
                new SqlParameter("@TemplateContent", (object)entity.TemplateContent ?? DBNull.Value),
                new SqlParameter("@VersionNo", entity.VersionNo),
                new SqlParameter("@IsActive", entity.IsActive));

            // A null result is returned as 0 rather than raised as an error.
            return scalar == null ? 0 : Convert.ToInt64(scalar);
        }

        /// <summary>
        /// Changes only the title, content and active flag of one row by TemplateId and stamps
        /// UpdatedAt. The key columns, version number and CreatedAt keep their values. Returns the
        /// affected row count, which is 0 when no row has that id.
        /// </summary>
        public int Update(InterventionTemplate entity)
        {
            string sql = @"UPDATE dbo.AssessmentInterventionTemplate
                                 SET TemplateTitle = @TemplateTitle,
                                     TemplateContent = @TemplateContent,
                                     IsActive = @IsActive,
                                     UpdatedAt = GETDATE()
                                 WHERE TemplateId = @TemplateId";

            return SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@TemplateId", entity.TemplateId),
                new SqlParameter("@TemplateTitle", entity.TemplateTitle),
                new SqlParameter("@TemplateContent", (object)entity.TemplateContent ?? DBNull.Value),
                new SqlParameter("@IsActive", entity.IsActive));
        }

        /// <summary>
        /// Marks every currently active row of one key inactive and returns how many were changed.
        /// Rows that are already inactive are not matched, so their UpdatedAt is kept.
        /// </summary>
        public int DeactivateKey(string assessmentType, string severityLevel, string ageGroup, string dimensionCode)
        {
            string sql = @"UPDATE dbo.AssessmentInterventionTemplate
                                 SET IsActive = 0,
                                     UpdatedAt = GETDATE()
                                 WHERE AssessmentType = @AssessmentType
                                   AND SeverityLevel = @SeverityLevel
                                   AND ((@AgeGroup = '' AND AgeGroup IS NULL) OR AgeGroup = @AgeGroup)
                                   AND DimensionCode = @DimensionCode
                                   AND IsActive = 1";

            return SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@AssessmentType", assessmentType ?? string.Empty),
                new SqlParameter("@SeverityLevel", severityLevel ?? string.Empty),
                new SqlParameter("@AgeGroup", ageGroup ?? string.Empty),
                new SqlParameter("@DimensionCode", dimensionCode ?? string.Empty));
        }

        public int GetNextVersionNo(string assessmentType, string severityLevel, string ageGroup, string dimensionCode)
        {
            // MAX covers inactive rows too, so a number is not handed out again after its version
            // is deactivated. With no rows ISNULL yields 0 and the method returns 1; with versions
            // 1 to 3 on file it returns 4.
            string sql = @"SELECT ISNULL(MAX(VersionNo), 0)
                                 FROM dbo.AssessmentInterventionTemplate
                                 WHERE AssessmentType = @AssessmentType
                                   AND SeverityLevel = @SeverityLevel
                                   AND ((@AgeGroup = '' AND AgeGroup IS NULL) OR AgeGroup = @AgeGroup)
                                   AND DimensionCode = @DimensionCode";

            object scalar = SqlDbHelper.ExecuteScalar(sql,
                new SqlParameter("@AssessmentType", assessmentType ?? string.Empty),
                new SqlParameter("@SeverityLevel", severityLevel ?? string.Empty),
                new SqlParameter("@AgeGroup", ageGroup ?? string.Empty),
                new SqlParameter("@DimensionCode", dimensionCode ?? string.Empty));

            return Convert.ToInt32(scalar) + 1;
        }

        private static InterventionTemplate Map(DataRow row)
        {
            // AgeGroup, TemplateContent and UpdatedAt map NULL to null, and a NULL IsActive reads
            // as false. TemplateId, VersionNo and CreatedAt go through Convert, which throws on a
            // NULL value.
            return new InterventionTemplate
            {
                TemplateId = Convert.ToInt64(row["TemplateId"]),
                AssessmentType = row["AssessmentType"].ToString(),
                SeverityLevel = row["SeverityLevel"].ToString(),
                AgeGroup = row["AgeGroup"] == DBNull.Value ? null : row["AgeGroup"].ToString(),
                DimensionCode = row["DimensionCode"].ToString(),
                TemplateTitle = row["TemplateTitle"].ToString(),
                TemplateContent = row["TemplateContent"] == DBNull.Value ? null : row["TemplateContent"].ToString(),
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                IsActive = row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = row["UpdatedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["UpdatedAt"])
            };
        }
    }
}
