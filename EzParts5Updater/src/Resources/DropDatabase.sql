-- Drops database {0}, closing its open connections first.
USE [master]
GO
ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE
GO
DROP DATABASE [{0}]
