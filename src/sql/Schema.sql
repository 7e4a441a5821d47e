-- The task table of TaskEngine and the status merge function that it calls.
-- On a real SQL Server the project's assembly is registered before this runs:
--   CREATE ASSEMBLY [CmnWebAppExt] FROM '<folder>\CmnWebAppExt.dll' WITH PERMISSION_SET = SAFE;

CREATE TABLE [dbo].[_WebApp_BackgroundTask]
(
    TaskID                  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MethodName              NVARCHAR(MAX) NULL,             -- NULL marks the management row
    Status                  INT NOT NULL,
    ThreadGuid              UNIQUEIDENTIFIER NULL,
    WatchdogTimeoutSeconds  INT NOT NULL,
    InitiationTime          DATETIME NOT NULL,
    LastActiveTime          DATETIME NOT NULL,
    StartTime               DATETIME NULL,
    EndTime                 DATETIME NULL,
    ErrorMsg                NVARCHAR(MAX) NULL,
    ErrorDetail             NVARCHAR(MAX) NULL,
    UserSettingsStr         NVARCHAR(MAX) NULL,
    UserStatusStr           NVARCHAR(MAX) NULL
);
GO

CREATE FUNCTION [dbo].[_pdbfunc_WebAppProcs_MergeUpdateXML](@oldXml XML, @newXml XML, @bRecursive BIT)
RETURNS XML
AS EXTERNAL NAME [CmnWebAppExt].[CmnWebAppExt.WebAppProcs].[MergeUpdateXML];
GO
