-- SAP Business One on HANA stand-in: the SAP tables and columns BelreVex's queries use
-- (src/Consulta_Altas/SAP/WorkS*.cs, src/LabelPrinter.cs, src/Ingeniero/AudLabel.cs), served by
-- PostgreSQL behind stubs/sap/hana_proxy.py. Names are HANA's (quoted, case kept); column types
-- follow B1's: document quantities DECIMAL(21,6), numeric UDFs INTEGER, dates DATE.
-- HANA folds unquoted names to upper case and PostgreSQL to lower case, so the tables some
-- queries name unquoted (OPTM_SFES_MO, OIBQ, OBIN, ORDR, RDR1) also have a lower-case view, and
-- HANA's DUMMY is a one-row view. HANA functions the queries call are SQL functions below.
DROP SCHEMA IF EXISTS public CASCADE;
CREATE SCHEMA public;
SET search_path = public;

-- Items
CREATE TABLE "OITM" (
  "ItemCode" VARCHAR(50) PRIMARY KEY,
  "ItemName" VARCHAR(200),
  "FrgnName" VARCHAR(200),
  "InvntItem" CHAR(1) DEFAULT 'Y',
  "InvntryUom" VARCHAR(20),
  "U_MINIPACK" INTEGER,
  "U_SNP_ALTERNATIVE" INTEGER,
  "U_OPTM_PCSBYPALLET" INTEGER,
  "U_Etiqueta_individual" VARCHAR(10),
  "U_One_Level_System" VARCHAR(10),
  "U_Label_Simple_Description" VARCHAR(200),
  "U_STATION_SFES" VARCHAR(10)
);

-- Sales orders (releases)
CREATE TABLE "ORDR" (
  "DocEntry" INTEGER PRIMARY KEY,
  "DocNum" INTEGER NOT NULL,
  "CardCode" VARCHAR(50),
  "Series" INTEGER,
  "DocDate" DATE,
  "NumAtCard" VARCHAR(100)
);
CREATE TABLE "RDR1" (
  "DocEntry" INTEGER NOT NULL,
  "LineNum" INTEGER NOT NULL,
  "ItemCode" VARCHAR(50),
  "Quantity" DECIMAL(21,6),
  "LineStatus" CHAR(1) DEFAULT 'O',
  "ShipDate" DATE,
  "U_OPTM_RAN" VARCHAR(50),
  "U_PO" VARCHAR(50),
  "U_PO_Line" INTEGER,
  "U_OPTM_SHIPDATE" DATE,
  PRIMARY KEY ("DocEntry", "LineNum")
);

-- Native production orders
CREATE TABLE "OWOR" (
  "DocEntry" INTEGER PRIMARY KEY,
  "DocNum" INTEGER NOT NULL UNIQUE,
  "ItemCode" VARCHAR(50),
  "ProdName" VARCHAR(200),
  "Warehouse" VARCHAR(20),
  "Status" CHAR(1),
  "PlannedQty" DECIMAL(21,6),
  "CmpltQty" DECIMAL(21,6) DEFAULT 0,
  "RjctQty" DECIMAL(21,6) DEFAULT 0,
  "OriginAbs" INTEGER,
  "DueDate" DATE,
  "PostDate" DATE,
  "CreateDate" DATE,
  "U_BOM_VERCODE" INTEGER,
  "U_BOM_VARIANT" VARCHAR(10),
  "U_PO" VARCHAR(50),
  "U_PO_LINE" INTEGER
);
CREATE TABLE "WOR1" (
  "DocEntry" INTEGER NOT NULL,
  "LineNum" INTEGER NOT NULL,
  "ItemCode" VARCHAR(50),
  "ItemName" VARCHAR(200),
  "PlannedQty" DECIMAL(21,6),
  "IssuedQty" DECIMAL(21,6) DEFAULT 0,
  "wareHouse" VARCHAR(20),
  PRIMARY KEY ("DocEntry", "LineNum")
);

-- BOM versions (user tables)
CREATE TABLE "@IT_BOM_VERSIONS" (
  "Code" INTEGER PRIMARY KEY,
  "U_NumberPart" VARCHAR(50),
  "U_Variant" VARCHAR(10),
  "U_Warehouse" VARCHAR(20),
  "U_Status" VARCHAR(20)
);
CREATE TABLE "@IT_BOM_VER_LINES" (
  "Code" VARCHAR(50) PRIMARY KEY,
  "U_VerCode" VARCHAR(50),
  "U_NumberPart" VARCHAR(50),
  "U_BinLocation" VARCHAR(100)
);

-- Bins and stock per bin
CREATE TABLE "OBIN" (
  "AbsEntry" INTEGER PRIMARY KEY,
  "BinCode" VARCHAR(100),
  "WhsCode" VARCHAR(20)
);
CREATE TABLE "OIBQ" (
  "ItemCode" VARCHAR(50),
  "BinAbs" INTEGER,
  "WhsCode" VARCHAR(20),
  "OnHandQty" DECIMAL(21,6),
  PRIMARY KEY ("ItemCode", "BinAbs")
);
CREATE TABLE "OBBQ" (
  "AbsEntry" SERIAL PRIMARY KEY,
  "ItemCode" VARCHAR(50),
  "BinAbs" INTEGER,
  "WhsCode" VARCHAR(20),
  "DistNumber" VARCHAR(50),
  "OnHandQty" DECIMAL(21,6)
);

-- OptiPro production orders
CREATE TABLE "@OPTM_PRODORDR" (
  "DocEntry" INTEGER PRIMARY KEY,
  "U_O_ORDRNO" VARCHAR(50),
  "U_O_PRODID" VARCHAR(50),
  "U_O_PRODDESC" VARCHAR(200),
  "U_O_FGWHSEID" VARCHAR(20),
  "U_O_ORDRQTY" DECIMAL(21,6),
  "U_O_PASSEDQTY" DECIMAL(21,6) DEFAULT 0,
  "U_O_REJQTY" DECIMAL(21,6) DEFAULT 0,
  "U_O_SODOCNUM" VARCHAR(20),
  "U_O_SOLNNO" INTEGER,
  "U_OPTM_SCHEDULED" VARCHAR(1),
  "U_O_STATUS" VARCHAR(2),
  "CreateDate" DATE,
  "CreateTime" INTEGER
);
CREATE TABLE "@OPTM_PRODOPER" (
  "DocEntry" INTEGER NOT NULL,
  "LineId" INTEGER NOT NULL,
  "U_O_OPERNO" INTEGER,
  PRIMARY KEY ("DocEntry", "LineId")
);
CREATE TABLE "@OPTM_PRODMAT" (
  "DocEntry" INTEGER NOT NULL,
  "LineId" INTEGER NOT NULL,
  "U_O_COMPID" VARCHAR(50),
  "U_O_ITEMDESC" VARCHAR(200),
  "U_O_PLNISSQTY" DECIMAL(21,6),
  "U_O_ACTISSQTY" DECIMAL(21,6) DEFAULT 0,
  "U_O_BALQTY" DECIMAL(21,6),
  "U_O_ISSWH" VARCHAR(20),
  "U_O_ISSBIN" VARCHAR(100),
  "U_O_UOM" VARCHAR(20),
  "U_O_BOMLNQTY" DECIMAL(21,6),
  PRIMARY KEY ("DocEntry", "LineId")
);
CREATE TABLE "OPTM_WO_BTCHSER" (
  "OPTM_WONO" VARCHAR(50),
  "OPTM_BTCHSERNO" VARCHAR(50)
);
-- Shop-floor execution records: one row per reported box
CREATE TABLE "OPTM_SFES_MO" (
  "DocEntry" INTEGER PRIMARY KEY,
  "OPTM_WO" VARCHAR(50),
  "OPTM_FROM_OPR" INTEGER,
  "OPTM_TO_OPR" INTEGER,
  "OPTM_PRODQTY" DECIMAL(21,6),
  "OPTM_INSPCTQTY" DECIMAL(21,6),
  "OPTM_PASSEDQTY" DECIMAL(21,6),
  "OPTM_REJCTDQTY" DECIMAL(21,6),
  "OPTM_START_DATE" DATE,
  "OPTM_START_TIME" TIME,
  "OPTM_END_DATE" DATE,
  "OPTM_END_TIME" TIME,
  "OPTM_REMRKS" VARCHAR(254),
  "OPTM_CREATE_DATETIME" VARCHAR(30),
  "OPTM_CREATED_BY" VARCHAR(50),
  "OPTM_SYNC_STATUS" INTEGER,
  "OPTM_REF_ENTRY" INTEGER,
  "OPTM_ERROR" VARCHAR(254),
  "OPTM_TASKREMARK" VARCHAR(254)
);
-- SAP applies each reported box to its production order (passed and rejected quantities); a removed
-- record takes its quantities back.
CREATE OR REPLACE FUNCTION optm_sfes_mo_orden() RETURNS TRIGGER LANGUAGE plpgsql AS $$
DECLARE r "OPTM_SFES_MO" := NEW; s INTEGER := 1;
BEGIN
  IF TG_OP = 'DELETE' THEN r := OLD; s := -1; END IF;
  UPDATE "@OPTM_PRODORDR"
     SET "U_O_PASSEDQTY" = COALESCE("U_O_PASSEDQTY", 0) + s * COALESCE(r."OPTM_PASSEDQTY", 0),
         "U_O_REJQTY" = COALESCE("U_O_REJQTY", 0) + s * COALESCE(r."OPTM_REJCTDQTY", 0)
   WHERE "U_O_ORDRNO" = r."OPTM_WO";
  RETURN NULL;
END $$;
CREATE OR REPLACE TRIGGER optm_sfes_mo_orden AFTER INSERT OR DELETE ON "OPTM_SFES_MO"
  FOR EACH ROW EXECUTE FUNCTION optm_sfes_mo_orden();

-- Routings (JPH)
CREATE TABLE "@OPTMPRD_ROUT_HDR" (
  "Code" VARCHAR(50) PRIMARY KEY,
  "U_O_PRODUCT_NO" VARCHAR(50),
  "U_O_REVI_EFF_DATE" DATE,
  "U_OPTM_DISCONTINUED" CHAR(1)
);
CREATE TABLE "@OPTMPRD_ROUT_LINE" (
  "Code" VARCHAR(50),
  "U_O_LINE_NO" INTEGER,
  PRIMARY KEY ("Code", "U_O_LINE_NO")
);
CREATE TABLE "@OPTMPRD_ROU_LN_RES" (
  "Code" VARCHAR(50),
  "U_O_LINE_NO" INTEGER,
  "U_O_RINVERSE" DECIMAL(21,6)
);

-- IXNEDOR movement log (written by the IXNEDOR backflush, read by WorkS)
CREATE TABLE "@SELREREL_MOVLOG" (
  "Code" VARCHAR(50) PRIMARY KEY,
  "Name" VARCHAR(100),
  "U_DocNum" INTEGER,
  "U_MovType" VARCHAR(20),
  "U_OperationSerial" VARCHAR(50),
  "U_SapDocEntry" INTEGER,
  "U_CreatedAt" VARCHAR(30),
  "U_Quantity" DECIMAL(21,6),
  "U_SNP" INTEGER,
  "U_Boxes" INTEGER,
  "U_BatchNumber" VARCHAR(50),
  "U_Warehouse" VARCHAR(20),
  "U_ItemCode" VARCHAR(50)
);

-- Unquoted names (HANA upper-cases them, PostgreSQL lower-cases them)
CREATE VIEW dummy AS SELECT 'X'::VARCHAR(1) AS "DUMMY";
CREATE VIEW optm_sfes_mo AS SELECT *, "OPTM_WO" AS optm_wo FROM "OPTM_SFES_MO";
CREATE VIEW oibq AS SELECT * FROM "OIBQ";
CREATE VIEW obin AS SELECT * FROM "OBIN";
CREATE VIEW ordr AS SELECT * FROM "ORDR";
CREATE VIEW rdr1 AS SELECT * FROM "RDR1";

-- HANA functions the queries call
CREATE FUNCTION to_varchar(v TEXT) RETURNS TEXT LANGUAGE sql IMMUTABLE AS $$ SELECT v $$;
CREATE FUNCTION to_varchar(v INTEGER) RETURNS TEXT LANGUAGE sql IMMUTABLE AS $$ SELECT v::TEXT $$;
CREATE FUNCTION to_varchar(v BIGINT) RETURNS TEXT LANGUAGE sql IMMUTABLE AS $$ SELECT v::TEXT $$;
CREATE FUNCTION to_varchar(v NUMERIC) RETURNS TEXT LANGUAGE sql IMMUTABLE AS $$ SELECT v::TEXT $$;
CREATE FUNCTION to_varchar(v DATE) RETURNS TEXT LANGUAGE sql IMMUTABLE AS $$ SELECT to_char(v, 'YYYY-MM-DD') $$;
CREATE FUNCTION to_varchar(v TIMESTAMP) RETURNS TEXT LANGUAGE sql IMMUTABLE AS $$ SELECT to_char(v, 'YYYY-MM-DD HH24:MI:SS.US') $$;
CREATE FUNCTION to_varchar(v TIME) RETURNS TEXT LANGUAGE sql IMMUTABLE AS $$ SELECT to_char(v, 'HH24:MI:SS') $$;
CREATE FUNCTION to_integer(v TEXT) RETURNS INTEGER LANGUAGE sql IMMUTABLE AS $$ SELECT trim(v)::INTEGER $$;
CREATE FUNCTION to_integer(v NUMERIC) RETURNS INTEGER LANGUAGE sql IMMUTABLE AS $$ SELECT trunc(v)::INTEGER $$;
CREATE FUNCTION add_days(d DATE, n INTEGER) RETURNS DATE LANGUAGE sql IMMUTABLE AS $$ SELECT d + n $$;
CREATE FUNCTION add_months(d DATE, n INTEGER) RETURNS DATE LANGUAGE sql IMMUTABLE AS $$ SELECT (d + make_interval(months => n))::DATE $$;
