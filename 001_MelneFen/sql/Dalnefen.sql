-- The company database (Dalnefen...): the tables and views the code uses, in T-SQL.
-- Exports for the pads (GetTabelas): the printers each machine offers to DocToPrinter, per year
-- (the last 4 characters of the database name).
CREATE TABLE AlbeTorPrinters (
    NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MachineName varchar(128) NULL, Printer varchar(128) NULL, Ano varchar(4) NULL
)
GO
