-- Seed data for the SAP stand-in (loaded after schema.sql by stubs/sap/start.sh).
--
-- One work order for the test model BVX-TEST-01 ("MODELO DE PRUEBA BVX"), customer C001 (the
-- CardCode MenuOperador passes for MEX):
--   * native production order OWOR DocNum 5001 ("WO5001"), warehouse WIP02, status R (released),
--     240 pieces planned, BOM version 1 / variant A (ACTIVO in @IT_BOM_VERSIONS), created
--     yesterday; components (WOR1) per piece:
--       MAT-CARCASA-01  1   bin WIP02-A01   stock 500
--       MAT-TORNILLO-M4 4   bin WIP02-A02   stock 2000
--       MAT-ETIQUETA-01 1   bin WIP02-A03   stock 300
--       REC-MANO-OBRA   0.05 h (resource, not stock)
--   * the same order in OptiPro: @OPTM_PRODORDR U_O_ORDRNO 'WO5001' (scheduled, status 2), its
--     operation 10 (@OPTM_PRODOPER), its materials (@OPTM_PRODMAT) and lot L-WO5001-01
--     (OPTM_WO_BTCHSER); no boxes reported yet in OPTM_SFES_MO.
--   * sales order (release) ORDR DocNum 7001, series 9, line 0: 240 pieces, RAN RAN-0001,
--     PO 4500012345 line 1, ship date in 7 days.
--   * item BVX-TEST-01: SNP (U_MINIPACK) 24, alternative SNP 12, 480 per pallet, OLS station
--     (U_STATION_SFES = 'Y'); routing with 120 pieces per hour (JPH).
SET search_path = public;

INSERT INTO "OITM" ("ItemCode", "ItemName", "FrgnName", "InvntItem", "InvntryUom", "U_MINIPACK",
  "U_SNP_ALTERNATIVE", "U_OPTM_PCSBYPALLET", "U_Etiqueta_individual", "U_One_Level_System",
  "U_Label_Simple_Description", "U_STATION_SFES") VALUES
 ('BVX-TEST-01', 'MODELO DE PRUEBA BVX', 'CUST-PN-TEST-01', 'Y', 'PZA', 24, 12, 480, 'NO', 'SI', 'MODELO PRUEBA', 'Y'),
 ('MAT-CARCASA-01', 'CARCASA PLASTICA', NULL, 'Y', 'PZA', NULL, NULL, NULL, NULL, NULL, NULL, NULL),
 ('MAT-TORNILLO-M4', 'TORNILLO M4X10', NULL, 'Y', 'PZA', NULL, NULL, NULL, NULL, NULL, NULL, NULL),
 ('MAT-ETIQUETA-01', 'ETIQUETA DE PRODUCTO', NULL, 'Y', 'PZA', NULL, NULL, NULL, NULL, NULL, NULL, NULL),
 ('REC-MANO-OBRA', 'MANO DE OBRA ENSAMBLE', NULL, 'N', 'HR', NULL, NULL, NULL, NULL, NULL, NULL, NULL);

INSERT INTO "ORDR" ("DocEntry", "DocNum", "CardCode", "Series", "DocDate", "NumAtCard") VALUES
 (301, 7001, 'C001', 9, CURRENT_DATE - 3, '4500012345');
INSERT INTO "RDR1" ("DocEntry", "LineNum", "ItemCode", "Quantity", "LineStatus", "ShipDate",
  "U_OPTM_RAN", "U_PO", "U_PO_Line", "U_OPTM_SHIPDATE") VALUES
 (301, 0, 'BVX-TEST-01', 240, 'O', CURRENT_DATE + 7, 'RAN-0001', '4500012345', 1, CURRENT_DATE + 7);

INSERT INTO "OWOR" ("DocEntry", "DocNum", "ItemCode", "ProdName", "Warehouse", "Status", "PlannedQty",
  "CmpltQty", "RjctQty", "OriginAbs", "DueDate", "PostDate", "CreateDate", "U_BOM_VERCODE",
  "U_BOM_VARIANT", "U_PO", "U_PO_LINE") VALUES
 (501, 5001, 'BVX-TEST-01', 'MODELO DE PRUEBA BVX', 'WIP02', 'R', 240, 0, 0, 301,
  CURRENT_DATE + 7, CURRENT_DATE - 1, CURRENT_DATE - 1, 1, 'A', '4500012345', 1);
INSERT INTO "WOR1" ("DocEntry", "LineNum", "ItemCode", "ItemName", "PlannedQty", "IssuedQty", "wareHouse") VALUES
 (501, 0, 'MAT-CARCASA-01', 'CARCASA PLASTICA', 240, 0, 'WIP02'),
 (501, 1, 'MAT-TORNILLO-M4', 'TORNILLO M4X10', 960, 0, 'WIP02'),
 (501, 2, 'MAT-ETIQUETA-01', 'ETIQUETA DE PRODUCTO', 240, 0, 'WIP02'),
 (501, 3, 'REC-MANO-OBRA', 'MANO DE OBRA ENSAMBLE', 12, 0, 'WIP02');

INSERT INTO "@IT_BOM_VERSIONS" ("Code", "U_NumberPart", "U_Variant", "U_Warehouse", "U_Status") VALUES
 (1, 'BVX-TEST-01', 'A', 'WIP02', 'ACTIVO');
INSERT INTO "@IT_BOM_VER_LINES" ("Code", "U_VerCode", "U_NumberPart", "U_BinLocation") VALUES
 ('1-1', '1', 'MAT-CARCASA-01', 'WIP02-A01'),
 ('1-2', '1', 'MAT-TORNILLO-M4', 'WIP02-A02'),
 ('1-3', '1', 'MAT-ETIQUETA-01', 'WIP02-A03');

INSERT INTO "OBIN" ("AbsEntry", "BinCode", "WhsCode") VALUES
 (1, 'WIP02-A01', 'WIP02'), (2, 'WIP02-A02', 'WIP02'), (3, 'WIP02-A03', 'WIP02');
INSERT INTO "OIBQ" ("ItemCode", "BinAbs", "WhsCode", "OnHandQty") VALUES
 ('MAT-CARCASA-01', 1, 'WIP02', 500), ('MAT-TORNILLO-M4', 2, 'WIP02', 2000), ('MAT-ETIQUETA-01', 3, 'WIP02', 300);
INSERT INTO "OBBQ" ("ItemCode", "BinAbs", "WhsCode", "DistNumber", "OnHandQty") VALUES
 ('MAT-CARCASA-01', 1, 'WIP02', 'LC-0001', 500), ('MAT-TORNILLO-M4', 2, 'WIP02', 'LT-0001', 2000),
 ('MAT-ETIQUETA-01', 3, 'WIP02', 'LE-0001', 300);

INSERT INTO "@OPTM_PRODORDR" ("DocEntry", "U_O_ORDRNO", "U_O_PRODID", "U_O_PRODDESC", "U_O_FGWHSEID",
  "U_O_ORDRQTY", "U_O_PASSEDQTY", "U_O_REJQTY", "U_O_SODOCNUM", "U_O_SOLNNO", "U_OPTM_SCHEDULED",
  "U_O_STATUS", "CreateDate", "CreateTime") VALUES
 (801, 'WO5001', 'BVX-TEST-01', 'MODELO DE PRUEBA BVX', 'WIP02', 240, 0, 0, '7001', 0, '1', '2', CURRENT_DATE - 1, 730);
INSERT INTO "@OPTM_PRODOPER" ("DocEntry", "LineId", "U_O_OPERNO") VALUES (801, 1, 10);
INSERT INTO "@OPTM_PRODMAT" ("DocEntry", "LineId", "U_O_COMPID", "U_O_ITEMDESC", "U_O_PLNISSQTY",
  "U_O_ACTISSQTY", "U_O_BALQTY", "U_O_ISSWH", "U_O_ISSBIN", "U_O_UOM", "U_O_BOMLNQTY") VALUES
 (801, 1, 'MAT-CARCASA-01', 'CARCASA PLASTICA', 240, 0, 240, 'WIP02', 'WIP02-A01', 'PZA', 1),
 (801, 2, 'MAT-TORNILLO-M4', 'TORNILLO M4X10', 960, 0, 960, 'WIP02', 'WIP02-A02', 'PZA', 4),
 (801, 3, 'MAT-ETIQUETA-01', 'ETIQUETA DE PRODUCTO', 240, 0, 240, 'WIP02', 'WIP02-A03', 'PZA', 1);
INSERT INTO "OPTM_WO_BTCHSER" ("OPTM_WONO", "OPTM_BTCHSERNO") VALUES ('WO5001', 'L-WO5001-01');

INSERT INTO "@OPTMPRD_ROUT_HDR" ("Code", "U_O_PRODUCT_NO", "U_O_REVI_EFF_DATE", "U_OPTM_DISCONTINUED") VALUES
 ('RT-BVX-TEST-01', 'BVX-TEST-01', CURRENT_DATE - 30, 'N');
INSERT INTO "@OPTMPRD_ROUT_LINE" ("Code", "U_O_LINE_NO") VALUES ('RT-BVX-TEST-01', 10);
INSERT INTO "@OPTMPRD_ROU_LN_RES" ("Code", "U_O_LINE_NO", "U_O_RINVERSE") VALUES ('RT-BVX-TEST-01', 10, 120);
