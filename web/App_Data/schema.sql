-- Schema of a company database (every table the program reads or writes).
-- Application start creates the database when it is missing (WebSite.Sql.IsDatabaseExist,
-- CreateDatabase) and runs this script through WebSite.Sql.ExecuteFile, which splits it on GO lines.
-- Columns that the code never writes but reads back carry the defaults it relies on.

CREATE TABLE [order] (
  Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  DateCreated datetime NOT NULL,
  IdCustomer int NULL,
  IdPOS int NOT NULL,
  IdStore int NOT NULL,
  IdStoreTransferTo int NULL,
  IdCommit uniqueidentifier NULL,
  Amount money NOT NULL,
  Type int NOT NULL,
  Note nvarchar(500) NULL,
  TaxCode char(1) NOT NULL,
  ShippingCost money NULL,
  ShippingTracking nvarchar(50) NULL,
  PreparationFee money NULL,
  GlobalDiscount money NULL,
  AmountPayWithPoints money NULL,
  DeliveryOption int NULL,
  Employee nvarchar(250) NULL,
  BilledBy nvarchar(50) NULL,
  StampsBalanceBefore int NULL,
  Stamps int NULL,
  StampsUsed int NULL,
  CostTotal money NULL,
  IdReferrer int NULL,
  ShipSticker bit NULL,
  IdInternetOrder int NULL,
  CreditNoteBefore money NULL,
  CashierName nvarchar(50) NULL,
  Ext nvarchar(max) NULL,
  Tax1 money NULL,
  Tax2 money NULL,
  Payments varchar(max) NULL,
  IsWeb bit NULL,
  Referral nvarchar(100) NULL,
  IsRestockFromATransfer bit NOT NULL DEFAULT 0
)
GO
CREATE UNIQUE INDEX IX_IdCommit ON [order] (IdCommit)
GO
CREATE INDEX IX_order_DateCreated ON [order] (DateCreated)
GO

CREATE TABLE orderline (
  Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
  IdOrder int NOT NULL,
  IdProduct int NOT NULL,
  ProductCode varchar(50) NULL,
  [Desc] varchar(200) NULL,
  Qty decimal(18,4) NOT NULL,
  UnitPrice money NOT NULL,
  TaxCode char(1) NOT NULL,
  Tax1 money NOT NULL,
  Tax2 money NOT NULL,
  Discount money NOT NULL,
  InvBefore decimal(18,4) NULL,
  Promo nvarchar(100) NULL,
  SubTotal decimal(18,4) NULL,
  IdPromotion int NULL,
  PointMultiplier int NULL,
  Employee nvarchar(50) NULL,
  Cost money NULL
)
GO
CREATE INDEX IX_orderline_IdOrder ON orderline (IdOrder)
GO

-- Blob stores (Oblelor.Database.SqlServer.SqlServerBaseAccess): id + protobuf data, plus the
-- columns some stores keep beside the blob.
CREATE TABLE Products (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  data varbinary(max) NULL,
  idBrand int NULL,
  code nvarchar(100) NULL
)
GO
CREATE INDEX IX_Products_code ON Products (code)
GO
CREATE TABLE Category (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  data varbinary(max) NULL,
  type int NULL,
  idParent int NULL,
  Name nvarchar(255) NULL,
  Email varchar(100) NULL
)
GO
CREATE TABLE attributs (id int IDENTITY(1,1) NOT NULL PRIMARY KEY, data varbinary(max) NULL)
GO
CREATE TABLE Store (id int IDENTITY(1,1) NOT NULL PRIMARY KEY, data varbinary(max) NULL)
GO
CREATE TABLE Groups (id int IDENTITY(1,1) NOT NULL PRIMARY KEY, data varbinary(max) NULL)
GO
CREATE TABLE EmployeeOnline (id int IDENTITY(1,1) NOT NULL PRIMARY KEY, data varbinary(max) NULL)
GO
CREATE TABLE employees (id int IDENTITY(1,1) NOT NULL PRIMARY KEY, data varbinary(max) NULL, Name nvarchar(100) NULL)
GO
CREATE TABLE punchs (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  data varbinary(max) NULL,
  idEmployee int NULL,
  date date NULL,
  idStore int NULL
)
GO
CREATE TABLE QuickSelectPages (id int IDENTITY(1,1) NOT NULL PRIMARY KEY, data varbinary(max) NULL)
GO
CREATE TABLE stickers (id int IDENTITY(1,1) NOT NULL PRIMARY KEY, data varbinary(max) NULL, Name nvarchar(50) NULL)
GO
CREATE TABLE Specifications (id int IDENTITY(1,1) NOT NULL PRIMARY KEY, data varbinary(max) NULL)
GO
CREATE TABLE customer (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  data varbinary(max) NULL,
  email nvarchar(255) NULL,
  name nvarchar(255) NULL,
  points int NOT NULL DEFAULT 0,
  wishlistcode nvarchar(50) NULL,
  DateModified datetime NULL,
  PasswordReset uniqueidentifier NULL
)
GO
CREATE INDEX IX_customer_email ON customer (email)
GO

CREATE TABLE computers (
  Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  ComputerName nvarchar(100) NULL,
  FingerPrint nvarchar(255) NULL,
  LastIp nvarchar(50) NULL,
  Pos nvarchar(100) NULL,
  IdStore int NULL,
  IdPos int NULL,
  [Version] nvarchar(50) NULL,
  Authorized bit NOT NULL DEFAULT 0,
  DateCreated datetime NOT NULL DEFAULT getdate(),
  DateLastUpdate datetime NULL
)
GO

CREATE TABLE queue (
  Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
  date datetime NOT NULL,
  name nvarchar(50) NOT NULL,
  data nvarchar(max) NULL
)
GO

CREATE TABLE Settings (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  [key] nvarchar(50) NOT NULL,
  [value] nvarchar(max) NOT NULL
)
GO
CREATE INDEX IX_Settings_key ON Settings ([key])
GO

CREATE TABLE Campaigns (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  data varbinary(max) NULL,
  Name nvarchar(100) NULL,
  CommunicationType int NULL,
  Date date NULL
)
GO
CREATE TABLE campaignRecipients (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  email varchar(255) NOT NULL,
  name nvarchar(255) NULL,
  iduser int NULL,
  idCampaign int NULL,
  IdUnique uniqueidentifier NULL,
  data varbinary(max) NULL
)
GO

CREATE TABLE images (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  md5 char(32) NULL,
  type int NULL,
  sync bit NOT NULL DEFAULT 0
)
GO
CREATE INDEX IX_images_md5 ON images (md5)
GO

CREATE TABLE Gift (
  Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Number varchar(50) NOT NULL,
  Date datetime NOT NULL DEFAULT getdate(),
  UserID int NULL,
  IdPOS int NOT NULL,
  Amount money NOT NULL,
  ValidFrom datetime NULL,
  ValidTo datetime NULL,
  IdTransaction int NULL,
  [From] nvarchar(100) NULL,
  [To] nvarchar(100) NULL,
  Message nvarchar(1000) NULL
)
GO

CREATE TABLE POS (
  ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  IdStore int NOT NULL,
  Name varchar(100) NOT NULL
)
GO

CREATE TABLE credit (
  Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  IdCustomer int NOT NULL,
  IdTransaction int NULL,
  Employee nvarchar(50) NULL,
  Amount money NOT NULL,
  Date datetime NOT NULL DEFAULT getutcdate()
)
GO

-- One row per broadcast change (WebSite.DatabaseUpdate.UpdateInsert); tills read them back in id
-- order (Pos.Shared.UpdateController).
CREATE TABLE updates (
  Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
  ObjId int NOT NULL,
  ObjType int NOT NULL
)
GO

-- Archive of deleted objects (WebSite.Deleted -> IDatabase.DeleteObject), the object as JSON.
CREATE TABLE DeletedObjects (
  IdDeleted int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  ObjId int NOT NULL,
  ObjType int NOT NULL,
  Data nvarchar(max) NULL,
  Date datetime NOT NULL
)
GO

CREATE TABLE messages (id int IDENTITY(1,1) NOT NULL PRIMARY KEY, data varbinary(max) NULL)
GO
CREATE TABLE ProductFamilies (Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, data varbinary(max) NULL)
GO
CREATE TABLE referrers (
  Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  code nvarchar(100) NULL,
  name nvarchar(255) NULL,
  DateSince datetime NOT NULL DEFAULT getdate()
)
GO
CREATE TABLE WishList (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  idCustomer int NOT NULL,
  idProduct int NOT NULL,
  DateAdded datetime NOT NULL DEFAULT getutcdate(),
  DatePurchased datetime NULL,
  idTransaction int NULL
)
GO
CREATE TABLE tax (
  Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  TaxCode char(1) NULL,
  Data nvarchar(max) NULL
)
GO
CREATE TABLE SupplierOrders (
  Id int NOT NULL PRIMARY KEY,
  Status int NULL,
  IdStore int NULL,
  Data varbinary(max) NULL
)
GO
CREATE TABLE SalesStats (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  date date NULL,
  data varbinary(max) NULL
)
GO
CREATE TABLE CashierCounts (
  Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  IdPos int NULL,
  Name nvarchar(100) NULL,
  IdStore int NULL,
  Date datetime NULL,
  total money NULL,
  Data varbinary(max) NULL,
  IsOtherPaymentsReconcile bit NOT NULL DEFAULT 0,
  IsCashReconcile bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE Promotions (id int IDENTITY(1,1) NOT NULL PRIMARY KEY, data varbinary(max) NULL)
GO
CREATE TABLE InternetOrder (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Data varbinary(max) NULL,
  datecreated datetime NOT NULL DEFAULT getdate(),
  IdCustomer int NULL,
  Status int NULL,
  SourceWeb bit NULL,
  Total decimal(18,4) NULL,
  DateModified datetime NULL,
  IdReferrer int NULL,
  DateClientSent datetime NULL,
  guid uniqueidentifier NULL
)
GO
CREATE INDEX IX_InternetOrder_DateModified_Status ON InternetOrder (DateModified, Status)
GO
CREATE TABLE communications (id int NOT NULL PRIMARY KEY, data varbinary(max) NULL)
GO
CREATE TABLE Counters (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  title nvarchar(255) NULL,
  data nvarchar(max) NULL
)
GO
CREATE TABLE CounterValues (
  id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
  idCounter int NOT NULL,
  date datetime NULL,
  value decimal(18,4) NULL
)
GO
CREATE TABLE Redirections (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  prefix nvarchar(255) NOT NULL,
  redirect nvarchar(1000) NOT NULL
)
GO
CREATE TABLE GenericPages (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  path varchar(max) NULL,
  data varbinary(max) NULL
)
GO
CREATE TABLE Portfolio (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  title nvarchar(100) NULL,
  data varbinary(max) NULL
)
GO
CREATE TABLE ReferrerActions (
  Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  IdReferrer int NULL,
  IP varchar(50) NULL,
  ClientHash int NULL,
  Action int NULL,
  Url varchar(2000) NULL,
  IdProduct int NULL,
  Date datetime NOT NULL DEFAULT getdate()
)
GO
CREATE TABLE Reports (
  id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  date date NULL,
  scope int NULL,
  data varbinary(max) NULL
)
GO
CREATE TABLE transferRequests (
  ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  IdProduct int NULL,
  data varbinary(max) NULL
)
GO
