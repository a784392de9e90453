-- 客户端数据库 ElrerioCE.sdf 和服务器数据库的表结构（SqlCe 类型名）：只有程序的SQL读写的表和列。
-- 替身把 .sdf 当作 SQLite 文件打开：sqlite3 ElrerioCE.sdf < schema.sql。GUID 一律写小写。
CREATE TABLE [Changes] (
    [PKChange] uniqueidentifier NOT NULL,
    [TableName] nvarchar(50),
    [PKObject] uniqueidentifier NOT NULL,
    [ObjectID] int NOT NULL,
    [OperateType] int NOT NULL DEFAULT ((0)),
    [Version] int NOT NULL DEFAULT ((0)),
    [HasFile] bit NOT NULL DEFAULT ((0)),
    [ScopeType] int NOT NULL DEFAULT ((0)),
    [SyncType] int NOT NULL DEFAULT ((0)),
    [SyncTime] bigint NOT NULL,
    [Status] int NOT NULL DEFAULT ((1)),
    [PKUser] uniqueidentifier,
    [PKCompany] uniqueidentifier,
    [PKCity] uniqueidentifier,
    [IsBatch] bit NOT NULL DEFAULT ((0)),
    [BatchParameter] nvarchar(4000),
    CONSTRAINT [PK_PKChange] PRIMARY KEY ([PKChange])
);
CREATE TABLE [ForwardChanges] (
    [PKCompany] uniqueidentifier,
    [TableName] nvarchar(50),
    [PKObject] uniqueidentifier,
    [OperateType] int,
    [UpdateSql] ntext,
    [Precondition] ntext,
    [CreateTime] bigint
);
CREATE TABLE [TableLastUpdateTime] ([ScopeType] int NOT NULL, [PKCity] uniqueidentifier NOT NULL, [LastUpdateTime] bigint NOT NULL);
CREATE TABLE [Companies] ([PKCompany] uniqueidentifier NOT NULL PRIMARY KEY, [PKCity] uniqueidentifier, [CompanyCommunitiesStatus] int NOT NULL DEFAULT ((0)));
CREATE TABLE [Users] ([PKUser] uniqueidentifier NOT NULL PRIMARY KEY, [PKCity] uniqueidentifier, [Email] nvarchar(100), [DeleteStatus] int NOT NULL DEFAULT ((0)), [RegisterTime] datetime);
CREATE TABLE [CompanyUsers] ([PKUser] uniqueidentifier NOT NULL, [PKCompany] uniqueidentifier NOT NULL);
CREATE TABLE [CompanyMachines] ([PKCompanyMachine] uniqueidentifier NOT NULL PRIMARY KEY, [PKCompany] uniqueidentifier NOT NULL);
CREATE TABLE [Districts] ([PKDistrict] uniqueidentifier NOT NULL PRIMARY KEY, [DistrictID] int, [PKCity] uniqueidentifier, [District] nvarchar(50), [IsChecked] bit, [PKUser] uniqueidentifier);
CREATE TABLE [Blocks] ([PKBlock] uniqueidentifier NOT NULL PRIMARY KEY, [BlockID] int, [PKDistrict] uniqueidentifier, [Block] nvarchar(50), [IsChecked] bit, [PKUser] uniqueidentifier, [BlockPinyin] nvarchar(200), [BlockPinyinAbbr] nvarchar(50));
CREATE TABLE [Communities] ([PKCommunity] uniqueidentifier NOT NULL PRIMARY KEY, [CommunityID] int, [Community] nvarchar(100), [PKUser] uniqueidentifier, [PKBlock] uniqueidentifier, [IsChecked] bit, [Address] nvarchar(200), [CommunityPinyin] nvarchar(400), [CommunityPinyinAbbr] nvarchar(100));
CREATE TABLE [CompanyBlocks] ([PKCompanyBlock] uniqueidentifier NOT NULL PRIMARY KEY, [PKDistrict] uniqueidentifier);
CREATE TABLE [CompanyCommunities] ([PKCompanyCommunity] uniqueidentifier NOT NULL PRIMARY KEY, [PKCompany] uniqueidentifier, [PKCompanyBlock] uniqueidentifier, [PKCommunity] uniqueidentifier, [Name] nvarchar(100), [DeleteStatus] int NOT NULL DEFAULT ((0)));
CREATE TABLE [Houses] ([PKHouse] uniqueidentifier NOT NULL PRIMARY KEY, [PKDistrict] uniqueidentifier, [PKBlock] uniqueidentifier, [PKCommunity] uniqueidentifier);
CREATE TABLE [HouseCompanyCommunities] ([PKHouseCompanyCommunity] uniqueidentifier NOT NULL PRIMARY KEY, [PKHouse] uniqueidentifier, [PKCompanyCommunity] uniqueidentifier);
CREATE TABLE [HouseImages] ([PKHouseImage] uniqueidentifier NOT NULL PRIMARY KEY, [PKHouse] uniqueidentifier);
CREATE TABLE [HouseDealSecond] ([PKHouseDealSecond] uniqueidentifier NOT NULL PRIMARY KEY, [PKHouse] uniqueidentifier, [PKUser] uniqueidentifier, [PKCompany] uniqueidentifier, [Description] ntext, [LastTrackingTime] bigint, [DeleteStatus] int NOT NULL DEFAULT ((0)));
CREATE TABLE [HouseDealRent] ([PKHouseDealRent] uniqueidentifier NOT NULL PRIMARY KEY, [PKHouse] uniqueidentifier, [PKUser] uniqueidentifier, [PKCompany] uniqueidentifier, [Description] ntext, [LastTrackingTime] bigint, [DeleteStatus] int NOT NULL DEFAULT ((0)));
CREATE TABLE [HouseDealNew] ([PKHouseDealNew] uniqueidentifier NOT NULL PRIMARY KEY, [PKHouse] uniqueidentifier, [PKCompany] uniqueidentifier, [Description] ntext);
CREATE TABLE [HouseDemandSecond] ([PKHouseDemandSecond] uniqueidentifier NOT NULL PRIMARY KEY, [Description] ntext);
CREATE TABLE [HouseDemandRent] ([PKHouseDemandRent] uniqueidentifier NOT NULL PRIMARY KEY, [Description] ntext);
CREATE TABLE [HouseDemandNew] ([PKHouseDemandNew] uniqueidentifier NOT NULL PRIMARY KEY, [Description] ntext);
CREATE TABLE [BusinessTracking] ([PKBusinessTracking] uniqueidentifier NOT NULL PRIMARY KEY, [PKObject] uniqueidentifier, [TrackingType] int, [Description] ntext, [OperateTime] datetime);
CREATE TABLE [ApplicationLogs] ([PKApplicationLog] uniqueidentifier NOT NULL PRIMARY KEY, [PKBusiness] uniqueidentifier, [Description] ntext, [OperateTime] datetime);
CREATE TABLE [ElrerioReminderUsers] ([PKElrerioReminderUser] uniqueidentifier NOT NULL PRIMARY KEY, [PKElrerioReminder] uniqueidentifier, [PKUser] uniqueidentifier);
