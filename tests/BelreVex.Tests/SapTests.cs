using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using BelreVex.ConexionIxnedor;
using BelreVex.Consulta_Altas.SAP;
using MySql.Data.MySqlClient;
using Xunit;

namespace BelreVex.Tests
{
    // Work orders and box reports on the SAP side: WorkS against the SAP stand-in (stubs/sap, through
    // the HanaConnectionString ODBC setting) and IxnedorApiClient against the Ixnedor stand-in
    // (stubs/ixnedor). Each test works on a work order of its own (SapOrden: item, OptiPro and
    // native order, sales order line, BOM, bin and stock under one random key) and removes it, its
    // SAP movements and its MySQL report_realease rows afterwards. Station settings are the
    // Program fields MenuOperador reads; the local respaldo.db is a temporary file.
    public class SapTests : IDisposable
    {
        private readonly string dbPath = Path.Combine(Path.GetTempPath(), "sap-tests-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly string oldDbPath = Program.dbPath;
        private readonly SapOrden orden = new SapOrden(stock: 100);

        public SapTests()
        {
            using (var c = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;"))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    // The two tables of respaldo.db these paths read (the columns they use, as Program.Main makes them).
                    cmd.CommandText = @"CREATE TABLE ModeloEstacion (id INTEGER PRIMARY KEY AUTOINCREMENT, modelo TEXT NOT NULL,
  img BLOB, snp INTEGER NOT NULL DEFAULT 0, area TEXT, modeloCliente TEXT NULL, descripcion TEXT NULL, led TEXT);
CREATE TABLE OlsReleasePendiente (Id INTEGER PRIMARY KEY AUTOINCREMENT, WorkOrder TEXT NOT NULL, NumParte TEXT NOT NULL,
  Snp INTEGER NOT NULL, SapOk INTEGER NOT NULL DEFAULT 0, ReleaseOk INTEGER NOT NULL DEFAULT 0, LoteSap TEXT,
  OperationSerial TEXT, FechaHora TEXT NOT NULL, UltimoError TEXT);
INSERT INTO ModeloEstacion (modelo, snp, area, modeloCliente) VALUES (@m, 24, 'ENSAMBLE', '');";
                    cmd.Parameters.AddWithValue("@m", orden.Item);
                    cmd.ExecuteNonQuery();
                }
            }
            Program.dbPath = dbPath;
            Program.modo = "FRONTIER";
            Program.workOrderSiNo = "SI";
            Program.sap = 1;
            Program.olsdos = 1;
            Program.newBackflush = "NO";
            Program.sinBackflush = "NO";
            Program.Planta = "";
            Program.snp = 24;
            Program.nombre = "PRUEBA SAP";
            Program.chequeo = 0;
        }

        public void Dispose()
        {
            orden.Dispose();
            Program.dbPath = oldDbPath;
            Program.olsdos = 0;
            Program.sap = 0;
            Program.newBackflush = "NO";
            Program.operationSerial = null;
            Program.lote = null;
            SQLiteConnection.ClearAllPools();
            File.Delete(dbPath);
        }

        private static List<Registro> Caja(string wo, int piezas)
        {
            return Enumerable.Range(1, piezas).Select(i => new Registro
            {
                NumSerie = wo + "-P" + i,
                Fecha = DateTime.Now.ToString("yyyy-MM-dd"),
                Hora = DateTime.Now.ToString("HH:mm:ss"),
                WorkOrder = wo,
                NoLugarEnCaja = i
            }).ToList();
        }

        // Scanning the model finds its work order in SAP with the SNP and release fields,
        // and the material of the work order covers a box.
        [Fact]
        public void IniciarModeloEncuentraWorkOrderYMaterial()
        {
            Program.snp = 0;
            DataTable wo = WorkS.ObtenerDatosFiltradosPorNumeroParte(orden.Item, "C001", 0, false);

            Assert.Single(wo.Rows);
            Assert.Equal(orden.WorkOrder, wo.Rows[0]["Work Order"].ToString());
            Assert.Equal("RAN" + orden.Key, wo.Rows[0]["U_OPTM_RAN"].ToString());
            Assert.Equal(24, Program.snp);
            Assert.True(WorkS.PuedeRegistrar(orden.WorkOrder, Convert.ToDouble(wo.Rows[0]["FGCantPlan"])));

            DataTable mat = WorkS.ObtenerDatosPorWorkOrder(orden.WorkOrder, Program.snp, Program.snp);
            Assert.Single(mat.Rows);
            Assert.Equal(orden.Material, mat.Rows[0]["Componente"].ToString());
            Assert.Equal(100m, Convert.ToDecimal(mat.Rows[0]["CantDisAlm"]));
            Assert.True(WorkS.CheckMaterialsAvailability(mat));
        }

        // Material check (a shortage opens dgvWO): the bin stock (100, one piece of
        // material per piece) must cover the SNP times the BOM quantity, on both SAP sources.
        [Theory]
        [InlineData("NO", 24, true)]
        [InlineData("NO", 100, true)]
        [InlineData("NO", 101, false)]
        [InlineData("SI", 24, true)]
        [InlineData("SI", 120, false)]
        public void MaterialAlcanzaSoloSiElBinCubreLaCaja(string newBackflush, int snp, bool alcanza)
        {
            Program.olsdos = 0;
            Program.newBackflush = newBackflush;

            DataTable mat = WorkS.ObtenerDatosPorWorkOrder(orden.WorkOrder, snp, snp);

            Assert.NotNull(mat);
            Assert.Equal(alcanza, WorkS.CheckMaterialsAvailability(mat));
        }

        // Without an open work order: an unknown part gives an empty table (not null, which
        // MenuOperador reads as a connection fault), and a work order already produced is no longer
        // offered; the WOPForm diagnostic lists it as completed.
        [Fact]
        public void SinWorkOrderAbiertaVaAlDiagnostico()
        {
            DataTable nada = WorkS.ObtenerDatosFiltradosPorNumeroParte("NO-EXISTE-" + orden.Key, "C001", 0, false);
            Assert.NotNull(nada);
            Assert.Empty(nada.Rows);
            Assert.Equal(0, Program.chequeo);

            orden.Sql("UPDATE \"@OPTM_PRODORDR\" SET \"U_O_PASSEDQTY\" = 48 WHERE \"DocEntry\" = " + orden.Key);
            Assert.Empty(WorkS.ObtenerDatosFiltradosPorNumeroParte(orden.Item, "C001", 0, false).Rows);

            DataTable diag = WorkS.BuscarWOsParaDiagnostico(orden.Item, true, 20);
            DataRow fila = Assert.Single(diag.Rows.Cast<DataRow>());
            Assert.Equal(orden.WorkOrder, fila["Work Order"].ToString());
            Assert.Equal("SI", fila["Coincide modelo estación"].ToString());
            Assert.Equal("SI", fila["Completada"].ToString());
            Assert.Equal("completada", fila["Estado filtro"].ToString());
        }

        // The work-order lookup with new_backflush=SI only takes parts SAP marks as OLS stations
        // (U_STATION_SFES = Y); for any other the diagnostic shows the KIOSKO block instead.
        [Theory]
        [InlineData("Y", true)]
        [InlineData("N", false)]
        public void NewBackflushSoloTomaPartesOls(string stationSfes, bool ols)
        {
            Program.newBackflush = "SI";
            orden.Sql("UPDATE \"OITM\" SET \"U_STATION_SFES\" = '" + stationSfes + "' WHERE \"ItemCode\" = '{item}'");

            DataTable wo = WorkS.ObtenerDatosIxnedorNewBackflushPorNumeroParte(orden.Item, "C001", 0, false, "", "");
            string bloqueo = WorkS.ObtenerMensajeEstacionNoOlsNewBackflush(orden.Item, "");

            Assert.Equal(ols ? 1 : 0, wo.Rows.Count);
            Assert.Equal(ols, bloqueo == string.Empty);
            if (!ols) Assert.Contains(orden.Item, bloqueo);
        }

        // "WO abiertas" (WOPForm): the open work orders of the station's models, from the source
        // MenuOperador picks for the station (plain SAP, OLS, new backflush).
        [Theory]
        [InlineData(0, "NO")]
        [InlineData(1, "NO")]
        [InlineData(1, "SI")]
        public void WoAbiertasListaLaOrdenDelModeloDeLaEstacion(int olsdos, string newBackflush)
        {
            Program.olsdos = olsdos;
            Program.newBackflush = newBackflush;

            DataTable dt = Program.ModoNewBackflushActivo()
                ? WorkS.ObtenerWOsAbiertasNewBackflush("C001")
                : Program.olsdos == 1 ? WorkS.ObtenerWOsAbiertasPorModelos("C001") : WorkS.ObtenerWOsAbiertasSap();

            DataRow fila = Assert.Single(dt.Rows.Cast<DataRow>(), r => r["Work Order"].ToString() == orden.WorkOrder);
            Assert.Equal(orden.Item, fila["Número Parte"].ToString());
            Assert.Equal(48m, Convert.ToDecimal(fila["FGCantPlan"]));
        }

        // Box report (SAP, OLS): the full box is reported to SAP as a production record with the lot
        // and operation of the work order, report_realease holds the release of its pieces, and the
        // next box number and released units advance.
        [Fact]
        public void CajaLlenaReportaASapYGuardaRelease()
        {
            DataTable wo = WorkS.ObtenerDatosFiltradosPorNumeroParte(orden.Item, "C001", 0, false);
            Assert.Equal(1, WorkS.ObtenerSiguienteCajaSap(orden.WorkOrder));

            Assert.True(WorkS.SendData(wo, Caja(orden.WorkOrder, 24), 0));

            DataRow sfes = Assert.Single(orden.Query("SELECT * FROM \"OPTM_SFES_MO\" WHERE \"OPTM_WO\" = '" + orden.WorkOrder + "'").Rows.Cast<DataRow>());
            Assert.Equal(24m, Convert.ToDecimal(sfes["OPTM_PASSEDQTY"]));
            Assert.Equal(10, Convert.ToInt32(sfes["OPTM_FROM_OPR"]));
            // SAP applies the box to the order, whose passed quantity the WO AVANCE bar shows.
            Assert.Equal(24, Convert.ToInt32(WorkS.ObtenerDatosFiltradosPorNumeroParte(orden.Item, "C001", 0, false).Rows[0]["FGCantOK"]));
            Assert.Equal("L-" + orden.WorkOrder, Program.lote);
            Assert.Equal(2, WorkS.ObtenerSiguienteCajaSap(orden.WorkOrder));

            using (var con = Conexion.ObtenerConexion())
            using (var cmd = new MySqlCommand("SELECT COUNT(*), MIN(box), MAX(box), MIN(sn) FROM report_realease WHERE work_order = @wo", con))
            {
                cmd.Parameters.AddWithValue("@wo", orden.WorkOrder);
                con.Open();
                using (var r = cmd.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(24, r.GetInt32(0));
                    Assert.Equal(1, r.GetInt32(1));
                    Assert.Equal(1, r.GetInt32(2));
                    Assert.Equal("RAN" + orden.Key, r.GetString(3));
                }
            }
            Assert.False(WorkS.PuedeRegistrar(orden.WorkOrder, 24));
            Assert.True(WorkS.PuedeRegistrar(orden.WorkOrder, 48));
        }

        // Box report in a multi-part slot (own SNP and printer, no OLS): the box goes to SAP on the
        // slot's own connection and its label carries the box number SAP now counts.
        [Fact]
        public void CajaLlenaDeSlotReportaASapConSuSnpYCaja()
        {
            Program.olsdos = 0;
            DataTable wo = WorkS.ObtenerDatosFiltradosPorNumeroParte(orden.Item, "C001", 0, false);

            Assert.True(WorkS.SendData(wo, Caja(orden.WorkOrder, 12), 0, 12, "PRINTERWO1", out int caja));

            Assert.Equal(1, caja);
            DataRow sfes = Assert.Single(orden.Query("SELECT * FROM \"OPTM_SFES_MO\" WHERE \"OPTM_WO\" = '" + orden.WorkOrder + "'").Rows.Cast<DataRow>());
            Assert.Equal(12m, Convert.ToDecimal(sfes["OPTM_PASSEDQTY"]));
            Assert.Equal("PRUEBA SAP", sfes["OPTM_TASKREMARK"].ToString());
        }

        // Box report retry: when SAP already took the box but its release was not saved (the pending
        // marker in respaldo.db), the rescan of the last piece saves the release and prints
        // without reporting the box to SAP a second time.
        [Fact]
        public void ReleasePendienteSeGuardaSinRepetirSap()
        {
            DataTable wo = WorkS.ObtenerDatosFiltradosPorNumeroParte(orden.Item, "C001", 0, false);
            ConsultaReporte.GuardarOlsReleasePendiente(orden.WorkOrder, orden.Item, 24, "L-" + orden.WorkOrder, orden.WorkOrder);

            Assert.True(WorkS.SendData(wo, Caja(orden.WorkOrder, 24), 0));

            Assert.Empty(orden.Query("SELECT 1 FROM \"OPTM_SFES_MO\" WHERE \"OPTM_WO\" = '" + orden.WorkOrder + "'").Rows);
            Assert.False(WorkS.PuedeRegistrar(orden.WorkOrder, 24));
            Assert.Null(ConsultaReporte.ObtenerOlsReleasePendiente(orden.WorkOrder, orden.Item));
            Assert.Equal("L-" + orden.WorkOrder, Program.lote);
        }

        // Box report with new_backflush=SI: the work order comes from the native order, the box goes
        // to the Ixnedor backflush, which issues the material and receives the pieces in SAP; the
        // label takes the operation serial and receipt batch from the movement log.
        [Fact]
        public void CajaLlenaConNewBackflushHaceBackflushEnIxnedor()
        {
            Program.newBackflush = "SI";
            Program.olsdos = 0;
            DataTable wo = WorkS.ObtenerDatosIxnedorNewBackflushPorNumeroParte(orden.Item, "C001", 0, false, "", "");
            Assert.Equal(orden.WorkOrder, Assert.Single(wo.Rows.Cast<DataRow>())["Work Order"].ToString());

            Assert.True(WorkS.SendData(wo, Caja(orden.WorkOrder, 24), 0));

            Assert.Equal(orden.WorkOrder + "-001", Program.operationSerial);
            Assert.Equal(orden.Item.Substring(0, 4) + orden.Item.Substring(orden.Item.Length - 4) + "-" + orden.Key, Program.lote);
            DataRow owor = orden.Query("SELECT \"CmpltQty\", \"Status\" FROM \"OWOR\" WHERE \"DocEntry\" = " + orden.Key).Rows[0];
            Assert.Equal(24m, Convert.ToDecimal(owor["CmpltQty"]));
            Assert.Equal("R", owor["Status"].ToString());
            Assert.Equal(76m, Convert.ToDecimal(orden.Query("SELECT SUM(\"OnHandQty\") FROM \"OBBQ\" WHERE \"ItemCode\" = '" + orden.Material + "'").Rows[0][0]));

            DataTable siguiente = WorkS.ObtenerDatosIxnedorNewBackflushPorNumeroParte(orden.Item, "C001", 0, false, "", "");
            Assert.Equal(24m, Convert.ToDecimal(siguiente.Rows[0]["FGCantOK"]));
        }

        // Rules beneath the Ixnedor backflush: more than the order still owes, or an order SAP
        // does not hold, is refused with the service's reason and changes nothing.
        [Theory]
        [InlineData(0, 49, "excede")]
        [InlineData(1, 24, "no existe")]
        public void BackflushFueraDePlanOSinOrdenSeRechaza(int docNumOffset, int cantidad, string motivo)
        {
            var ex = Assert.Throws<IxnedorApiException>(() => IxnedorApiClient.ReportBackflush(orden.Key + docNumOffset * 1000000, cantidad));

            Assert.Contains(motivo, ex.Message);
            Assert.Equal(0m, Convert.ToDecimal(orden.Query("SELECT \"CmpltQty\" FROM \"OWOR\" WHERE \"DocEntry\" = " + orden.Key).Rows[0][0]));
            Assert.Empty(orden.Query("SELECT 1 FROM \"@SELREREL_MOVLOG\" WHERE \"U_DocNum\" = " + orden.Key).Rows);
        }

        /// <summary>
        /// A work order of a test's own in the SAP stand-in, built under one random key: item
        /// BVXT{key} (SNP 24, OLS station) with one material MATT{key} in bin BIN-{key} holding
        /// `stock`; OptiPro order WO{key} of 48 pieces (operation 10, lot L-WO{key}) on sales order
        /// {key} of customer C001 (RAN RAN{key}, PO PO{key} line 1); the native order DocNum {key}
        /// (released, BOM version 1, variant A active in WIP02). Dispose removes all of it with the
        /// SAP and MySQL rows written for it.
        /// </summary>
        private sealed class SapOrden : IDisposable
        {
            public readonly int Key = new Random(Guid.NewGuid().GetHashCode()).Next(100000, 999999);
            public string Item => "BVXT" + Key;
            public string Material => "MATT" + Key;
            public string WorkOrder => "WO" + Key;

            public SapOrden(int stock)
            {
                Sql(@"
INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntItem"", ""InvntryUom"", ""U_MINIPACK"", ""U_SNP_ALTERNATIVE"",
  ""U_OPTM_PCSBYPALLET"", ""U_Etiqueta_individual"", ""U_One_Level_System"", ""U_Label_Simple_Description"", ""U_STATION_SFES"") VALUES
 ('{item}', 'PRUEBA SAP {k}', 'Y', 'PZA', 24, 12, 48, 'NO', 'SI', 'PRUEBA', 'Y'),
 ('{mat}', 'MATERIAL {k}', 'Y', 'PZA', NULL, NULL, NULL, NULL, NULL, NULL, NULL);
INSERT INTO ""ORDR"" VALUES ({k}, {k}, 'C001', 9, CURRENT_DATE - 1, 'PO{k}');
INSERT INTO ""RDR1"" VALUES ({k}, 0, '{item}', 48, 'O', CURRENT_DATE + 7, 'RAN{k}', 'PO{k}', 1, CURRENT_DATE + 7);
INSERT INTO ""@OPTM_PRODORDR"" VALUES ({k}, 'WO{k}', '{item}', 'PRUEBA SAP {k}', 'WIP02', 48, 0, 0, '{k}', 0, '1', '2', CURRENT_DATE, 800);
INSERT INTO ""@OPTM_PRODOPER"" VALUES ({k}, 1, 10);
INSERT INTO ""@OPTM_PRODMAT"" VALUES ({k}, 1, '{mat}', 'MATERIAL {k}', 48, 0, 48, 'WIP02', 'BIN-{k}', 'PZA', 1);
INSERT INTO ""OPTM_WO_BTCHSER"" VALUES ('WO{k}', 'L-WO{k}');
INSERT INTO ""OWOR"" VALUES ({k}, {k}, '{item}', 'PRUEBA SAP {k}', 'WIP02', 'R', 48, 0, 0, {k}, CURRENT_DATE + 7,
  CURRENT_DATE, CURRENT_DATE, 1, 'A', 'PO{k}', 1);
INSERT INTO ""WOR1"" VALUES ({k}, 0, '{mat}', 'MATERIAL {k}', 48, 0, 'WIP02');
INSERT INTO ""@IT_BOM_VERSIONS"" VALUES ({k}, '{item}', 'A', 'WIP02', 'ACTIVO');
INSERT INTO ""@IT_BOM_VER_LINES"" VALUES ('{k}-1', '{k}', '{mat}', 'BIN-{k}');
INSERT INTO ""OBIN"" VALUES ({k}, 'BIN-{k}', 'WIP02');
INSERT INTO ""OIBQ"" VALUES ('{mat}', {k}, 'WIP02', {stock});
INSERT INTO ""OBBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""DistNumber"", ""OnHandQty"") VALUES ('{mat}', {k}, 'WIP02', 'LM-{k}', {stock});"
                    .Replace("{stock}", stock.ToString()));
            }

            private string Expand(string sql)
            {
                return sql.Replace("{item}", Item).Replace("{mat}", Material).Replace("{k}", Key.ToString());
            }

            private static OdbcConnection Abrir()
            {
                var con = new OdbcConnection(ConfigurationManager.AppSettings["HanaConnectionString"]);
                con.Open();
                return con;
            }

            public void Sql(string sql)
            {
                using (var con = Abrir())
                using (var cmd = new OdbcCommand(Expand(sql), con))
                    cmd.ExecuteNonQuery();
            }

            public DataTable Query(string sql)
            {
                var dt = new DataTable();
                using (var con = Abrir())
                using (var da = new OdbcDataAdapter(Expand(sql), con))
                    da.Fill(dt);
                return dt;
            }

            public void Dispose()
            {
                Sql(@"
DELETE FROM ""OPTM_SFES_MO"" WHERE ""OPTM_WO"" = 'WO{k}';
DELETE FROM ""@SELREREL_MOVLOG"" WHERE ""U_DocNum"" = {k};
DELETE FROM ""OBBQ"" WHERE ""ItemCode"" = '{mat}';
DELETE FROM ""OIBQ"" WHERE ""ItemCode"" = '{mat}';
DELETE FROM ""OBIN"" WHERE ""AbsEntry"" = {k};
DELETE FROM ""@IT_BOM_VER_LINES"" WHERE ""U_VerCode"" = '{k}';
DELETE FROM ""@IT_BOM_VERSIONS"" WHERE ""Code"" = {k};
DELETE FROM ""WOR1"" WHERE ""DocEntry"" = {k};
DELETE FROM ""OWOR"" WHERE ""DocEntry"" = {k};
DELETE FROM ""OPTM_WO_BTCHSER"" WHERE ""OPTM_WONO"" = 'WO{k}';
DELETE FROM ""@OPTM_PRODMAT"" WHERE ""DocEntry"" = {k};
DELETE FROM ""@OPTM_PRODOPER"" WHERE ""DocEntry"" = {k};
DELETE FROM ""@OPTM_PRODORDR"" WHERE ""DocEntry"" = {k};
DELETE FROM ""RDR1"" WHERE ""DocEntry"" = {k};
DELETE FROM ""ORDR"" WHERE ""DocEntry"" = {k};
DELETE FROM ""OITM"" WHERE ""ItemCode"" IN ('{item}', '{mat}');");
                using (var con = Conexion.ObtenerConexion())
                using (var cmd = new MySqlCommand("DELETE FROM report_realease WHERE work_order = @wo", con))
                {
                    cmd.Parameters.AddWithValue("@wo", WorkOrder);
                    con.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
