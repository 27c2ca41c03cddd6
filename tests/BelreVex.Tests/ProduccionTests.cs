using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Xunit;
using static BelreVex.Tests.Formularios;

namespace BelreVex.Tests
{
    // MenuOperador's production flow as an operator runs it, driven
    // through the form's own handlers (txtModelo/txtCodigo KeyPress, imp_Click). The station is a
    // temporary respaldo.db made with the program's schema, in FRONTIER with WorkOrderSiNo=SI; the
    // model is the SAP stand-in's BVX-TEST-01 (stubs/sap/seed.sql: WO5001, SNP 24). Each test has a
    // station name of its own, by which its MySQL rows are removed afterwards. Modal prompts
    // (Alerta, ModeloCambio, Input, QaDefectScanForm) are answered as the supervisor or quality
    // inspector would, from a timer while they are shown. MenuOperador is a form: needs a display.
    public class ProduccionTests : IDisposable
    {
        const string Modelo = "BVX-TEST-01";
        static string Cs => ConfigurationManager.ConnectionStrings["MySQLConnection"].ConnectionString;

        readonly string db = Path.Combine(Path.GetTempPath(), "prod-" + Guid.NewGuid().ToString("N") + ".db");
        readonly string estacion = "PJT-" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        readonly string oldDb = Program.dbPath;
        readonly long sfesAntes = Sap("SELECT COALESCE(MAX(\"DocEntry\"), 0) FROM \"OPTM_SFES_MO\"");
        readonly List<MenuOperador> forms = new List<MenuOperador>();
        string Ing => estacion + "I";

        public ProduccionTests()
        {
            Local(EsquemaRespaldo());
            Local("INSERT INTO ModeloEstacion (modelo, snp, area, modeloCliente, descripcion, dimx, dimy) VALUES ('" + Modelo + "', 24, 'FRONTIER', 'CUST-PN-TEST-01', 'MODELO DE PRUEBA BVX', 5, 3);" +
                  "INSERT INTO Usuarios (Nomina, Nombre, TipoUsuario) VALUES ('" + Ing + "', 'Ing Prueba', 'Ingeniero'), ('" + estacion + "S', 'Sup Prueba', 'Supervisor'), ('" + estacion + "Q', 'Calidad Prueba', 'Operador');");
            Program.dbPath = db;
            Program.modo = "FRONTIER"; Program.estacion = estacion; Program.nombre = "Operador Prueba"; Program.nomina = estacion + "O";
            Program.workOrderSiNo = "SI"; Program.sap = 1; Program.olsdos = 0; Program.olsdosGeneral = 0; Program.newBackflush = "NO"; Program.sinBackflush = "NO";
            Program.inspeccion = "NO"; Program.ensam_inspeccion = "NO"; Program.labelsingle = "NO"; Program.unoporunosinqr = "NO";
            Program.QAIN = "NO"; Program.COM = "NO"; Program.tcp = "NO"; Program.tcpM = "NO"; Program.plc_tcps7net = "NO";
            Program.plc_tcpModbuschida = "NO"; Program.plc_modbusdouble = "NO"; Program.plc_fx3g_serial = "NO"; Program.readqrm28 = "NO";
            Program.finaIntegration = "NO"; Program.trazabilidad = "NO"; Program.espacio = "NO"; Program.sistemavision = "NO";
            Program.PartesSimultaneas = 1; Program.testing = 0; Program.OperatorScannerDeviceId = ""; Program.QaScannerDeviceId = ""; Program.Planta = "P2"; Program.chequeo = 0;
            Program.WO = ""; Program.snp = 0; Program.modelo = ""; Program.clientem = ""; Program.run = 0; Program.nominaCalidad = "";
            MultiRunProfileStore.RefreshGeneralDefaults();
            BelreVex.Services.SystemEventLogService.EnsureSchemaAndRetention();
        }

        public void Dispose()
        {
            foreach (var f in forms)
                try { Set(f, "_allowClose", true); f.Close(); f.Dispose(); } catch { }
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (f is WOPForm || f is dgvWO) try { f.Close(); } catch { }
            Pump(200);
            MySql("DELETE FROM Reporte WHERE numestacion = @e; DELETE FROM CajaLog WHERE Estacion = @e; DELETE FROM LogImpresionEtiquetasSingle WHERE estacion = @e; DELETE FROM Defecto WHERE NombreDefecto = 'PJT GOLPE'; DELETE FROM report_realease WHERE operator = @e;");
            Sap("DELETE FROM \"OPTM_SFES_MO\" WHERE \"DocEntry\" > " + sfesAntes);
            Program.dbPath = oldDb; Program.modelo = ""; Program.sap = 0; Program.modo = "FRONTIER"; Program.workOrderSiNo = "NO"; Program.testing = 0; Program.QAIN = "NO";
            Program.labelsingle = "NO"; Program.area = ""; Program.nominaCalidad = ""; Program.olsdos = 0; Program.olsdosGeneral = 0;
            MultiRunProfileStore.RefreshGeneralDefaults();
            SQLiteConnection.ClearAllPools();
            try { File.Delete(db); } catch { }
        }

        // ---------------------------------------------------------------- plumbing

        void Local(string sql)
        {
            using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            { c.Open(); using (var cmd = new SQLiteCommand(sql, c)) cmd.ExecuteNonQuery(); }
        }

        long LocalCount(string where)
        {
            using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM " + where, c)) { c.Open(); return Convert.ToInt64(cmd.ExecuteScalar()); }
        }

        object MySql(string sql)
        {
            using (var c = new MySqlConnection(Cs))
            using (var cmd = new MySqlCommand(sql, c)) { c.Open(); cmd.Parameters.AddWithValue("@e", estacion); return cmd.ExecuteScalar(); }
        }

        static long Sap(string sql)
        {
            using (var c = new OdbcConnection(ConfigurationManager.AppSettings["HanaConnectionString"]))
            using (var cmd = new OdbcCommand(sql, c)) { c.Open(); object o = cmd.ExecuteScalar(); return o == null || o == DBNull.Value ? 0 : Convert.ToInt64(o); }
        }

        static void Set(object o, string name, object v) =>
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(o, v);
        static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);

        /// <summary>Answers the first shown modal of type T (while a ShowDialog runs its loop).</summary>
        static System.Windows.Forms.Timer Answer<T>(Action<T> act) where T : Form
        {
            var t = new System.Windows.Forms.Timer { Interval = 150 };
            t.Tick += (s, e) =>
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                t.Stop();
                act(f);
            };
            t.Start();
            return t;
        }

        MenuOperador Abrir()
        {
            var f = new MenuOperador();
            forms.Add(f);
            f.Show();
            Pump(300);
            return f;
        }

        static void Iniciar(MenuOperador f, string scan = Modelo)
        {
            var txt = (TextBox)Get(f, "txtModelo");
            txt.Text = scan;
            Call(f, "txtModelo_KeyPress", txt, new KeyPressEventArgs((char)Keys.Return));
        }

        static void Escanear(MenuOperador f, string texto)
        {
            // The station refuses a second piece within the scan delay (0.5 s at least).
            Set(f, "lastRegisterTime", DateTime.MinValue);
            var txt = (TextBox)Get(f, "txtCodigo");
            txt.Text = texto;
            Call(f, "txtCodigo_KeyPress", txt, new KeyPressEventArgs((char)Keys.Return));
            Pump(150);
        }

        static List<int> Celdas(MenuOperador f) => (List<int>)Get(f, "estadoCeldas");

        /// <summary>A release of WO5001 in box `caja`, written by this test's station (as operator),
        /// older the lower the box; returns its QR, as long as an OLS release QR.</summary>
        string Release(int caja)
        {
            string qr = ("REL-" + estacion + "-" + caja).PadRight(196, '0');
            MySql("INSERT INTO report_realease (work_order, number_part, box, qr_code, operator, created, updated) VALUES ('WO5001', '" + Modelo + "', " + caja + ", '" + qr + "', @e, NOW() - INTERVAL " + (10 - caja) + " MINUTE, NOW() - INTERVAL " + (10 - caja) + " MINUTE)");
            return qr;
        }

        /// <summary>Answers each message box shown (while a modal loop runs) with OK, keeping its text.</summary>
        static System.Windows.Forms.Timer Mensajes(List<string> textos)
        {
            var t = new System.Windows.Forms.Timer { Interval = 150 };
            t.Tick += (s, e) =>
            {
                foreach (Form m in Application.OpenForms.Cast<Form>().Where(x => x.GetType().Name == "MessageBoxForm" && x.Visible).ToList())
                {
                    textos.Add((string)Get(m, "msgbox_text"));
                    m.Controls.OfType<Button>().First().PerformClick();
                }
            };
            t.Start();
            return t;
        }

        static void Teclear(Input inp, string qr)
        {
            var tb = (TextBox)Get(inp, "txtInput");
            tb.Text = qr;
            Call(inp, "txtInput_KeyPress", tb, new KeyPressEventArgs((char)Keys.Return));
        }

        MenuOperador AbrirConModelo(string scan = Modelo)
        {
            var f = Abrir();
            Iniciar(f, scan);
            Assert.True(Until(() => ((TextBox)Get(f, "txtCodigo")).Enabled && Program.WO == "WO5001" && Celdas(f).Count == 24, 20000),
                "El modelo no arrancó con WO5001 y su caja de 24.");
            return f;
        }

        // ---------------------------------------------------------------- model scan and work order

        // The model QR finds WO5001 in the SAP stand-in, checks its materials and draws the box
        // grid of the SNP with the fill bar of the order.
        [Fact]
        public void ModelScanFindsTheWorkOrderChecksMaterialsAndDrawsTheBox()
        {
            var f = AbrirConModelo();
            var materiales = f.dtMaterials;
            Assert.Equal(new[] { "MAT-CARCASA-01", "MAT-TORNILLO-M4", "MAT-ETIQUETA-01" },
                materiales.Rows.Cast<DataRow>().Select(r => r["Componente"].ToString()).Where(c => c.StartsWith("MAT-")).ToArray());
            Assert.Equal(24, Program.snp);
            Assert.True(((Panel)Get(f, "panelCaja")).Visible);
            Assert.All(Celdas(f), c => Assert.Equal(0, c));
            Assert.False(((TextBox)Get(f, "txtModelo")).Enabled);
        }

        // A model of the station with no open order in SAP is not started: the diagnostic of the
        // station's open orders (WOPForm) is shown instead.
        [Fact]
        public void ModelWithoutOpenWorkOrderShowsTheDiagnostic()
        {
            Local("INSERT INTO ModeloEstacion (modelo, snp, area) VALUES ('BVX-SINWO-" + estacion + "', 24, 'FRONTIER');");
            var f = Abrir();
            bool diagnostico = false;
            using (Answer<WOPForm>(w => { diagnostico = true; w.Close(); }))
            {
                Iniciar(f, "BVX-SINWO-" + estacion);
                Assert.True(Until(() => diagnostico, 40000), "No se mostró el diagnóstico de WO.");
            }
            Assert.Equal("", Program.WO);
            Assert.True(((TextBox)Get(f, "txtCodigo")).Enabled);
            Assert.Empty(Celdas(f));
        }

        // A station model whose own code starts with P and has one dash is looked up as it is:
        // with no open order it reaches the same diagnostic.
        [Fact]
        public void ModelCodeStartingWithPIsLookedUpAsIs()
        {
            string modelo = "PBVX-" + estacion.Substring(4);
            Local("INSERT INTO ModeloEstacion (modelo, snp, area) VALUES ('" + modelo + "', 24, 'FRONTIER');");
            var f = Abrir();
            bool diagnostico = false;
            using (Answer<WOPForm>(w => { diagnostico = true; w.Close(); }))
            {
                Iniciar(f, modelo);
                Assert.True(Until(() => diagnostico, 40000), "No se buscó la WO del modelo " + modelo + ".");
            }
            Assert.Equal("", Program.WO);
            Assert.True(((TextBox)Get(f, "txtCodigo")).Enabled);
        }

        // ---------------------------------------------------------------- part labels fill the box

        // Part labels fill the cells one by one into SQLite Procesada and MySQL Reporte; a repeated
        // label is refused; a wrong one raises Alerta until an engineer's badge ("$*") releases it;
        // a restart restores the box.
        [Fact]
        public void LabelsFillTheBoxRepeatsAndWrongCodesAreRefusedAndRestartRestores()
        {
            var f = AbrirConModelo();
            string s = estacion.Substring(4);
            for (int i = 1; i <= 3; i++) Escanear(f, "P" + Modelo + "-S" + s + i);
            Escanear(f, "P" + Modelo + "-S" + s + "2");
            Assert.Equal(new[] { 2, 2, 2, 0 }, Celdas(f).Take(4).Select(c => c == 0 ? 0 : 2).ToArray());
            Assert.True(Until(() => LocalCount("Procesada WHERE Estacion = '" + estacion + "'") == 3, 5000));
            Assert.True(Until(() => Convert.ToInt32(MySql("SELECT COUNT(*) FROM Reporte WHERE numestacion = @e AND WorkOrder = 'WO5001'")) == 3, 5000));

            bool alerta = false;
            using (Answer<Alerta>(a =>
            {
                alerta = true;
                var tb = (TextBox)Get(a, "tbNomina");
                tb.Text = estacion + "S$*"; // a supervisor is not enough
                Call(a, "tbNomina_KeyPress", tb, new KeyPressEventArgs((char)Keys.Return));
                Assert.True(a.Visible);
                tb.Text = Ing + "$*";
                Call(a, "tbNomina_KeyPress", tb, new KeyPressEventArgs((char)Keys.Return));
            }))
                Escanear(f, "ZZ-NO-ES-EL-MODELO");
            Assert.True(alerta, "La etiqueta equivocada no levantó Alerta.");
            Assert.Equal(3, (int)Get(f, "con"));

            // A restart: the station closes and a new run of the program opens it again.
            Set(f, "_allowClose", true); f.Close();
            Program.modelo = ""; Program.WO = ""; Program.run = 0; Program.snp = 0;
            var g = AbrirConModelo();
            Assert.True(Until(() => Celdas(g).Count(c => c != 0) == 3, 5000), "La caja no se restauró tras reiniciar.");
        }

        // After pieces of the order, "Actualizar" loads the JPH hour table and the row of
        // the current hour shows its text (Mono draws none in a row too short for its font).
        [Fact]
        public void JphHourTableShowsTheCurrentHourRow()
        {
            var f = AbrirConModelo();
            for (int i = 1; i <= 2; i++) Escanear(f, "P" + Modelo + "-J" + estacion.Substring(4) + i);
            Call(f, "actual_Click", null, EventArgs.Empty);
            var grid = ((Panel)Get(f, "PanelEnsJPH")).Controls[0].Controls.OfType<DataGridView>().Single();
            Assert.True(Until(() => grid.Visible && grid.Rows.Count == 24, 20000), "La tabla JPH no cargó sus horas.");
            var fila = grid.GetRowDisplayRectangle(grid.Rows.Cast<DataGridViewRow>().Single(r => true.Equals(r.Tag)).Index, false);
            Assert.True(Colores(grid, fila).Any(c => System.Drawing.Color.FromArgb(c).GetBrightness() > 0.5f),
                "La fila de la hora actual (" + fila.Height + " px) no muestra texto.");
        }

        // ---------------------------------------------------------------- full box: SAP and QA close

        // The piece that fills the box sends the receipt to the SAP stand-in, prints the box label
        // and asks quality for the box QR: a wrong QR is refused, the right one closes the box
        // (CajaLog) and opens an empty one.
        [Fact]
        public void FullBoxReportsToSapAndClosesOnTheRightQaScan()
        {
            Program.testing = 1; // station setting: the first piece leaves the box one short
            MultiRunProfileStore.RefreshGeneralDefaults();
            var f = AbrirConModelo();
            string s = estacion.Substring(4);
            bool refused = false;
            using (Answer<Input>(inp =>
            {
                var tb = (TextBox)Get(inp, "txtInput");
                tb.Text = "OTRO-*24-*24-*L1-*WO9999-1";
                Call(inp, "txtInput_KeyPress", tb, new KeyPressEventArgs((char)Keys.Return));
                refused = inp.Visible;
                tb.Text = Modelo + "-*24-*24-*" + (string.IsNullOrWhiteSpace(Program.lote) ? "L1" : Program.lote) + "-*WO5001-" + Program.box;
                Call(inp, "txtInput_KeyPress", tb, new KeyPressEventArgs((char)Keys.Return));
            }))
            {
                Escanear(f, "P" + Modelo + "-A" + s);
                Escanear(f, "P" + Modelo + "-B" + s);
                Assert.True(Until(() => Convert.ToInt32(MySql("SELECT COUNT(*) FROM CajaLog WHERE Estacion = @e AND Evento = 'QR_CAJA_ESCANEADO'")) == 1, 20000),
                    "La caja no se cerró con el QR de calidad.");
            }
            Assert.True(refused, "Un QR de otra caja fue aceptado.");
            Assert.True(Sap("SELECT COUNT(*) FROM \"OPTM_SFES_MO\" WHERE \"DocEntry\" > " + sfesAntes + " AND \"OPTM_WO\" = 'WO5001'") >= 1);
            Assert.True(Until(() => (int)Get(f, "con") == 0 && Celdas(f).All(c => c == 0), 5000), "No se abrió caja nueva.");
            // SAP applies the box to WO5001; the refresh after the box shows it on the WO AVANCE bar.
            Assert.True(Until(() => (int)Get(((Panel)Get(f, "panelProgreso")).Tag, "ok") >= 24, 20000), "La barra WO AVANCE no avanzó con la caja.");
        }

        // With OLS the quality scan of the full box must be the release QR of that box: the
        // release QR of an earlier box of the order is refused and the box stays open.
        [Fact]
        public void OlsFullBoxRefusesTheReleaseQrOfAnEarlierBox()
        {
            Program.testing = 1; Program.olsdos = Program.olsdosGeneral = 1; Program.nombre = estacion;
            MultiRunProfileStore.RefreshGeneralDefaults();
            string anterior = Release(1);
            var f = AbrirConModelo();
            string s = estacion.Substring(4);
            var mensajes = new List<string>();
            using (Answer<Input>(inp => Teclear(inp, anterior)))
            using (Mensajes(mensajes))
            {
                Escanear(f, "P" + Modelo + "-A" + s);
                Escanear(f, "P" + Modelo + "-B" + s);
                Assert.True(Until(() => mensajes.Any(m => m.Contains("no coincide con el último registrado")), 20000), "Se aceptó el QR de release de otra caja.");
            }
            Assert.Equal(0, Convert.ToInt32(MySql("SELECT COUNT(*) FROM CajaLog WHERE Estacion = @e AND Evento = 'QR_CAJA_ESCANEADO'")));
        }

        // With OLS, a model started on an order whose last pallet is incomplete asks for the QR of
        // the previous box: the release QR of an earlier box is refused, naming the last box's,
        // and the model does not start.
        [Fact]
        public void OlsModelStartRefusesAnEarlierBoxAsThePreviousBox()
        {
            Program.olsdos = Program.olsdosGeneral = 1;
            MultiRunProfileStore.RefreshGeneralDefaults();
            string caja1 = Release(1), caja2 = Release(2);
            var f = Abrir();
            var mensajes = new List<string>();
            using (Answer<Input>(inp => Teclear(inp, caja1)))
            using (Mensajes(mensajes))
            {
                Iniciar(f);
                Assert.True(Until(() => mensajes.Any(m => m.Contains(caja2)), 20000), "Se aceptó una caja anterior a la última.");
            }
            Assert.Equal("", Program.WO);
        }

        // ---------------------------------------------------------------- Imprimir: the single label

        // "Imprimir" asks for a supervisor: an engineer's nómina prints the single label into
        // PRINTERSINGLE, the area's counter advances and LogImpresionEtiquetasSingle gets the row.
        [Fact]
        public void ImprimirWithAnEngineerPrintsTheSingleLabelAndAdvancesTheCounter()
        {
            Program.labelsingle = "SI";
            MultiRunProfileStore.RefreshGeneralDefaults();
            var f = AbrirConModelo(Modelo + "$"); // with single labels the visual-aid QR starts the model
            Program.area = "HighlandOpal"; // an area whose labels carry the station counter
            string dir = Path.Combine(Environment.GetEnvironmentVariable("LABELS_PDF_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PDF"), "PRINTERSINGLE");
            int pdfs = Directory.Exists(dir) ? Directory.GetFiles(dir).Length : 0;
            using (Answer<ModeloCambio>(mc =>
            {
                var tb = (TextBox)Get(mc, "tbNomina");
                tb.Text = Ing;
                Call(mc, "Validar");
            }))
                Call(f, "imp_Click", null, EventArgs.Empty);
            Assert.True(Until(() => Convert.ToInt32(MySql("SELECT COUNT(*) FROM LogImpresionEtiquetasSingle WHERE estacion = @e AND resultado = 'CONTADOR_REGISTRADO' AND nomina_autorizador = '" + Ing + "'")) == 1, 15000),
                "No se registró la impresión individual.");
            Assert.Equal(1, LocalCount("highlandopaletiqueta WHERE numparte = '" + Modelo + "' AND contador = 1"));
            Assert.True(Until(() => Directory.GetFiles(dir).Length > pdfs, 15000), "La etiqueta no llegó a PRINTERSINGLE.");
        }

        // ---------------------------------------------------------------- printer-single QA

        // Printer-single QA: MODEL$ prints a live label, its scan waits for quality; QAPROCESSOK
        // counts it, QAPROCESSNG asks the defect in QaDefectScanForm, records it as NG and frees
        // the cell.
        [Fact]
        public void QaOkCountsThePieceAndQaNgRecordsTheScannedDefect()
        {
            Program.labelsingle = "SI"; Program.QAIN = "SI"; Program.nominaCalidad = estacion + "Q";
            MultiRunProfileStore.RefreshGeneralDefaults();
            MySql("INSERT INTO Defecto (NombreDefecto, Area) SELECT 'PJT GOLPE', 'FRONTIER' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM Defecto WHERE NombreDefecto = 'PJT GOLPE')");
            var f = Abrir();
            Iniciar(f, Modelo + "$");
            Assert.True(Until(() => Celdas(f).Count == 24, 20000));
            string etiqueta = "BVX-T EST-01+" + DateTime.Now.ToString("MM/dd/yyyy");

            Escanear(f, Modelo + "$");
            Assert.True(Until(() => Call(f, "GetOldestPrinterSinglePrintedLabel") != null, 10000), "MODEL$ no imprimió etiqueta viva.");
            Pump(800); // the printed label is scannable after the station's delay
            Escanear(f, etiqueta);
            Assert.NotNull(Get(f, "qaTemp"));
            Escanear(f, "QAPROCESSOK");
            Assert.True(Until(() => LocalCount("Procesada WHERE Estacion = '" + estacion + "'") == 1, 5000));
            Assert.Equal(1, (int)Get(f, "con"));

            Escanear(f, Modelo + "$");
            Assert.True(Until(() => Call(f, "GetOldestPrinterSinglePrintedLabel") != null, 10000), "MODEL$ no imprimió etiqueta viva.");
            Pump(800); // the printed label is scannable after the station's delay
            Escanear(f, etiqueta);
            string defecto = null;
            using (Answer<QaDefectScanForm>(q => Call(q, "TrySelect", "DEF:PJT GOLPE")))
                Escanear(f, "QAPROCESSNG");
            defecto = ((List<RegistroDefecto>)Get(f, "registrosDefectos")).Select(r => r.Defecto).LastOrDefault();
            Assert.Equal("PJT GOLPE", defecto);
            Assert.Null(Get(f, "qaTemp"));
            Assert.Equal(1, (int)Get(f, "con"));
            Assert.Equal(1, Celdas(f).Count(c => c != 0));
        }

        // The OK/NG QRs of the quality decision panel are read as QAPROCESSOK and QAPROCESSNG.
        [Fact]
        public void LosQrOkNgDelPanelDeCalidadSeLeen()
        {
            Program.labelsingle = "SI"; Program.QAIN = "SI"; Program.nominaCalidad = estacion + "Q";
            MultiRunProfileStore.RefreshGeneralDefaults();
            var f = Abrir();
            Iniciar(f, Modelo + "$");
            Assert.True(Until(() => Celdas(f).Count == 24, 20000));
            Escanear(f, Modelo + "$");
            Assert.True(Until(() => Call(f, "GetOldestPrinterSinglePrintedLabel") != null, 10000), "MODEL$ no imprimió etiqueta viva.");
            Pump(800); // the printed label is scannable after the station's delay
            Escanear(f, "BVX-T EST-01+" + DateTime.Now.ToString("MM/dd/yyyy"));
            Assert.NotNull(Get(f, "qaTemp"));

            var qr = new OpenCvSharp.QRCodeDetector();
            var leidos = ((Panel)Get(f, "panelcamaraIA")).Controls.OfType<Panel>()
                .SelectMany(c => c.Controls.OfType<PictureBox>())
                .Select(p =>
                {
                    using (var ms = new MemoryStream())
                    {
                        p.Image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        using (var img = OpenCvSharp.Cv2.ImDecode(ms.ToArray(), OpenCvSharp.ImreadModes.Color))
                            return qr.DetectAndDecode(img, out _);
                    }
                }).ToList();
            Assert.Equal(new[] { "QAPROCESSOK", "QAPROCESSNG" }, leidos);
        }

        // ---------------------------------------------------------------- rules beneath

        // Part-label formats per mode/area (TryParsePartWithSerialScan): dash format keeps three
        // model parts, the colon format the whole tag, and a Highland/OPAL area demands its marker.
        [Theory]
        [InlineData("FRONTIER", "PBVX-TEST-01-S0001", true, "BVX-TEST-01", "S0001")]
        [InlineData("FRONTIER", "PAB-12-X:SN9", true, "AB-12-X", "SN9")]
        [InlineData("FRONTIER", "PAB-12:SN9", false, "", "")]
        [InlineData("FRONTIER", "PBVX-TEST-01", false, "", "")]
        [InlineData("OPAL", "PABC-123:1T456", true, "ABC-123", "1T456")]
        [InlineData("OPAL", "PBVX-TEST-01-S0001", false, "", "")]
        [InlineData("Highland", "PABC-123-1T789", true, "ABC-123", "1T789")]
        public void PartLabelIsParsedByTheFormatOfTheArea(string area, string scan, bool ok, string modelo, string serial)
        {
            Program.area = area;
            var f = new MenuOperador(); forms.Add(f);
            object[] args = { scan, null, null };
            Assert.Equal(ok, (bool)Call(f, "TryParsePartWithSerialScan", args));
            Assert.Equal(modelo, args[1]);
            Assert.Equal(serial, args[2]);
        }

        // The part label as each mode reads it in the scan handler: FRONTIER keeps what is before
        // '+' and drops the space after the fifth character; a "P" label carries its serial;
        // INYECCION takes the serial from the third dash field; HIGH from the part after the space.
        [Theory]
        [InlineData("FRONTIER", "BVX-TEST-01", "BVX-T EST-01+12/13/2026", "")]
        [InlineData("FRONTIER", "BVX-TEST-01", "PBVX-TEST-01-S77", "S77")]
        [InlineData("INYECCION", "BVXINY01", "BVXINY01-L1-S77", "S77")]
        [InlineData("HIGH", "BVX-TEST-01", "BVX-TEST-01 000345", "000345")]
        public void PartLabelOfEachModeRegistersTheModelWithItsSerial(string modo, string modelo, string etiqueta, string serial)
        {
            Program.modo = modo; Program.sap = 0; Program.workOrderSiNo = "NO";
            MultiRunProfileStore.RefreshGeneralDefaults();
            Local("INSERT INTO ModeloEstacion (modelo, snp, area) SELECT '" + modelo + "', 24, '" + modo + "' WHERE NOT EXISTS (SELECT 1 FROM ModeloEstacion WHERE modelo = '" + modelo + "');");
            var f = Abrir();
            Iniciar(f, modelo);
            Assert.True(Until(() => ((TextBox)Get(f, "txtCodigo")).Enabled && Celdas(f).Count == 24, 10000), "El modelo no arrancó.");
            Escanear(f, etiqueta);
            Assert.True(Until(() => LocalCount("Procesada WHERE Estacion = '" + estacion + "' AND NumParte = '" + modelo + "' AND COALESCE(Parametro, '') = '" + serial + "'") == 1, 5000),
                "La etiqueta no se registró con su serial.");
            if (serial != "")
            {
                Escanear(f, etiqueta);
                Assert.Equal(1, (int)Get(f, "con"));
            }
        }

        // A SAP box QR is five "-*" fields whose fifth is WO-box with the dash inside.
        [Theory]
        [InlineData("BVX-TEST-01-*24-*24-*L1-*WO5001-3", true)]
        [InlineData("BVX-TEST-01-*24-*24-*L1-*WO5001", false)]
        [InlineData("BVX-TEST-01-*24-*24-*L1-*-3", false)]
        [InlineData("BVX-TEST-01-*24-*24-*WO5001-3", false)]
        [InlineData("a-*b-*c-*d-*X-1-*extra", true)]
        public void SapQrNeedsTheWorkOrderAndBoxInTheFifthField(string qr, bool esperado)
        {
            Assert.Equal(esperado, (bool)typeof(MenuOperador).GetMethod("EsSapQr", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { qr }));
        }

        // A label's serial is a duplicate when it is in the open box or already stored for the
        // part at this station, and not when it belongs to another station.
        [Fact]
        public void SerialIsDuplicateInTheBoxOrStoredForThePartAtTheStation()
        {
            var f = new MenuOperador(); forms.Add(f);
            string serial = "D" + estacion;
            Assert.False((bool)Call(f, "EsParametroDuplicado", serial, Modelo));
            ((List<Registro>)Get(f, "registrosTemporales")).Add(new Registro { NumSerie = Modelo, Parametro = serial, Fecha = DateTime.Now.ToString("yyyy-MM-dd") });
            Assert.True((bool)Call(f, "EsParametroDuplicado", " " + serial.ToLowerInvariant() + " ", Modelo));
            ((List<Registro>)Get(f, "registrosTemporales")).Clear();
            MySql("INSERT INTO Reporte (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, numestacion, numidpart) VALUES ('" + Modelo + "', CURDATE(), CURTIME(), 'WO5001', 1, 'FRONTIER', @e, '" + serial + "')");
            Assert.True((bool)Call(f, "EsParametroDuplicado", serial, Modelo));
            Program.estacion = estacion + "X";
            Assert.False((bool)Call(f, "EsParametroDuplicado", serial, Modelo));
        }

        // The piece takes the current cell (the blinking one with QAIN, the FINA cell first); an
        // index past the box is a full box; a refused last piece gives its cell back.
        [Fact]
        public void CellReservationTakesTheCurrentCellAndRefusesAFullBox()
        {
            var f = new MenuOperador(); forms.Add(f);
            Set(f, "estadoCeldas", new List<int> { 2, 0, 0, 0 });
            Set(f, "celdaActual", 1);
            Set(f, "celdaParpadeante", 3);
            Assert.True((bool)Call(f, "TryReserveCurrentBoxCell", -1));
            Assert.Equal(new[] { 2, 2, 0, 0 }, Celdas(f).ToArray());
            Program.QAIN = "SI";
            Assert.True((bool)Call(f, "TryReserveCurrentBoxCell", -1));
            Assert.Equal(new[] { 2, 2, 0, 2 }, Celdas(f).ToArray());
            Program.QAIN = "NO";
            Assert.True((bool)Call(f, "TryReserveCurrentBoxCell", 2));
            Assert.Equal(2, (int)Get(f, "celdaActual"));
            Set(f, "celdaActual", 3);
            Call(f, "RestoreLastReservedBoxCell");
            Assert.Equal(new[] { 2, 2, 0, 2 }, Celdas(f).ToArray());
            Assert.Equal(2, (int)Get(f, "celdaActual"));
            Set(f, "celdaActual", 4);
            Assert.False((bool)Call(f, "TryReserveCurrentBoxCell", -1));
        }
    }
}
