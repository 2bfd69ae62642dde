-- Sensory profile assessment: database schema (SQL Server). An administrator runs this file on an
-- empty database (the one DefaultConnection names), then seed.sql.

CREATE TABLE dbo.Organization
(
    OrgId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Organization PRIMARY KEY,
    OrgName NVARCHAR(100) NOT NULL CONSTRAINT UQ_Organization_OrgName UNIQUE,
    OrgShortName NVARCHAR(50) NULL,
    AuthQuota INT NOT NULL DEFAULT 0,
    ContactName NVARCHAR(50) NULL,
    ContactPhone NVARCHAR(30) NULL,
    Status TINYINT NOT NULL DEFAULT 1,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE TABLE dbo.AssessorUser
(
    UserId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AssessorUser PRIMARY KEY,
    OrgId BIGINT NOT NULL,
    RealName NVARCHAR(50) NOT NULL,
    Mobile NVARCHAR(20) NOT NULL CONSTRAINT UQ_AssessorUser_Mobile UNIQUE,
    PasswordHash NVARCHAR(64) NOT NULL,
    PasswordSalt NVARCHAR(64) NULL,
    RoleCode NVARCHAR(20) NOT NULL,
    Status TINYINT NOT NULL DEFAULT 1,
    CanCreateEval BIT NOT NULL DEFAULT 0,
    CanEditEval BIT NOT NULL DEFAULT 0,
    CanDeleteEval BIT NOT NULL DEFAULT 0,
    CanViewResult BIT NOT NULL DEFAULT 0,
    CanExportReport BIT NOT NULL DEFAULT 0,
    CanCreateParentLink BIT NOT NULL DEFAULT 0,
    EvalTotalCount INT NOT NULL DEFAULT 0,
    FailedLoginCount INT NOT NULL DEFAULT 0,
    LockedUntil DATETIME NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE INDEX IX_AssessorUser_OrgId ON dbo.AssessorUser (OrgId);
GO

CREATE TABLE dbo.ChildProfile
(
    ChildId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ChildProfile PRIMARY KEY,
    OrgId BIGINT NOT NULL,
    IsInTraining BIT NOT NULL DEFAULT 0,
    ChildName NVARCHAR(50) NOT NULL,
    Gender TINYINT NOT NULL,
    BirthDate DATETIME NOT NULL,
    CategoryCode NVARCHAR(30) NOT NULL,
    ContactName NVARCHAR(50) NULL,
    ContactPhone NVARCHAR(30) NULL,
    Remark NVARCHAR(500) NULL,
    CreatedBy BIGINT NOT NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE INDEX IX_ChildProfile_OrgId ON dbo.ChildProfile (OrgId);
GO

CREATE TABLE dbo.Evaluation
(
    EvalId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Evaluation PRIMARY KEY,
    OrgId BIGINT NOT NULL,
    ChildId BIGINT NOT NULL,
    EvalType NVARCHAR(30) NOT NULL,
    EvalTime DATETIME NOT NULL,
    AssessorUserId BIGINT NOT NULL,
    ManagerUserId BIGINT NOT NULL,
    Remark NVARCHAR(1000) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE INDEX IX_Evaluation_OrgId ON dbo.Evaluation (OrgId);
GO

CREATE TABLE dbo.EvaluationQuotaConsumeLog
(
    EvalId BIGINT NOT NULL CONSTRAINT PK_EvaluationQuotaConsumeLog PRIMARY KEY,
    OrgId BIGINT NOT NULL,
    UserId BIGINT NOT NULL,
    ConsumedAt DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_EvaluationQuotaConsumeLog_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId)
);
GO

CREATE TABLE dbo.ParentFormLink
(
    LinkId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ParentFormLink PRIMARY KEY,
    EvalId BIGINT NOT NULL,
    Token NVARCHAR(64) NOT NULL CONSTRAINT UQ_ParentFormLink_Token UNIQUE,
    FormType NVARCHAR(30) NOT NULL,
    ExpireAt DATETIME NOT NULL,
    MaxSubmitCount INT NOT NULL DEFAULT 1,
    SubmittedCount INT NOT NULL DEFAULT 0,
    AccessCount INT NOT NULL DEFAULT 0,
    LastAccessAt DATETIME NULL,
    LastAccessIp NVARCHAR(64) NULL,
    Status TINYINT NOT NULL DEFAULT 1,
    CreatedBy BIGINT NOT NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL,
    CONSTRAINT FK_ParentFormLink_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId)
);
GO

CREATE INDEX IX_ParentFormLink_EvalId ON dbo.ParentFormLink (EvalId);
GO

CREATE TABLE dbo.ReportExportLog
(
    EvalId BIGINT NOT NULL,
    ExportType NVARCHAR(50) NOT NULL,
    FilePath NVARCHAR(500) NULL,
    ExportBy BIGINT NOT NULL,
    ExportAt DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_ReportExportLog_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId)
);
GO

CREATE INDEX IX_ReportExportLog_EvalId ON dbo.ReportExportLog (EvalId);
GO

CREATE TABLE dbo.OperationLog
(
    UserId BIGINT NULL,
    OrgId BIGINT NULL,
    ModuleName NVARCHAR(50) NOT NULL,
    ActionName NVARCHAR(50) NOT NULL,
    TargetId NVARCHAR(50) NULL,
    DetailJson NVARCHAR(MAX) NULL,
    ClientIp NVARCHAR(64) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE()
);
GO

CREATE TABLE dbo.AppClientVersion
(
    AppVersionId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AppClientVersion PRIMARY KEY,
    AppName NVARCHAR(100) NOT NULL,
    VersionNo NVARCHAR(30) NOT NULL,
    MinRequiredVersion NVARCHAR(30) NULL,
    IsMandatory BIT NOT NULL DEFAULT 0,
    PackageUrl NVARCHAR(500) NULL,
    PackageSha256 NVARCHAR(64) NULL,
    PackageSize BIGINT NULL,
    ReleaseNotes NVARCHAR(MAX) NULL,
    DbScriptBaseline INT NULL,
    Channel NVARCHAR(20) NOT NULL DEFAULT 'Stable',
    OrgScope NVARCHAR(200) NULL,
    IsActive BIT NOT NULL DEFAULT 1,
    PublishedAt DATETIME NOT NULL DEFAULT GETDATE(),
    CreatedBy BIGINT NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

-- The newest active version of an application on a channel (AppClientVersionRepository).
CREATE PROCEDURE dbo.usp_AppClientVersion_GetActive
    @AppName NVARCHAR(100),
    @Channel NVARCHAR(20)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT TOP 1 AppVersionId, AppName, VersionNo, MinRequiredVersion, IsMandatory, PackageUrl, PackageSha256,
           PackageSize, ReleaseNotes, DbScriptBaseline, Channel, OrgScope, IsActive, PublishedAt, CreatedBy, CreatedAt, UpdatedAt
    FROM dbo.AppClientVersion
    WHERE IsActive = 1 AND AppName = @AppName AND Channel = @Channel
    ORDER BY PublishedAt DESC, AppVersionId DESC;
END
GO

CREATE TABLE dbo.AssessmentInterventionTemplate
(
    TemplateId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AssessmentInterventionTemplate PRIMARY KEY,
    AssessmentType NVARCHAR(50) NOT NULL,
    SeverityLevel NVARCHAR(20) NOT NULL,
    AgeGroup NVARCHAR(10) NULL,
    DimensionCode NVARCHAR(20) NOT NULL,
    TemplateTitle NVARCHAR(200) NOT NULL,
    TemplateContent NVARCHAR(MAX) NULL,
    VersionNo INT NOT NULL DEFAULT 1,
    IsActive BIT NOT NULL DEFAULT 1,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE INDEX IX_AssessmentInterventionTemplate_Key ON dbo.AssessmentInterventionTemplate (AssessmentType, SeverityLevel, DimensionCode);
GO

CREATE TABLE dbo.AlertnessDimension
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AlertnessDimension PRIMARY KEY,
    Code NVARCHAR(10) NOT NULL CONSTRAINT UQ_AlertnessDimension_Code UNIQUE,
    Name NVARCHAR(50) NOT NULL
);
GO

CREATE TABLE dbo.AlertnessQuestion
(
    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AlertnessQuestion PRIMARY KEY,
    DimensionId INT NOT NULL,
    QuestionCode NVARCHAR(20) NOT NULL,
    Content NVARCHAR(1000) NOT NULL,
    SortOrder INT NOT NULL DEFAULT 0,
    VersionNo INT NOT NULL DEFAULT 1,
    IsActive BIT NOT NULL DEFAULT 1,
    CONSTRAINT FK_AlertnessQuestion_AlertnessDimension FOREIGN KEY (DimensionId) REFERENCES dbo.AlertnessDimension (Id)
);
GO

CREATE TABLE dbo.AlertnessAssessmentAnswer
(
    AnswerId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AlertnessAssessmentAnswer PRIMARY KEY,
    EvalId BIGINT NOT NULL,
    QuestionId INT NOT NULL,
    AnswerValue INT NOT NULL,
    InputSource NVARCHAR(20) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_AlertnessAssessmentAnswer_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId),
    CONSTRAINT FK_AlertnessAssessmentAnswer_AlertnessQuestion FOREIGN KEY (QuestionId) REFERENCES dbo.AlertnessQuestion (Id)
);
GO

CREATE INDEX IX_AlertnessAssessmentAnswer_EvalId ON dbo.AlertnessAssessmentAnswer (EvalId);
GO

CREATE TABLE dbo.AlertnessAssessmentResult
(
    ResultId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AlertnessAssessmentResult PRIMARY KEY,
    EvalId BIGINT NOT NULL CONSTRAINT UQ_AlertnessAssessmentResult_EvalId UNIQUE,
    ChildName NVARCHAR(50) NULL,
    ScoreA INT NOT NULL,
    ScoreB INT NOT NULL,
    ScoreC INT NOT NULL,
    ScoreD INT NOT NULL,
    DominantType NVARCHAR(10) NULL,
    DominantTypeName NVARCHAR(100) NULL,
    ThresholdResult NVARCHAR(500) NULL,
    StrategyResult NVARCHAR(500) NULL,
    WarningText NVARCHAR(MAX) NULL,
    Conclusion NVARCHAR(MAX) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL,
    CONSTRAINT FK_AlertnessAssessmentResult_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId)
);
GO

CREATE TABLE dbo.AlertnessInterventionTemplate
(
    TemplateId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AlertnessInterventionTemplate PRIMARY KEY,
    DominantType NVARCHAR(10) NOT NULL,
    VersionNo INT NOT NULL DEFAULT 1,
    IsActive BIT NOT NULL DEFAULT 1
);
GO

CREATE TABLE dbo.AlertnessInterventionTemplateItem
(
    TemplateId INT NOT NULL,
    SortNo INT NOT NULL,
    Content NVARCHAR(1000) NOT NULL,
    CONSTRAINT PK_AlertnessInterventionTemplateItem PRIMARY KEY (TemplateId, SortNo),
    CONSTRAINT FK_AlertnessInterventionTemplateItem_Template FOREIGN KEY (TemplateId) REFERENCES dbo.AlertnessInterventionTemplate (TemplateId)
);
GO

CREATE TABLE dbo.SensoryRegulationType
(
    TypeId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SensoryRegulationType PRIMARY KEY,
    TypeCode NVARCHAR(10) NOT NULL CONSTRAINT UQ_SensoryRegulationType_TypeCode UNIQUE,
    TypeName NVARCHAR(50) NOT NULL,
    SenseSystem NVARCHAR(30) NOT NULL,
    PatternType NVARCHAR(30) NOT NULL
);
GO

CREATE TABLE dbo.SensoryRegulationQuestion
(
    QuestionId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SensoryRegulationQuestion PRIMARY KEY,
    TypeId INT NOT NULL,
    QuestionCode NVARCHAR(20) NOT NULL,
    Content NVARCHAR(1000) NOT NULL,
    EvalAngle NVARCHAR(100) NULL,
    SortOrder INT NOT NULL DEFAULT 0,
    VersionNo INT NOT NULL DEFAULT 1,
    IsActive BIT NOT NULL DEFAULT 1,
    CONSTRAINT FK_SensoryRegulationQuestion_SensoryRegulationType FOREIGN KEY (TypeId) REFERENCES dbo.SensoryRegulationType (TypeId)
);
GO

CREATE TABLE dbo.SensoryRegulationAnswer
(
    AnswerId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SensoryRegulationAnswer PRIMARY KEY,
    EvalId BIGINT NOT NULL,
    QuestionId INT NOT NULL,
    AnswerValue INT NOT NULL,
    InputSource NVARCHAR(20) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_SensoryRegulationAnswer_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId),
    CONSTRAINT FK_SensoryRegulationAnswer_SensoryRegulationQuestion FOREIGN KEY (QuestionId) REFERENCES dbo.SensoryRegulationQuestion (QuestionId)
);
GO

CREATE INDEX IX_SensoryRegulationAnswer_EvalId ON dbo.SensoryRegulationAnswer (EvalId);
GO

CREATE TABLE dbo.SensoryRegulationResult
(
    ResultId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SensoryRegulationResult PRIMARY KEY,
    EvalId BIGINT NOT NULL CONSTRAINT UQ_SensoryRegulationResult_EvalId UNIQUE,
    ChildName NVARCHAR(50) NULL,
    ScoreA1 INT NOT NULL,
    ScoreA2 INT NOT NULL,
    ScoreB1 INT NOT NULL,
    ScoreB2 INT NOT NULL,
    ScoreC1 INT NOT NULL,
    LevelA1 NVARCHAR(20) NULL,
    LevelA2 NVARCHAR(20) NULL,
    LevelB1 NVARCHAR(20) NULL,
    LevelB2 NVARCHAR(20) NULL,
    LevelC1 NVARCHAR(20) NULL,
    DominantType NVARCHAR(20) NULL,
    DominantTypeName NVARCHAR(200) NULL,
    OverallLevel NVARCHAR(20) NULL,
    WarningText NVARCHAR(MAX) NULL,
    Conclusion NVARCHAR(MAX) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL,
    CONSTRAINT FK_SensoryRegulationResult_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId)
);
GO

CREATE TABLE dbo.SensoryDiscriminationQuestion
(
    QuestionId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SensoryDiscriminationQuestion PRIMARY KEY,
    DimensionCode NVARCHAR(2) NOT NULL,
    DimensionName NVARCHAR(20) NOT NULL,
    ItemCode NVARCHAR(10) NOT NULL,
    ItemName NVARCHAR(30) NULL,
    Content NVARCHAR(1000) NOT NULL,
    SortOrder INT NOT NULL DEFAULT 0,
    VersionNo INT NOT NULL DEFAULT 1,
    IsActive BIT NOT NULL DEFAULT 1
);
GO

CREATE TABLE dbo.SensoryDiscriminationAnswer
(
    AnswerId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SensoryDiscriminationAnswer PRIMARY KEY,
    EvalId BIGINT NOT NULL,
    QuestionId INT NOT NULL,
    ObserveMode NVARCHAR(2) NULL,
    AnswerValue INT NOT NULL,
    InputSource NVARCHAR(20) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_SensoryDiscriminationAnswer_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId),
    CONSTRAINT FK_SensoryDiscriminationAnswer_SensoryDiscriminationQuestion FOREIGN KEY (QuestionId) REFERENCES dbo.SensoryDiscriminationQuestion (QuestionId)
);
GO

CREATE INDEX IX_SensoryDiscriminationAnswer_EvalId ON dbo.SensoryDiscriminationAnswer (EvalId);
GO

CREATE TABLE dbo.SensoryDiscriminationResult
(
    ResultId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SensoryDiscriminationResult PRIMARY KEY,
    EvalId BIGINT NOT NULL CONSTRAINT UQ_SensoryDiscriminationResult_EvalId UNIQUE,
    ChildName NVARCHAR(50) NULL,
    ScoreT1 INT NOT NULL,
    ScoreT2 INT NOT NULL,
    ScoreT3 INT NOT NULL,
    ScoreT4 INT NOT NULL,
    ScoreT5 INT NOT NULL,
    ScoreV1 INT NOT NULL,
    ScoreV2 INT NOT NULL,
    ScoreV3 INT NOT NULL,
    ScoreV4 INT NOT NULL,
    ScoreV5 INT NOT NULL,
    ScoreP1 INT NOT NULL,
    ScoreP2 INT NOT NULL,
    ScoreP3 INT NOT NULL,
    ScoreP4 INT NOT NULL,
    ScoreP5 INT NOT NULL,
    ScoreTS INT NOT NULL,
    ScoreVS INT NOT NULL,
    ScorePS INT NOT NULL,
    LevelTS NVARCHAR(20) NULL,
    LevelVS NVARCHAR(20) NULL,
    LevelPS NVARCHAR(20) NULL,
    OverallLevel NVARCHAR(20) NULL,
    HighRiskFlags NVARCHAR(100) NULL,
    VisualCompensationFlags NVARCHAR(200) NULL,
    SddsFlag BIT NOT NULL DEFAULT 0,
    ArousalInterferenceFlag BIT NOT NULL DEFAULT 0,
    WarningText NVARCHAR(MAX) NULL,
    Conclusion NVARCHAR(MAX) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL,
    CONSTRAINT FK_SensoryDiscriminationResult_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId)
);
GO

CREATE TABLE dbo.PostureDimensionTemplate
(
    Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PostureDimensionTemplate PRIMARY KEY,
    DimensionCode NVARCHAR(20) NOT NULL,
    DimensionName NVARCHAR(50) NOT NULL,
    IsTimed BIT NOT NULL DEFAULT 0,
    EvalMethod NVARCHAR(1000) NULL,
    SortOrder INT NOT NULL DEFAULT 0,
    VersionNo INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 0,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE TABLE dbo.PostureScoreRuleText
(
    Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PostureScoreRuleText PRIMARY KEY,
    DimensionCode NVARCHAR(20) NOT NULL,
    ScoreValue INT NOT NULL,
    RuleText NVARCHAR(500) NULL,
    VersionNo INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 0,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE TABLE dbo.PostureScoreRuleTimed
(
    Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PostureScoreRuleTimed PRIMARY KEY,
    DimensionCode NVARCHAR(20) NOT NULL,
    AgeGroup NVARCHAR(10) NOT NULL,
    ScoreValue INT NOT NULL,
    MinSeconds DECIMAL(9,2) NOT NULL,
    MaxSeconds DECIMAL(9,2) NULL,
    MinInclusive BIT NOT NULL DEFAULT 1,
    MaxInclusive BIT NOT NULL DEFAULT 0,
    ThresholdUnit NVARCHAR(10) NULL,
    RuleText NVARCHAR(500) NULL,
    VersionNo INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 0,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE TABLE dbo.PostureIepTriggerTemplate
(
    Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PostureIepTriggerTemplate PRIMARY KEY,
    TriggerKey NVARCHAR(50) NOT NULL,
    IepText NVARCHAR(MAX) NULL,
    IsRequired BIT NOT NULL DEFAULT 0,
    VersionNo INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 0,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE TABLE dbo.PostureAssessmentAnswer
(
    AnswerId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PostureAssessmentAnswer PRIMARY KEY,
    EvalId BIGINT NOT NULL,
    DimensionCode NVARCHAR(20) NOT NULL,
    RawScore INT NOT NULL DEFAULT 0,
    DurationSeconds DECIMAL(9,2) NULL,
    HoldBreathFlag BIT NOT NULL DEFAULT 0,
    JointLockFlag BIT NOT NULL DEFAULT 0,
    TremorFlag BIT NOT NULL DEFAULT 0,
    PE_L1_Tremor BIT NOT NULL DEFAULT 0,
    PE_L1_SmallSwing BIT NOT NULL DEFAULT 0,
    PE_L2_ShrugNeckRetraction BIT NOT NULL DEFAULT 0,
    PE_L2_DistalOverexertion BIT NOT NULL DEFAULT 0,
    PE_L2_MidlineTwist BIT NOT NULL DEFAULT 0,
    PE_L3_BreathHolding BIT NOT NULL DEFAULT 0,
    PE_L3_FacialColorAbnormal BIT NOT NULL DEFAULT 0,
    PE_L3_SevereBreathHolding BIT NOT NULL DEFAULT 0,
    SF_BreathHolding BIT NOT NULL DEFAULT 0,
    SF_ProlongedBreathHolding BIT NOT NULL DEFAULT 0,
    SF_NeckExtension BIT NOT NULL DEFAULT 0,
    SF_SevereShoulderElevation BIT NOT NULL DEFAULT 0,
    SF_SevereTremor BIT NOT NULL DEFAULT 0,
    SF_PelvisLiftOrCurlInsufficient BIT NOT NULL DEFAULT 0,
    BR_A_BreathHolding BIT NOT NULL DEFAULT 0,
    BR_A_KneeHyperextension BIT NOT NULL DEFAULT 0,
    BR_A_PelvisTilt BIT NOT NULL DEFAULT 0,
    BR_B_ArmMovement BIT NOT NULL DEFAULT 0,
    BR_B_FootRotation BIT NOT NULL DEFAULT 0,
    BR_C_HeadShake BIT NOT NULL DEFAULT 0,
    BR_C_FacialTension BIT NOT NULL DEFAULT 0,
    BR_D_VisualDependence BIT NOT NULL DEFAULT 0,
    BR_D_UpperLimbCompensation BIT NOT NULL DEFAULT 0,
    BR_D_TrunkRigidity BIT NOT NULL DEFAULT 0,
    BR_D_SpatialJudgmentPoor BIT NOT NULL DEFAULT 0,
    BR_R_TactileDefense BIT NOT NULL DEFAULT 0,
    BR_R_ProtectiveExtensionAbsent BIT NOT NULL DEFAULT 0,
    BR_R_VisualFixation BIT NOT NULL DEFAULT 0,
    BR_R_AssociatedReaction BIT NOT NULL DEFAULT 0,
    InputSource NVARCHAR(20) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_PostureAssessmentAnswer_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId)
);
GO

CREATE INDEX IX_PostureAssessmentAnswer_EvalId ON dbo.PostureAssessmentAnswer (EvalId);
GO

CREATE TABLE dbo.PostureAssessmentResult
(
    ResultId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PostureAssessmentResult PRIMARY KEY,
    EvalId BIGINT NOT NULL CONSTRAINT UQ_PostureAssessmentResult_EvalId UNIQUE,
    ChildName NVARCHAR(50) NULL,
    AgeYears INT NOT NULL DEFAULT 0,
    ScoreEMT INT NOT NULL DEFAULT 0,
    ScorePE DECIMAL(9,2) NOT NULL DEFAULT 0,
    ScorePS INT NOT NULL DEFAULT 0,
    ScoreSF DECIMAL(9,2) NOT NULL DEFAULT 0,
    ScoreBR INT NOT NULL DEFAULT 0,
    ScoreOM INT NOT NULL DEFAULT 0,
    ScoreBRS_EO INT NULL,
    ScoreBRS_EC INT NULL,
    ScoreBRD INT NULL,
    ScoreBRR INT NULL,
    LevelEMT NVARCHAR(20) NULL,
    LevelPE NVARCHAR(20) NULL,
    LevelPS NVARCHAR(20) NULL,
    LevelSF NVARCHAR(20) NULL,
    LevelBR NVARCHAR(20) NULL,
    LevelOM NVARCHAR(20) NULL,
    LevelBRS_EO NVARCHAR(20) NULL,
    LevelBRS_EC NVARCHAR(20) NULL,
    LevelBRD NVARCHAR(20) NULL,
    LevelBRR NVARCHAR(20) NULL,
    TotalScore DECIMAL(9,2) NOT NULL DEFAULT 0,
    TotalSum DECIMAL(9,2) NOT NULL DEFAULT 0,
    OverallLevel NVARCHAR(20) NULL,
    CompensationFlags NVARCHAR(MAX) NULL,
    Conclusion NVARCHAR(MAX) NULL,
    InterventionAdvice NVARCHAR(MAX) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL,
    CONSTRAINT FK_PostureAssessmentResult_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId)
);
GO

CREATE TABLE dbo.DyspraxiaDimensionTemplate
(
    Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DyspraxiaDimensionTemplate PRIMARY KEY,
    DimensionCode NVARCHAR(20) NOT NULL,
    DimensionName NVARCHAR(50) NOT NULL,
    SortOrder INT NOT NULL DEFAULT 0,
    VersionNo INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 0,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE TABLE dbo.DyspraxiaEvalMethodTemplate
(
    Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DyspraxiaEvalMethodTemplate PRIMARY KEY,
    DimensionCode NVARCHAR(20) NOT NULL,
    AgeGroup NVARCHAR(10) NOT NULL,
    EvalMethod NVARCHAR(1000) NULL,
    VersionNo INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 0,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE TABLE dbo.DyspraxiaScoreRuleTemplate
(
    Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DyspraxiaScoreRuleTemplate PRIMARY KEY,
    DimensionCode NVARCHAR(20) NOT NULL,
    AgeGroup NVARCHAR(10) NOT NULL,
    ScoreValue INT NOT NULL,
    RuleText NVARCHAR(1000) NULL,
    VersionNo INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 0,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL
);
GO

CREATE TABLE dbo.DyspraxiaAssessmentAnswer
(
    AnswerId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DyspraxiaAssessmentAnswer PRIMARY KEY,
    EvalId BIGINT NOT NULL,
    ModuleCode NVARCHAR(20) NOT NULL,
    Score INT NOT NULL,
    Remark NVARCHAR(500) NULL,
    InputSource NVARCHAR(20) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT FK_DyspraxiaAssessmentAnswer_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId)
);
GO

CREATE INDEX IX_DyspraxiaAssessmentAnswer_EvalId ON dbo.DyspraxiaAssessmentAnswer (EvalId);
GO

CREATE TABLE dbo.DyspraxiaAssessmentResult
(
    ResultId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DyspraxiaAssessmentResult PRIMARY KEY,
    EvalId BIGINT NOT NULL CONSTRAINT UQ_DyspraxiaAssessmentResult_EvalId UNIQUE,
    ChildName NVARCHAR(50) NULL,
    AgeGroup NVARCHAR(10) NULL,
    ScoreIdeation INT NOT NULL,
    ScorePlanning INT NOT NULL,
    ScoreExecution INT NOT NULL,
    ScoreSomato INT NOT NULL,
    ScoreBilateral INT NOT NULL,
    TotalScore INT NOT NULL,
    OverallLevel NVARCHAR(20) NULL,
    DisorderTypes NVARCHAR(200) NULL,
    CompositeFlag BIT NOT NULL DEFAULT 0,
    WarningText NVARCHAR(MAX) NULL,
    Conclusion NVARCHAR(MAX) NULL,
    InterventionTemplateVersion NVARCHAR(50) NULL,
    InterventionPlanSnapshot NVARCHAR(MAX) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedAt DATETIME NULL,
    CONSTRAINT FK_DyspraxiaAssessmentResult_Evaluation FOREIGN KEY (EvalId) REFERENCES dbo.Evaluation (EvalId)
);
GO
