-- IXNEDOR backflush against the SAP stand-in (stubs/sap), run by stubs/ixnedor/server.py with
-- psql variables docnum and qty. For the released native work order OWOR DocNum :docnum it
-- issues each stock component of WOR1 for :qty finished pieces (planned per piece x :qty) from
-- the bin of the active BOM version (OBBQ batches oldest first, OIBQ), receives :qty pieces into
-- the order (CmpltQty; status L once complete) and writes both movements to "@SELREREL_MOVLOG"
-- under one operation serial WO<DocNum>-<box of the order, 3 digits> (the box the label reads
-- after the last '-'), with the receipt batch <first 4 + last 4 of the item>-<DocNum>.
-- Prints one JSON line; a refused backflush raises an error whose text is the reason.
CREATE FUNCTION pg_temp.ixnedor_backflush(p_docnum INTEGER, p_qty NUMERIC) RETURNS JSON
LANGUAGE plpgsql AS $$
DECLARE
  w RECORD; ln RECORD; b RECORD;
  t_start TIMESTAMPTZ := clock_timestamp(); t_phase TIMESTAMPTZ := clock_timestamp();
  phases JSONB := '[]'::JSONB;
  serial TEXT; lote TEXT; need NUMERIC; left_qty NUMERIC; take NUMERIC; bin_abs INTEGER; stock NUMERIC;
  doc_issue INTEGER; doc_receipt INTEGER; now_utc TEXT; n INTEGER := 0; issued INTEGER := 0;
BEGIN
  LOCK TABLE "@SELREREL_MOVLOG" IN EXCLUSIVE MODE;
  SELECT * INTO w FROM "OWOR" WHERE "DocNum" = p_docnum FOR UPDATE;
  IF NOT FOUND THEN
    RAISE EXCEPTION 'La orden de fabricacion % no existe en SAP.', p_docnum;
  END IF;
  IF w."Status" <> 'R' THEN
    RAISE EXCEPTION 'La orden de fabricacion % no esta liberada (estatus %).', p_docnum, w."Status";
  END IF;
  IF p_qty <= 0 THEN
    RAISE EXCEPTION 'Cantidad invalida para backflush: %.', p_qty;
  END IF;
  IF COALESCE(w."CmpltQty", 0) + COALESCE(w."RjctQty", 0) + p_qty > w."PlannedQty" THEN
    RAISE EXCEPTION 'La cantidad % excede lo pendiente de la orden % (%).', p_qty, p_docnum,
      w."PlannedQty" - COALESCE(w."CmpltQty", 0) - COALESCE(w."RjctQty", 0);
  END IF;
  phases := phases || jsonb_build_object('label', 'getWorkOrder',
    'ms', round(extract(epoch FROM clock_timestamp() - t_phase) * 1000, 1));
  t_phase := clock_timestamp();

  SELECT 'WO' || p_docnum || '-' || lpad((COUNT(DISTINCT "U_OperationSerial") + 1)::TEXT, 3, '0') INTO serial
    FROM "@SELREREL_MOVLOG" WHERE "U_DocNum" = p_docnum;
  SELECT COALESCE(MAX("U_SapDocEntry"), 1000) + 1 INTO doc_issue FROM "@SELREREL_MOVLOG";
  doc_receipt := doc_issue + 1;
  lote := CASE WHEN length(trim(w."ItemCode")) <= 8 THEN trim(w."ItemCode")
               ELSE left(trim(w."ItemCode"), 4) || right(trim(w."ItemCode"), 4) END || '-' || p_docnum;
  now_utc := to_char(clock_timestamp() AT TIME ZONE 'UTC', 'YYYY-MM-DD"T"HH24:MI:SS.MS"Z"');

  FOR ln IN
    SELECT W1.*, COALESCE(I."InvntItem", 'N') AS "Inv",
      (SELECT MAX(BL."U_BinLocation") FROM "@IT_BOM_VERSIONS" H
         JOIN "@IT_BOM_VER_LINES" BL ON BL."U_VerCode" = H."Code"::TEXT
        WHERE H."U_NumberPart" = w."ItemCode" AND H."U_Variant" = COALESCE(w."U_BOM_VARIANT", 'A')
          AND H."U_Warehouse" = w."Warehouse" AND H."U_Status" = 'ACTIVO'
          AND BL."U_NumberPart" = W1."ItemCode") AS "Bin"
    FROM "WOR1" W1 LEFT JOIN "OITM" I ON I."ItemCode" = W1."ItemCode"
    WHERE W1."DocEntry" = w."DocEntry" ORDER BY W1."LineNum"
  LOOP
    need := round(ln."PlannedQty" / w."PlannedQty" * p_qty, 6);
    IF ln."Inv" = 'Y' THEN
      IF ln."Bin" IS NULL THEN
        RAISE EXCEPTION 'El componente % no tiene bin en la version activa del BOM.', ln."ItemCode";
      END IF;
      SELECT "AbsEntry" INTO bin_abs FROM "OBIN" WHERE upper(trim("BinCode")) = upper(trim(ln."Bin"));
      SELECT COALESCE(SUM("OnHandQty"), 0) INTO stock FROM "OBBQ" WHERE "ItemCode" = ln."ItemCode" AND "BinAbs" = bin_abs;
      IF stock < need THEN
        RAISE EXCEPTION 'Stock insuficiente de % en bin %: disponible %, requerido %.', ln."ItemCode", ln."Bin", stock, need;
      END IF;
      left_qty := need;
      FOR b IN SELECT * FROM "OBBQ" WHERE "ItemCode" = ln."ItemCode" AND "BinAbs" = bin_abs AND "OnHandQty" > 0
               ORDER BY "AbsEntry" FOR UPDATE LOOP
        EXIT WHEN left_qty <= 0;
        take := LEAST(b."OnHandQty", left_qty);
        UPDATE "OBBQ" SET "OnHandQty" = "OnHandQty" - take WHERE "AbsEntry" = b."AbsEntry";
        left_qty := left_qty - take;
        n := n + 1;
        INSERT INTO "@SELREREL_MOVLOG" ("Code", "Name", "U_DocNum", "U_MovType", "U_OperationSerial",
          "U_SapDocEntry", "U_CreatedAt", "U_Quantity", "U_SNP", "U_Boxes", "U_BatchNumber", "U_Warehouse", "U_ItemCode")
        VALUES (serial || '-' || n, serial, p_docnum, 'issue', serial, doc_issue, now_utc, take, NULL, NULL,
          b."DistNumber", b."WhsCode", ln."ItemCode");
      END LOOP;
      UPDATE "OIBQ" SET "OnHandQty" = "OnHandQty" - need WHERE "ItemCode" = ln."ItemCode" AND "BinAbs" = bin_abs;
      issued := issued + 1;
    END IF;
    UPDATE "WOR1" SET "IssuedQty" = COALESCE("IssuedQty", 0) + need
     WHERE "DocEntry" = ln."DocEntry" AND "LineNum" = ln."LineNum";
  END LOOP;
  phases := phases || jsonb_build_object('label', 'issueComponents',
    'ms', round(extract(epoch FROM clock_timestamp() - t_phase) * 1000, 1));
  t_phase := clock_timestamp();

  n := n + 1;
  INSERT INTO "@SELREREL_MOVLOG" ("Code", "Name", "U_DocNum", "U_MovType", "U_OperationSerial",
    "U_SapDocEntry", "U_CreatedAt", "U_Quantity", "U_SNP", "U_Boxes", "U_BatchNumber", "U_Warehouse", "U_ItemCode")
  VALUES (serial || '-' || n, serial, p_docnum, 'receipt', serial, doc_receipt, now_utc, p_qty, p_qty::INTEGER, 1,
    lote, w."Warehouse", w."ItemCode");
  UPDATE "OWOR" SET "CmpltQty" = COALESCE("CmpltQty", 0) + p_qty,
         "Status" = CASE WHEN COALESCE("CmpltQty", 0) + COALESCE("RjctQty", 0) + p_qty >= "PlannedQty" THEN 'L' ELSE "Status" END
   WHERE "DocEntry" = w."DocEntry";
  phases := phases || jsonb_build_object('label', 'InventoryGenEntries receipt',
    'ms', round(extract(epoch FROM clock_timestamp() - t_phase) * 1000, 1));

  RETURN json_build_object('ok', TRUE, 'docNum', p_docnum, 'quantity', p_qty, 'operationSerial', serial,
    'batchNumber', lote, 'issueDocEntry', doc_issue, 'receiptDocEntry', doc_receipt, 'componentsIssued', issued,
    'timing', json_build_object('totalMs', round(extract(epoch FROM clock_timestamp() - t_start) * 1000, 1),
                                'phases', phases));
END $$;
SELECT pg_temp.ixnedor_backflush(:docnum, :qty);
