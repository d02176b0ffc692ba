-- Data of the SQL Server stand-in (Program.cs): its log-on, its databases and their stored
-- procedures. The stand-in understands only CREATE LOGIN, CREATE DATABASE, USE and
-- CREATE PROCEDURE; from each procedure's parameter list it fills the catalog that elbeRen reads.

CREATE LOGIN elbe WITH PASSWORD = 'elbe-2024';
GO
CREATE DATABASE Kunder;
GO
CREATE DATABASE Lager;
GO

USE Kunder;
GO
CREATE PROCEDURE dbo.spKundHamta
    @KundId int,
    @Namn nvarchar(50) OUTPUT
AS
    SET NOCOUNT ON;
    SELECT @Namn = N'';
GO
CREATE PROCEDURE dbo.spKundSpara
    @KundId int,
    @Namn nvarchar(50),
    @Land nchar(2) = N'SE',
    @Rabatt decimal(5, 2),
    @Aktiv bit,
    @Kredit float
AS
    SET NOCOUNT ON;
    RETURN 0;
GO
CREATE PROCEDURE dbo.dt_verstamp
    @Version int OUTPUT
AS
    SELECT @Version = 7;
GO

USE Lager;
GO
CREATE PROCEDURE dbo.spArtikelLista
    @Kategori nvarchar(30)
AS
    SET NOCOUNT ON;
    RETURN 0;
GO
CREATE PROCEDURE dbo.spLagerSaldo
    @ArtikelNr nchar(10),
    @Saldo int OUTPUT
AS
    SELECT @Saldo = 0;
GO
