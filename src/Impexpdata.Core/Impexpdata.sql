-- The Impexpdata database: run it once in an empty database named Impexpdata.
CREATE TABLE Codes
(
    Id int NOT NULL PRIMARY KEY,
    Name nvarchar(100) NOT NULL
)
GO

-- Code holds the CSV file's code Id unchecked: export marks one that Codes does not name.
CREATE TABLE Customers
(
    Id int NOT NULL PRIMARY KEY,
    Name nvarchar(4000) NOT NULL,
    Notes nvarchar(4000) NULL,
    Code int NULL,
    DateImported datetime NULL,
    DateExported datetime NULL
)
GO

CREATE PROCEDURE Customers_LoadById @Id int
AS
    SELECT Id, Name, Notes, Code, DateImported, DateExported FROM Customers WHERE Id = @Id
GO

CREATE PROCEDURE Customers_Save @Id int, @Name nvarchar(4000), @Notes nvarchar(4000) = NULL, @CodeId int = NULL,
    @DateImported datetime, @NewItemID int OUTPUT
AS
    INSERT INTO Customers (Id, Name, Notes, Code, DateImported) VALUES (@Id, @Name, @Notes, @CodeId, @DateImported)
    SET @NewItemID = @Id
GO

CREATE PROCEDURE Customers_GetList
AS
    SELECT c.Id, c.Name, c.Notes, c.Code, c.DateImported, c.DateExported, k.Name AS CodeName
    FROM Customers c LEFT JOIN Codes k ON k.Id = c.Code
    ORDER BY c.Id
GO

CREATE PROCEDURE Customers_UpdateExportDate @CustomerId int, @DateExported datetime
AS
    UPDATE Customers SET DateExported = @DateExported WHERE Id = @CustomerId
GO
