-- Schema of the admin database OblelorAdmin (WebSite.Sql.ExecuteFile splits it on GO lines):
-- one row per company database, with the folder of its images (AdminApiCategoryCopy).
CREATE TABLE companies (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  [database] nvarchar(128) NOT NULL,
  folder nvarchar(260) NULL
)
GO
