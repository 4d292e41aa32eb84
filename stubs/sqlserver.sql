-- The databases that the SQL Server stand-in serves (see README), made afresh by stubs/start in one
-- PostgreSQL database, a schema a catalog. store: the catalog of the job's Store and Dw connections;
-- hq: the same source tables with other rows; main: empty. The procedures are plain stand-ins.
CREATE SCHEMA store;
CREATE SCHEMA hq;
CREATE SCHEMA main;
SET search_path = store;

-- The source tables that DwLoad's queries read: a plain shape where a query takes all columns.
DO $$
DECLARE t text;
BEGIN
  FOREACH t IN ARRAY '{AllowanceBatchDetail, AllowanceBatchHeader, BatchDescriptionMaster, Brand, CategoryClass,
    CostAdjustmentTypeMaster, DefaultMarkup, Department, MultistoreSupplier, Product, ProductBatchDetail, ProductBatchStore,
    ProductBatchType, ProductCostAdjustment, ProductMarkup, ProductSign, ProductStatus, ProductXref, SupplierProduct,
    ProductStore, Register4680, MajorDepartment, ProductType}'::text[] LOOP
    EXECUTE format('CREATE TABLE %s (%sId int, Description varchar, Amount numeric(9,2), LastChangeTime timestamp)', t, t);
  END LOOP;
END $$;
CREATE TABLE ProductBatchHeader (BatchId int, StoreId int, ProductBatchTypeId int, StartDate timestamp, EndDate timestamp,
  Description varchar, Sent boolean, DateSent timestamp, ShowInProcessItemUpdates boolean, IsReadOnly boolean,
  DateSentToRCP timestamp, ReleasedTime timestamp, CreateTime timestamp, LastChangeTime timestamp, AutoApplyOnTime timestamp,
  AutoApplyOnSentTime timestamp, AutoApplyOffTime timestamp, AutoApplyOffSentTime timestamp, RowVersion int);
CREATE TABLE ProductPrice (ProductId int, StoreId int, PriceType char(1), Price numeric(9,2), StartDate timestamp);
CREATE TABLE Supplier (SupplierId int, SupplierName varchar, SupplierAddress1 varchar, SupplierAddress2 varchar,
  SupplierCity varchar, SupplierState varchar, SupplierZip varchar, SupplierPhone varchar, SupplierFax varchar,
  SupplierModem varchar, SupplierContact varchar, OrderSendProgram varchar, SupplierPhone2 varchar, SupplierPhone3 varchar,
  IsActive boolean, IsHighRisk boolean, IsTotalsOnly boolean, IsAutoReconcile boolean, IsApExport boolean, IsDsd boolean,
  Notes varchar, TotalsOnlyMarkupAmount numeric(9,2), IsAuthorizedForReceiving boolean, IsAuthorizedForOrdering boolean,
  InvoiceToleranceValue numeric(9,2), InvoiceTolerancePercent numeric(9,2), InvoiceToleranceType int, DunsId varchar,
  SupplierShortName varchar, AllowAdjustCostDuringReceiving boolean, AllowAdjustCostDuringReconciliation boolean,
  LastChangeTime timestamp);

-- Each source table gets its twin in hq and a raw_ staging table in store, and a few rows made from its
-- column types: 1 to 3 in store, 101 to 103 in hq.
DO $$
DECLARE t text; cols text;
BEGIN
  FOREACH t IN ARRAY (SELECT array_agg(table_name) FROM information_schema.tables WHERE table_schema = 'store') LOOP
    SELECT string_agg(CASE data_type WHEN 'integer' THEN 'i' WHEN 'numeric' THEN 'i * 1.25' WHEN 'boolean' THEN 'i % 2 = 0'
      WHEN 'character' THEN 'substr(''NS'', i % 2 + 1, 1)' WHEN 'character varying' THEN format('%L || i', column_name || ' ')
      ELSE '''2026-01-01''::timestamp + nullif(i % 100, 2) * interval ''1 day''' END, ', ' ORDER BY ordinal_position)
      INTO cols FROM information_schema.columns WHERE table_schema = 'store' AND table_name = t;
    EXECUTE format('CREATE TABLE hq.%1$I (LIKE %1$I); CREATE TABLE raw_%1$s (LIKE %1$I);
      INSERT INTO %1$I SELECT %2$s FROM generate_series(1, 3) i;
      INSERT INTO hq.%1$I SELECT %2$s FROM generate_series(101, 103) i', t, cols);
  END LOOP;
END $$;
ALTER TABLE raw_ProductPrice RENAME TO raw_ProductPriceCurrent;
CREATE TABLE raw_ProductPriceNormal (LIKE raw_ProductPriceCurrent);
-- these two take the explicit column lists of their queries, without the source's last column
ALTER TABLE raw_Supplier DROP COLUMN LastChangeTime;
ALTER TABLE raw_ProductBatchHeader DROP COLUMN RowVersion;

CREATE TABLE dw_param (param_name varchar(50) PRIMARY KEY, param_value varchar(255));
INSERT INTO dw_param VALUES ('load_path', '/tmp/dwload');
CREATE TABLE StatusCode (Code varchar(50) PRIMARY KEY, StatusTime timestamp);
CREATE PROCEDURE StatusCode_InsertUpdate(StatusCode varchar, StatusTime timestamp) LANGUAGE sql AS $$
  INSERT INTO StatusCode VALUES ($1, $2) ON CONFLICT (Code) DO UPDATE SET StatusTime = $2 $$;

CREATE TABLE dim_Department (LIKE raw_Department);
CREATE TABLE dim_MajorDepartment (LIKE raw_MajorDepartment);
CREATE TABLE dim_PricingBucket (LIKE raw_ProductPriceCurrent);
CREATE TABLE dim_Supplier (LIKE raw_Supplier);
CREATE TABLE dim_Product (LIKE raw_Product);
CREATE TABLE dim_SupplierProduct (LIKE raw_SupplierProduct);
CREATE TABLE dim_ProductStore (LIKE raw_ProductStore);

CREATE PROCEDURE DwLoad_Product_004_ValidateRawTables() LANGUAGE plpgsql AS $$
DECLARE t text; empty boolean;
BEGIN
  FOREACH t IN ARRAY ARRAY['raw_department', 'raw_majordepartment', 'raw_productpricecurrent', 'raw_supplier',
    'raw_product', 'raw_supplierproduct', 'raw_productstore'] LOOP
    EXECUTE format('SELECT NOT EXISTS (SELECT FROM %I)', t) INTO empty;
    IF empty THEN
      RAISE EXCEPTION '% is empty', t;
    END IF;
  END LOOP;
END $$;
CREATE PROCEDURE DwLoad_Product_005_HandleDepartmentDimensions() LANGUAGE sql AS $$
  TRUNCATE dim_Department; INSERT INTO dim_Department TABLE raw_Department;
  TRUNCATE dim_MajorDepartment; INSERT INTO dim_MajorDepartment TABLE raw_MajorDepartment $$;
CREATE PROCEDURE DwLoad_Product_006_HandlePricingBucketDimension() LANGUAGE sql AS $$
  TRUNCATE dim_PricingBucket; INSERT INTO dim_PricingBucket TABLE raw_ProductPriceCurrent $$;
CREATE PROCEDURE DwLoad_Product_007_HandleSupplierDimension() LANGUAGE sql AS $$
  TRUNCATE dim_Supplier; INSERT INTO dim_Supplier TABLE raw_Supplier $$;
CREATE PROCEDURE DwLoad_Product_008_HandleProductDimension() LANGUAGE sql AS $$
  TRUNCATE dim_Product; INSERT INTO dim_Product TABLE raw_Product $$;
CREATE PROCEDURE DwLoad_Product_009_HandleSupplierProductDimension() LANGUAGE sql AS $$
  TRUNCATE dim_SupplierProduct; INSERT INTO dim_SupplierProduct TABLE raw_SupplierProduct $$;
CREATE PROCEDURE DwLoad_Product_010_HandleProductStoreDimension() LANGUAGE sql AS $$
  TRUNCATE dim_ProductStore; INSERT INTO dim_ProductStore TABLE raw_ProductStore $$;
