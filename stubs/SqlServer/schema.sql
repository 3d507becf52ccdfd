-- Stand-in for SQL Server: the site's tables, as its database holds them before the purge tool first runs.
-- Run on SQLite when the stand-in creates a new database file.
CREATE TABLE Portal (PortalId UNIQUEIDENTIFIER PRIMARY KEY, Name NVARCHAR(100));
CREATE TABLE Configuration ([Key] NVARCHAR(100), Value NVARCHAR(1000), PortalId UNIQUEIDENTIFIER);
CREATE TABLE OrderDetailStatus (OrderDetailStatusId UNIQUEIDENTIFIER PRIMARY KEY, PortalId UNIQUEIDENTIFIER, Name NVARCHAR(100),
    Complete BIT NOT NULL DEFAULT 0, Archived BIT NOT NULL DEFAULT 0, Deleted BIT NOT NULL DEFAULT 0);
CREATE TABLE [Order] (OrderId UNIQUEIDENTIFIER PRIMARY KEY, PortalId UNIQUEIDENTIFIER, OrderDate DATETIME);
CREATE TABLE OrderDetail (OrderDetailId UNIQUEIDENTIFIER PRIMARY KEY, OrderId UNIQUEIDENTIFIER, DocumentId UNIQUEIDENTIFIER,
    OrderDetailStatusId UNIQUEIDENTIFIER, ProductXml NVARCHAR, Jdf NVARCHAR);
CREATE TABLE Document (DocumentId UNIQUEIDENTIFIER PRIMARY KEY, LibraryId UNIQUEIDENTIFIER, Name NVARCHAR(255), CreatedDate DATETIME);
CREATE TABLE RoleLibrary (RoleId UNIQUEIDENTIFIER, LibraryId UNIQUEIDENTIFIER);
CREATE TABLE BasketItem (BasketItemId UNIQUEIDENTIFIER PRIMARY KEY, DocumentId UNIQUEIDENTIFIER);
CREATE TABLE PriceQuote (PriceQuoteId UNIQUEIDENTIFIER PRIMARY KEY, OrderDetailId UNIQUEIDENTIFIER);
CREATE TABLE JobTicketTracking (TrackingId UNIQUEIDENTIFIER PRIMARY KEY, OrderId UNIQUEIDENTIFIER, OrderDetailId UNIQUEIDENTIFIER);
CREATE TABLE DocumentFrontCoverTracking (TrackingId UNIQUEIDENTIFIER);
CREATE TABLE DocumentBackCoverTracking (TrackingId UNIQUEIDENTIFIER);
CREATE TABLE DocumentBodyTracking (TrackingId UNIQUEIDENTIFIER);
CREATE TABLE CurrentTrackedOrderDetails (OrderId UNIQUEIDENTIFIER, OrderDetailId UNIQUEIDENTIFIER);
CREATE TABLE OrderStatusTracking (OrderStatusTrackingId UNIQUEIDENTIFIER PRIMARY KEY, OrderDetailId UNIQUEIDENTIFIER);
CREATE TABLE OrderPriceTracking (OrderPriceId UNIQUEIDENTIFIER PRIMARY KEY, OrderId UNIQUEIDENTIFIER);
CREATE TABLE OrderItemPriceTracking (OrderItemPriceId UNIQUEIDENTIFIER PRIMARY KEY, OrderPriceId UNIQUEIDENTIFIER, OrderDetailId UNIQUEIDENTIFIER);
CREATE TABLE OrderAdditionalPriceTracking (OrderAdditionalPriceId UNIQUEIDENTIFIER PRIMARY KEY, OrderPriceId UNIQUEIDENTIFIER);
CREATE TABLE PrintedTracking (PrintedId UNIQUEIDENTIFIER PRIMARY KEY, OrderDetailId UNIQUEIDENTIFIER, OrderId UNIQUEIDENTIFIER,
    DatePrinted DATETIME, ProductName NVARCHAR(255), DocumentName NVARCHAR(255), RequestedCopies INT, DateRequired DATETIME,
    Priority NVARCHAR(50), DeliveryMethod NVARCHAR(100), AccountCode NVARCHAR(100), Price DECIMAL(18, 2), PrinterName NVARCHAR(100),
    PrinterType NVARCHAR(50), TotalPages INT, PrintedPages INT, PrintedCopies INT, Collated BIT, Scaling NVARCHAR(50),
    Binding NVARCHAR(100), Folding NVARCHAR(100), HolePunchin NVARCHAR(100), Stapling NVARCHAR(100),
    CustomDocumentOption1 NVARCHAR(255), CustomDocumentOption2 NVARCHAR(255), CustomDocumentOption3 NVARCHAR(255),
    CustomDocumentOption4 NVARCHAR(255), CustomDocumentOption5 NVARCHAR(255), CustomDocumentOption6 NVARCHAR(255),
    BodyPaperName NVARCHAR(100), BodyPaperType NVARCHAR(100), BodyPaperSize NVARCHAR(100), BodyPaperColour NVARCHAR(100),
    BodyPaperWeight NVARCHAR(50), BodyPrePunchedHoles BIT, BodyPrintedSides INT, BodyNumUp INT, BodyLaminated BIT,
    FrontCoverPaperName NVARCHAR(100), FrontCoverPaperType NVARCHAR(100), FrontCoverPaperSize NVARCHAR(100),
    FrontCoverPaperColour NVARCHAR(100), FrontCoverPaperWeight NVARCHAR(50), FrontCoverPrePunchedHoles BIT,
    FrontCoverPrintedSides INT, FrontCoverNumUp INT, FrontCoverLaminated BIT, BackCoverPaperName NVARCHAR(100),
    BackCoverPaperType NVARCHAR(100), BackCoverPaperSize NVARCHAR(100), BackCoverPaperColour NVARCHAR(100),
    BackCoverPaperWeight NVARCHAR(50), BackCoverPrePunchedHoles BIT, BackCoverPrintedSides INT, BackCoverNumUp INT,
    BackCoverLaminated BIT, Username NVARCHAR(100), NamePrefix NVARCHAR(20), FirstName NVARCHAR(100), FamilyName NVARCHAR(100),
    EmailAddress NVARCHAR(255), PhoneNumber NVARCHAR(50), OrganisationName NVARCHAR(255), Street NVARCHAR(255), City NVARCHAR(100),
    Region NVARCHAR(100), PostCode NVARCHAR(20), CustomDelivery1 NVARCHAR(255), CustomDelivery2 NVARCHAR(255),
    CustomDelivery3 NVARCHAR(255), CustomDelivery4 NVARCHAR(255), CustomDelivery5 NVARCHAR(255), AccountCodeName NVARCHAR(100),
    AccountCodeDescription NVARCHAR(255), RoleNames NVARCHAR(1000), RoleDescriptions NVARCHAR(1000), PrinterPdl NVARCHAR(50),
    PortalId UNIQUEIDENTIFIER, PortalName NVARCHAR(100), BodySheets INT, FrontCoverSheets INT, BackCoverSheets INT, PrintedSides INT,
    FrontCoverPrinterType NVARCHAR(50), BackCoverPrinterType NVARCHAR(50));
-- PrintedArchive holds PrintedTracking's columns in the same order, less the two printer types that the tool adds.
CREATE TABLE PrintedArchive AS SELECT * FROM PrintedTracking WHERE 0;
ALTER TABLE PrintedArchive DROP COLUMN FrontCoverPrinterType;
ALTER TABLE PrintedArchive DROP COLUMN BackCoverPrinterType;
