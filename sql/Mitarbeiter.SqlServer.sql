IF OBJECT_ID(N'dbo.Mitarbeiter', N'U') IS NULL
    CREATE TABLE dbo.Mitarbeiter (
        Id INT NOT NULL CONSTRAINT PK_Mitarbeiter PRIMARY KEY,
        Name NVARCHAR(160) NULL
    );
