-- Restores backup {3} as database {2}, its files placed beside those of database {4}, installs the
-- CLR assemblies PointerAssistant ({0}) and SMTPSender ({1}) with their SQL objects, and gives
-- login {5} (password {6}) access to {2}. The updater runs each GO-separated batch in turn.
USE [master]
GO
EXEC sp_configure 'clr enabled', 1
RECONFIGURE
GO
DECLARE @NewName sysname = N'{2}', @Backup nvarchar(4000) = N'{3}', @OldName sysname = N'{4}'
DECLARE @Folder nvarchar(4000), @Move nvarchar(max), @Sql nvarchar(max)
DECLARE @Files TABLE (LogicalName nvarchar(128), PhysicalName nvarchar(260), [Type] char(1), FileGroupName nvarchar(128), Size numeric(20,0), MaxSize numeric(20,0), FileId bigint, CreateLSN numeric(25,0), DropLSN numeric(25,0), UniqueId uniqueidentifier, ReadOnlyLSN numeric(25,0), ReadWriteLSN numeric(25,0), BackupSizeInBytes bigint, SourceBlockSize int, FileGroupId int, LogGroupGUID uniqueidentifier, DifferentialBaseLSN numeric(25,0), DifferentialBaseGUID uniqueidentifier, IsReadOnly bit, IsPresent bit, TDEThumbprint varbinary(32), SnapshotUrl nvarchar(360))
INSERT INTO @Files EXEC sp_executesql N'RESTORE FILELISTONLY FROM DISK = @Backup', N'@Backup nvarchar(4000)', @Backup
SELECT TOP 1 @Folder = LEFT(physical_name, LEN(physical_name) - CHARINDEX(N'\', REVERSE(physical_name)) + 1)
	FROM sys.master_files WHERE database_id = DB_ID(@OldName) AND type = 0 ORDER BY file_id
SELECT @Move = ISNULL(@Move + N', ', N'') + N'MOVE N''' + REPLACE(LogicalName, N'''', N'''''') + N''' TO N'''
	+ REPLACE(@Folder + @NewName + N'_' + CAST(FileId AS nvarchar(20)) + CASE WHEN [Type] = 'L' THEN N'.ldf' ELSE N'.mdf' END, N'''', N'''''') + N''''
	FROM @Files
SET @Sql = N'RESTORE DATABASE ' + QUOTENAME(@NewName) + N' FROM DISK = @Backup WITH ' + @Move
EXEC sp_executesql @Sql, N'@Backup nvarchar(4000)', @Backup
GO
ALTER DATABASE [{2}] SET TRUSTWORTHY ON
GO
USE [{2}]
GO
IF OBJECT_ID(N'dbo.GetPointer') IS NOT NULL DROP FUNCTION dbo.GetPointer
IF OBJECT_ID(N'dbo.GetTypeID') IS NOT NULL DROP FUNCTION dbo.GetTypeID
IF OBJECT_ID(N'dbo.GetInstanceID') IS NOT NULL DROP FUNCTION dbo.GetInstanceID
IF OBJECT_ID(N'dbo.SendMail') IS NOT NULL DROP PROCEDURE dbo.SendMail
IF EXISTS (SELECT * FROM sys.assemblies WHERE name = N'PointerAssistant') DROP ASSEMBLY PointerAssistant
IF EXISTS (SELECT * FROM sys.assemblies WHERE name = N'SMTPSender') DROP ASSEMBLY SMTPSender
GO
CREATE ASSEMBLY PointerAssistant FROM {0} WITH PERMISSION_SET = SAFE
GO
CREATE ASSEMBLY SMTPSender FROM {1} WITH PERMISSION_SET = EXTERNAL_ACCESS
GO
CREATE FUNCTION dbo.GetPointer(@typeId int, @instanceId int) RETURNS bigint
AS EXTERNAL NAME PointerAssistant.PointerAssistant.GetPointer
GO
CREATE FUNCTION dbo.GetTypeID(@pointer bigint) RETURNS int
AS EXTERNAL NAME PointerAssistant.PointerAssistant.GetTypeID
GO
CREATE FUNCTION dbo.GetInstanceID(@pointer bigint) RETURNS int
AS EXTERNAL NAME PointerAssistant.PointerAssistant.GetInstanceID
GO
CREATE PROCEDURE dbo.SendMail @MailPTR bigint, @User nvarchar(4000), @Pwd nvarchar(4000), @error nvarchar(4000) OUTPUT
AS EXTERNAL NAME SMTPSender.SMTPSender.SendMail
GO
DECLARE @Login sysname = N'{5}', @Password sysname = N'{6}', @Sql nvarchar(max)
IF @Login <> N''
BEGIN
	IF SUSER_ID(@Login) IS NULL
	BEGIN
		SET @Sql = N'CREATE LOGIN ' + QUOTENAME(@Login) + N' WITH PASSWORD = ' + QUOTENAME(@Password, N'''') + N', CHECK_POLICY = OFF'
		EXEC (@Sql)
	END
	IF USER_ID(@Login) IS NULL
		SET @Sql = N'CREATE USER ' + QUOTENAME(@Login) + N' FOR LOGIN ' + QUOTENAME(@Login)
	ELSE
		SET @Sql = N'ALTER USER ' + QUOTENAME(@Login) + N' WITH LOGIN = ' + QUOTENAME(@Login)
	EXEC (@Sql)
	EXEC sp_addrolemember N'db_owner', @Login
END
