/*
 * Each test gets its own temporary folder holding a fresh respaldo.db, which the code under test
 * reaches because the constructor points Program.dbPath at it. An eight-character random suffix
 * keeps the test's nominas, models and painters apart from other rows on the shared MySQL server.
 * Each test queues its MySQL deletes in limpieza before inserting anything, and Dispose runs them
 * afterwards. The forms are driven by reflection: private controls and fields are set directly,
 * grid rows are selected, and handlers run through Ejecutar, which answers every message box and
 * returns the box texts. Results are then checked with the SQLite and MySQL scalar helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BelreVex.Ingeniero;
using BelreVex.Vision;
using MySql.Data.MySqlClient;
using Xunit;

namespace BelreVex.Tests
{
    // The user sync at login, Usuarios, Modelos / ModeloPaint and the data rules
    // beneath them, against MariaDB and a temporary respaldo.db. The forms are shown on the test
    // display; their message boxes are answered with their first button (OK / Yes).
    public sealed class DataTests : IDisposable
    {
        // The local tables these tests use, as Program.Main creates them in respaldo.db.
        private const string EsquemaLocal = @"
CREATE TABLE IF NOT EXISTS Usuarios (
  Nomina TEXT PRIMARY KEY,
  Nombre TEXT NOT NULL,
  TipoUsuario TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS ModeloEstacion (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  modelo TEXT NOT NULL,
  img BLOB,
  snp INTEGER NOT NULL DEFAULT 0,
  area TEXT,
  modeloCliente TEXT NULL,
  descripcion TEXT NULL,
  dimx DECIMAL(10,6),
  dimy DECIMAL(10,6),
  descripcionlabel TEXT,
  led TEXT,
  labelsingle TEXT NOT NULL DEFAULT 'NO',
  multi_slot INTEGER NOT NULL DEFAULT 0,
  espacio_pareado TEXT NOT NULL DEFAULT 'NO'
);
CREATE TABLE IF NOT EXISTS VisionColorProfile (
  modelo TEXT PRIMARY KEY,
  color_letras_esperado TEXT NOT NULL,
  color_pieza_esperado TEXT NOT NULL,
  letras_l_min REAL NOT NULL, letras_l_max REAL NOT NULL,
  letras_a_min REAL NOT NULL, letras_a_max REAL NOT NULL,
  letras_b_min REAL NOT NULL, letras_b_max REAL NOT NULL,
  pieza_l_min REAL NOT NULL, pieza_l_max REAL NOT NULL,
  pieza_a_min REAL NOT NULL, pieza_a_max REAL NOT NULL,
  pieza_b_min REAL NOT NULL, pieza_b_max REAL NOT NULL,
  porcentaje_letras_utiles REAL NOT NULL DEFAULT 0,
  porcentaje_pieza_util REAL NOT NULL DEFAULT 0,
  muestras_validas INTEGER NOT NULL DEFAULT 0,
  fecha_calibracion TEXT NOT NULL,
  activo INTEGER NOT NULL DEFAULT 1
);";

        /// <summary>
        /// Per-test folder under the system temp path; Dispose deletes it, and the local database
        /// goes with it.
        /// </summary>
        private readonly string carpeta;
        /// <summary>
        /// First 8 hex digits of a new GUID, upper-cased. The case matters: several tests pass a
        /// lower-cased copy to show that matching ignores case.
        /// </summary>
        private readonly string sufijo = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        /// <summary>
        /// Only server rows need cleanup, since local rows vanish with the folder. Each test adds
        /// its deletes before its inserts, so the rows are removed even when an assertion fails
        /// partway through.
        /// </summary>
        private readonly List<string> limpieza = new List<string>();
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the program's path
        /// before it is redirected; Dispose puts it back.
        /// </summary>
        private readonly string dbPathAnterior = Program.dbPath;

        public DataTests()
        {
            carpeta = Path.Combine(Path.GetTempPath(), "datatests-" + sufijo);
            Directory.CreateDirectory(carpeta);
            // Opening the new file creates it, and EsquemaLocal then adds the tables.
            // MultiRunProfile is not among them: the MultiRunProfile tests save once to create it.
            Program.dbPath = Path.Combine(carpeta, "respaldo.db");
            Local(EsquemaLocal);
        }

        public void Dispose()
        {
            foreach (string sql in limpieza) MySql(sql);
            Program.dbPath = dbPathAnterior;
            // Releases pooled SQLite connections so that none still holds respaldo.db when the
            // folder is deleted. If deletion still fails with an IOException, the folder is left
            // in temp.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(carpeta, true); } catch (IOException) { }
        }

        // ---- users synced from MySQL into SQLite at login ----

        [Fact]
        public void LoginSyncUpsertsServerUsersAndDeletesStaleLocalOnes()
        {
            // Three cases: a user on both sides whose local name and type differ, a user only on
            // the server, and a user only in SQLite.
            string nomina = "DT" + sufijo, nuevo = "DW" + sufijo, stale = "DX" + sufijo;
            // The stale user is never written to MySQL, so only the other two need server cleanup.
            limpieza.Add($"DELETE FROM Usuarios WHERE Nomina IN ('{nomina}','{nuevo}')");
            Assert.True(ConsultaUsuarios.Alta(nomina, "Nombre Servidor", "Operador"));
            Assert.True(ConsultaUsuarios.Alta(nuevo, "Ingeniero Nuevo", "Ingeniero"));
            // The local copy of nomina is given an old name and the other type, so the asserts
            // below prove the server values overwrite it.
            Local($"INSERT INTO Usuarios VALUES ('{nomina}','Nombre Viejo','Ingeniero'), ('{stale}','Baja','Operador')");

            ConsultaUsuarios.SincronizarUsuarios();

            // What Login then reads for the name and type it shows.
            var actualizado = Assert.Single(ConsultaUsuarios.buscar(nomina));
            Assert.Equal("Nombre Servidor", actualizado.Nombre);
            Assert.Equal("Operador", actualizado.tipoUsuario);
            Assert.Equal("Ingeniero", Assert.Single(ConsultaUsuarios.buscar(nuevo)).tipoUsuario);
            // The local-only user is removed by the sync, unlike local-only models at 910.
            Assert.False(ConsultaUsuarios.Existe(stale));
        }

        // ---- MenuIngeniero "Usuarios" ----

        [Fact]
        public void MenuUsuariosAddsModifiesAndDeletesUserAndPainter()
        {
            string nomina = "DU" + sufijo, pintor = "Pintor " + sufijo, pintor2 = "Pintor2 " + sufijo;
            limpieza.Add($"DELETE FROM Usuarios WHERE Nomina='{nomina}'");
            limpieza.Add($"DELETE FROM Pintores WHERE Nombre IN ('{pintor}','{pintor2}')");
            // Showing the form lets its load logic fill the grids before the fields are touched.
            using (var frm = Mostrar(new MenuUsuarios()))
            {
                Campo<TextBox>(frm, "txtNomina").Text = nomina;
                Campo<TextBox>(frm, "txtNombre").Text = "Usuario Prueba";
                Campo<ComboBox>(frm, "cboTipo").Text = "Operador";
                // The exact one-element array proves that adding shows only the success box.
                Assert.Equal(new[] { "Usuario agregado." }, Ejecutar(frm, "btnAgregar_Click"));
                Assert.Equal("Usuario Prueba", ConsultaUsuarios.Encontrar(nomina));

                // Selecting the row makes the form copy its values into the fields; 744 checks
                // that the type came back.
                Seleccionar(Campo<DataGridView>(frm, "gridUsuarios"), "Nomina", nomina);
                Assert.Equal("Operador", Campo<ComboBox>(frm, "cboTipo").Text);
                Campo<TextBox>(frm, "txtNombre").Text = "Usuario Cambiado";
                Assert.Equal(new[] { "Usuario modificado." }, Ejecutar(frm, "btnModificar_Click"));
                Assert.Equal("Usuario Cambiado", ConsultaUsuarios.Encontrar(nomina));

                Seleccionar(Campo<DataGridView>(frm, "gridUsuarios"), "Nomina", nomina);
                // Only the confirmation box appears, answered Yes; no further message follows the
                // delete.
                Assert.Equal(new[] { "¿Eliminar el usuario " + nomina + "?" }, Ejecutar(frm, "btnEliminar_Click"));
                Assert.Null(ConsultaUsuarios.Encontrar(nomina));

                Campo<TextBox>(frm, "txtPintor").Text = pintor;
                // Adding a painter shows no box when it succeeds.
                Assert.Empty(Ejecutar(frm, "btnAgregarPintor_Click"));
                Assert.True(ConsultaUsuarios.ExistePintor(pintor));

                Seleccionar(Campo<DataGridView>(frm, "gridPintores"), "Nombre", pintor);
                Campo<TextBox>(frm, "txtPintor").Text = pintor2;
                // The message boxes are not checked here; only the rename at 760-761 is.
                Ejecutar(frm, "btnModificarPintor_Click");
                Assert.False(ConsultaUsuarios.ExistePintor(pintor));
                Assert.True(ConsultaUsuarios.ExistePintor(pintor2));

                Seleccionar(Campo<DataGridView>(frm, "gridPintores"), "Nombre", pintor2);
                Assert.Equal(new[] { "¿Eliminar el pintor " + pintor2 + "?" }, Ejecutar(frm, "btnEliminarPintor_Click"));
                Assert.False(ConsultaUsuarios.ExistePintor(pintor2));
            }
        }

        [Fact]
        public void MenuUsuariosRefusesIncompleteUserAndRepeatedNominaOrPainter()
        {
            string nomina = "DR" + sufijo, nueva = "DN" + sufijo, pintor = "Pintor R" + sufijo;
            limpieza.Add($"DELETE FROM Usuarios WHERE Nomina IN ('{nomina}','{nueva}')");
            limpieza.Add($"DELETE FROM Pintores WHERE Nombre='{pintor}'");
            // A user and a painter that already exist on the server, to be repeated through the
            // form.
            Assert.True(ConsultaUsuarios.Alta(nomina, "Ya Registrado", "Operador"));
            Assert.True(ConsultaUsuarios.Altapintor(pintor));
            using (var frm = Mostrar(new MenuUsuarios()))
            {
                // No type chosen: refused before MySQL is touched.
                Campo<TextBox>(frm, "txtNomina").Text = nueva;
                Campo<TextBox>(frm, "txtNombre").Text = "Sin Tipo";
                // An empty type alone is enough to refuse; 784 shows that nothing was inserted.
                Campo<ComboBox>(frm, "cboTipo").Text = "";
                Assert.Equal(new[] { "Captura nómina, nombre y tipo de usuario." }, Ejecutar(frm, "btnAgregar_Click"));
                Assert.Null(ConsultaUsuarios.Encontrar(nueva));

                // A nómina already listed is refused (case aside) and the stored user is untouched.
                Campo<TextBox>(frm, "txtNomina").Text = nomina.ToLowerInvariant();
                Campo<ComboBox>(frm, "cboTipo").Text = "Ingeniero";
                Assert.Equal(new[] { "La nómina " + nomina.ToLowerInvariant() + " ya está registrada." }, Ejecutar(frm, "btnAgregar_Click"));
                Assert.Equal("Ya Registrado", ConsultaUsuarios.Encontrar(nomina));

                Campo<TextBox>(frm, "txtPintor").Text = pintor;
                Assert.Equal(new[] { "El pintor " + pintor + " ya está registrado." }, Ejecutar(frm, "btnAgregarPintor_Click"));
                // A count of exactly 1 shows that no second painter row was inserted.
                Assert.Equal(1, Convert.ToInt32(MySqlEscalar($"SELECT COUNT(*) FROM Pintores WHERE Nombre='{pintor}'")));
            }
        }

        [Fact]
        public void ConsultaUsuariosReportsMissingRowsAndRefusesDuplicateNomina()
        {
            string nomina = "DM" + sufijo, pintor = "Pintor M" + sufijo;
            limpieza.Add($"DELETE FROM Usuarios WHERE Nomina='{nomina}'");
            // Changing or deleting rows that do not exist returns false rather than throwing.
            Assert.False(ConsultaUsuarios.Modificar(nomina, "X", "Operador"));
            Assert.False(ConsultaUsuarios.Baja(nomina));
            Assert.False(ConsultaUsuarios.EditarPintor(pintor, pintor + "2"));
            Assert.False(ConsultaUsuarios.Bajapintor(pintor));
            Assert.Null(ConsultaUsuarios.Encontrar(nomina));

            Assert.True(ConsultaUsuarios.Alta(nomina, "Primero", "Operador"));
            // Called directly, without the form's check, a repeated nomina reaches the server and
            // fails with a MySqlException; 811 shows the first row survives.
            Assert.Throws<MySqlException>(() => ConsultaUsuarios.Alta(nomina, "Segundo", "Operador"));
            Assert.Equal("Primero", ConsultaUsuarios.Encontrar(nomina));
        }

        // ---- MenuIngeniero "Modelos" (Modelo, ModeloPaint in GP12) ----

        [Fact]
        public void ModeloChangesReachModeloEstacionAtTheNextLoginSync()
        {
            // otro gives the grid a second row, so the refusal after adding shows that neither row
            // is left selected.
            string modelo = "DJ-" + sufijo, otro = "DJA-" + sufijo;
            limpieza.Add($"DELETE FROM Modelo WHERE NombreModelo IN ('{modelo}','{otro}')");
            // The nulls leave client model, description, sizes and image empty on the server row.
            Assert.True(ConsultaModelo.Alta(otro, null, "10", "FINES", null, null, null, null));
            byte[] png = Png(Color.Orange);
            using (var frm = Mostrar(new Modelo()))
            {
                Campo<TextBox>(frm, "txtModelo").Text = modelo;
                Campo<TextBox>(frm, "txtSnp").Text = "12";
                Campo<ComboBox>(frm, "cboArea").Text = "ENSAMBLE";
                Campo<TextBox>(frm, "txtModeloCliente").Text = "CLI-" + sufijo;
                Campo<TextBox>(frm, "txtDescripcion").Text = "Pieza de prueba";
                Campo<TextBox>(frm, "txtAncho").Text = "40.5";
                Campo<TextBox>(frm, "txtAlto").Text = "20.25";
                // Sets the private image bytes as if a picture had been chosen.
                frm.GetType().GetField("imagen", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(frm, png);
                Assert.Equal(new[] { "Modelo agregado." }, Ejecutar(frm, "btnAgregar_Click"));
                // The reloaded grid leaves no other model in the fields for the next Modificar.
                Assert.Equal(new[] { "Selecciona el modelo a modificar." }, Ejecutar(frm, "btnModificar_Click"));

                // Adding lists the model at this station; its row is filled at the next sync,
                // which keeps the station-only columns.
                Assert.Equal(1L, LocalEscalar($"SELECT COUNT(*) FROM ModeloEstacion WHERE modelo='{modelo}'"));
                // labelsingle is a column only the station holds; 853 checks that the sync keeps
                // it.
                Local($"UPDATE ModeloEstacion SET labelsingle='SI' WHERE modelo='{modelo}'");
                Seleccionar(Campo<DataGridView>(frm, "grid"), "NombreModelo", modelo);
                Campo<TextBox>(frm, "txtSnp").Text = "24";
                Assert.Equal(new[] { "Modelo modificado." }, Ejecutar(frm, "btnModificar_Click"));

                // The sync copies the server's Modelo values (SNP 24 after the edit) into the
                // station's existing row.
                ConsultaModelo.SincronizarModeloEstacionDesdeSQLServer();
                Assert.True(ConsultaModelo.TryObtenerModeloEstacion(modelo, out var info));
                Assert.Equal(24, info.Snp);
                Assert.Equal("ENSAMBLE", info.Area);
                Assert.Equal("CLI-" + sufijo, info.ModeloCliente);
                Assert.Equal("Pieza de prueba", info.Descripcion);
                Assert.Equal(40.5, info.Ancho);
                Assert.Equal(20.25, info.Alto);
                Assert.Equal("SI", info.LabelSingle);
                // The image kept through the modification reaches the station.
                Assert.NotNull(info.Imagen);
                // Byte-for-byte equality with the PNG set at 832 proves the modification kept the
                // image instead of clearing it.
                Assert.Equal(png, (byte[])LocalEscalar($"SELECT img FROM ModeloEstacion WHERE modelo='{modelo}'"));

                Seleccionar(Campo<DataGridView>(frm, "grid"), "NombreModelo", modelo);
                // Deleting shows both the confirmation and the result box.
                Assert.Equal(new[] { "¿Eliminar el modelo " + modelo + "?", "Modelo eliminado." }, Ejecutar(frm, "btnEliminar_Click"));
                Assert.Equal(0, Convert.ToInt32(MySqlEscalar($"SELECT COUNT(*) FROM Modelo WHERE NombreModelo='{modelo}'")));
            }
        }

        [Fact]
        public void ModeloRefusesIncompleteOrRepeatedModel()
        {
            string modelo = "DJR-" + sufijo;
            limpieza.Add($"DELETE FROM Modelo WHERE NombreModelo='{modelo}'");
            // An existing model, to be repeated below in lower case.
            Assert.True(ConsultaModelo.Alta(modelo, null, "10", "ENSAMBLE", null, null, null, null));
            using (var frm = Mostrar(new Modelo()))
            {
                Campo<TextBox>(frm, "txtModelo").Text = "DJN-" + sufijo;
                // A non-numeric SNP is refused before any insert, as the count at 876 shows.
                Campo<TextBox>(frm, "txtSnp").Text = "doce";
                Campo<ComboBox>(frm, "cboArea").Text = "ENSAMBLE";
                Assert.Equal(new[] { "Captura el modelo, el SNP (número) y el área." }, Ejecutar(frm, "btnAgregar_Click"));
                Assert.Equal(0, Convert.ToInt32(MySqlEscalar($"SELECT COUNT(*) FROM Modelo WHERE NombreModelo='DJN-{sufijo}'")));

                Campo<TextBox>(frm, "txtModelo").Text = modelo.ToLowerInvariant();
                Campo<TextBox>(frm, "txtSnp").Text = "12";
                Assert.Equal(new[] { "El modelo " + modelo.ToLowerInvariant() + " ya existe." }, Ejecutar(frm, "btnAgregar_Click"));
                Assert.Equal(1, Convert.ToInt32(MySqlEscalar($"SELECT COUNT(*) FROM Modelo WHERE NombreModelo='{modelo}'")));

                // After "Limpiar" no model is selected.
                frm.GetType().GetMethod("Limpiar", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(frm, null);
                Campo<TextBox>(frm, "txtModelo").Text = modelo;
                Campo<TextBox>(frm, "txtSnp").Text = "12";
                Campo<ComboBox>(frm, "cboArea").Text = "ENSAMBLE";
                Assert.Equal(new[] { "Selecciona el modelo a modificar." }, Ejecutar(frm, "btnModificar_Click"));
            }
        }

        [Fact]
        public void ModeloEstacionSyncUpdatesOnlyTheModelsTheStationHolds()
        {
            // Three cases: a model on both sides, one only on the server, and one only at the
            // station.
            string enServidor = "DJS-" + sufijo, soloServidor = "DJO-" + sufijo, soloLocal = "DJL-" + sufijo;
            limpieza.Add($"DELETE FROM Modelo WHERE NombreModelo IN ('{enServidor}','{soloServidor}')");
            Assert.True(ConsultaModelo.Alta(enServidor, null, "8", "FINES", null, null, null, null));
            Assert.True(ConsultaModelo.Alta(soloServidor, null, "9", "FINES", null, null, null, null));
            // The local row for enServidor holds stale SNP, area, image and size plus multi_slot
            // 2; x'01' is a one-byte blob literal.
            Local($"INSERT INTO ModeloEstacion (modelo, snp, area, img, dimx, multi_slot) VALUES ('{enServidor}', 1, 'VIEJA', x'01', 3.5, 2), ('{soloLocal}', 5, 'LOCAL', NULL, NULL, 0)");

            ConsultaModelo.SincronizarModeloEstacionDesdeSQLServer();

            Assert.True(ConsultaModelo.TryObtenerModeloEstacion(enServidor, out var sincronizado));
            Assert.Equal(8, sincronizado.Snp);
            Assert.Equal("FINES", sincronizado.Area);
            // Alta at 897 sent null sizes and image, and these overwrite the local ones.
            Assert.Equal(0, sincronizado.Ancho);   // NULL on the server clears the local size
            Assert.Null(sincronizado.Imagen);       // and the local image
            Assert.Equal(2, sincronizado.MultiSlot); // station-only settings stay
            // A model held only by the server is not added to the station.
            Assert.False(ConsultaModelo.TryObtenerModeloEstacion(soloServidor, out _));
            // The station's own model is kept unchanged rather than deleted.
            Assert.True(ConsultaModelo.TryObtenerModeloEstacion(soloLocal, out var local));
            Assert.Equal(5, local.Snp);
            Assert.Equal("LOCAL", local.Area);
        }

        [Fact]
        public void ModeloPaintAdminsPaintModelsAndPartNumberImagesInGp12()
        {
            string modelo = "DJP-" + sufijo, renombrado = "DJP2-" + sufijo, otro = "DJPA-" + sufijo, numero = "DJNP-" + sufijo, otroNumero = "DJNA-" + sufijo;
            limpieza.Add($"DELETE FROM ModeloPaint WHERE NombreModelo IN ('{modelo}','{renombrado}','{otro}')");
            limpieza.Add($"DELETE FROM NoPaIMG WHERE NumParteClave IN ('{numero}','{otroNumero}')");
            // Existing rows give both grids other entries, so the empty results at 931 and 946
            // show that nothing is left selected.
            Assert.True(ConsultaModeloPintura.Alta(otro, null, "LINEA 2"));
            Assert.True(ConsultaModeloPintura.AltaNum(otroNumero, Png(Color.Red)));
            byte[] png = Png(Color.Blue), png2 = Png(Color.Green);
            const BindingFlags privado = BindingFlags.NonPublic | BindingFlags.Instance;
            using (var frm = Mostrar(new ModeloPaint()))
            {
                Campo<TextBox>(frm, "txtModelo").Text = modelo;
                Campo<ComboBox>(frm, "cboLinea").Text = "LINEA 1";
                // The private model image, set as if a file had been chosen.
                frm.GetType().GetField("imagenModelo", privado).SetValue(frm, png);
                Assert.Equal(new[] { "Modelo agregado." }, Ejecutar(frm, "btnAgregarModelo_Click"));
                // With no model selected, ModeloPaint shows no box, unlike Modelo, which asks for
                // a selection.
                Assert.Empty(Ejecutar(frm, "btnModificarModelo_Click")); // no other model left selected
                Campo<TextBox>(frm, "txtModelo").Text = modelo;
                Campo<ComboBox>(frm, "cboLinea").Text = "LINEA 1";
                Assert.Equal(new[] { "El modelo " + modelo + " ya existe." }, Ejecutar(frm, "btnAgregarModelo_Click"));

                Seleccionar(Campo<DataGridView>(frm, "gridModelos"), "NombreModelo", modelo);
                // Modificar with a new name renames the model; 939-940 show the old name is gone
                // and the image moved with it.
                Campo<TextBox>(frm, "txtModelo").Text = renombrado;
                Assert.Equal(new[] { "Modelo modificado." }, Ejecutar(frm, "btnModificarModelo_Click"));
                Assert.False(ConsultaModeloPintura.Existe(modelo));
                Assert.Equal(png, (byte[])MySqlEscalar($"SELECT Imagen FROM ModeloPaint WHERE NombreModelo='{renombrado}'"));

                // The first save inserts the part-number image, the next one replaces it.
                Campo<TextBox>(frm, "txtNumParte").Text = numero;
                // The part-number image is a separate private field from the model image.
                frm.GetType().GetField("imagenNumero", privado).SetValue(frm, png);
                Assert.Equal(new[] { "Imagen del número de parte guardada." }, Ejecutar(frm, "btnGuardarNumero_Click"));
                Assert.Empty(Ejecutar(frm, "btnEliminarNumero_Click")); // no other number left selected
                Campo<TextBox>(frm, "txtNumParte").Text = numero;
                frm.GetType().GetField("imagenNumero", privado).SetValue(frm, png2);
                Ejecutar(frm, "btnGuardarNumero_Click");
                // A single row holding png2 shows the second save replaced the first rather than
                // adding a row.
                Assert.Equal(1, Convert.ToInt32(MySqlEscalar($"SELECT COUNT(*) FROM NoPaIMG WHERE NumParteClave='{numero}'")));
                Assert.Equal(png2, (byte[])MySqlEscalar($"SELECT IMG FROM NoPaIMG WHERE NumParteClave='{numero}'"));

                // Deleting a part number needs only its text in the field, not a grid selection.
                Campo<TextBox>(frm, "txtNumParte").Text = numero;
                Assert.Equal(new[] { "¿Eliminar el número de parte " + numero + "?", "Número de parte eliminado." }, Ejecutar(frm, "btnEliminarNumero_Click"));
                Assert.False(ConsultaModeloPintura.ExisteNum(numero));

                Seleccionar(Campo<DataGridView>(frm, "gridModelos"), "NombreModelo", renombrado);
                Assert.Equal(new[] { "¿Eliminar el modelo " + renombrado + "?", "Modelo eliminado." }, Ejecutar(frm, "btnEliminarModelo_Click"));
                Assert.False(ConsultaModeloPintura.Existe(renombrado));
            }
        }

        // ---- VisionColorProfileStore (local colour profile per model) ----

        [Fact]
        public void VisionColorProfileKeepsOneRowPerModelAndRoundTrips()
        {
            string modelo = "VCP-" + sufijo;
            // The two profiles for the same model differ in letter colour, sample count and every
            // value Perfil derives from it.
            var primero = Perfil(modelo, "ROJO", 10);
            var segundo = Perfil(modelo, "NEGRO", 20);
            VisionColorProfileStore.Save(primero);
            VisionColorProfileStore.Save(segundo);

            // Saving twice leaves one row, and it holds the second profile.
            Assert.Equal(1, Convert.ToInt32(LocalEscalar($"SELECT COUNT(*) FROM VisionColorProfile WHERE modelo='{modelo}'")));
            var leido = VisionColorProfileStore.Get(modelo);
            Assert.Equal("NEGRO", leido.ColorLetrasEsperado);
            Assert.Equal(segundo.Letras.LMin, leido.Letras.LMin);
            Assert.Equal(segundo.Pieza.BMax, leido.Pieza.BMax);
            Assert.Equal(20, leido.MuestrasValidas);
            // The calibration time, which Perfil sets to whole seconds, comes back unchanged.
            Assert.Equal(segundo.FechaCalibracion, leido.FechaCalibracion);
            Assert.True(leido.IsValid);

            Assert.True(VisionColorProfileStore.Delete(modelo));
            Assert.False(VisionColorProfileStore.Delete(modelo));
            Assert.Null(VisionColorProfileStore.Get(modelo));
            // A blank model gives null, and an empty one is not deleted (987), without an
            // exception in either case.
            Assert.Null(VisionColorProfileStore.Get(" "));
            Assert.False(VisionColorProfileStore.Delete(""));
        }

        [Fact]
        public void VisionColorProfileWithUnreadableDateLoadsWithMinValue()
        {
            string modelo = "VCD-" + sufijo;
            VisionColorProfileStore.Save(Perfil(modelo, "ROJO", 5));
            // The date and activo are written straight into SQLite, bypassing Save, to get a date
            // the store cannot parse.
            Local($"UPDATE VisionColorProfile SET fecha_calibracion='sin fecha', activo=0 WHERE modelo='{modelo}'");
            var leido = VisionColorProfileStore.Get(modelo);
            Assert.Equal(DateTime.MinValue, leido.FechaCalibracion);
            Assert.False(leido.Activo);
            Assert.False(leido.IsValid);
        }

        // ---- MultiRunProfileStore (per station and model run settings) ----

        [Fact]
        public void MultiRunProfileRoundTripsPerStationAndModel()
        {
            // Program.estacion is shared static state, so it is saved here and restored in
            // finally.
            string estacion = Program.estacion;
            try
            {
                Program.estacion = "EST-" + sufijo;
                // The model has surrounding spaces and upper case, and IpTcp holds '=' and a
                // newline; all of these must survive storage.
                var perfil = new MultiRunProfile { Modelo = " MR-" + sufijo + " ", Com = "SI", Conteo = 3, IpTcp = "a=b\nc", AreaProyecto = "PINTURA" };
                MultiRunProfileStore.Save(perfil);
                perfil.Conteo = 4;
                MultiRunProfileStore.Save(perfil);

                // Loading with the trimmed, lower-cased name still finds the profile.
                Assert.True(MultiRunProfileStore.TryLoad("mr-" + sufijo.ToLowerInvariant(), out var leido));
                // The loaded Modelo is the lower-case text asked for, not the saved " MR-… ".
                Assert.Equal("mr-" + sufijo.ToLowerInvariant(), leido.Modelo);
                Assert.Equal("SI", leido.Com);
                Assert.Equal(4, leido.Conteo);
                Assert.Equal("a=b\nc", leido.IpTcp);
                Assert.Equal("PINTURA", leido.AreaProyecto);
                // The whole table holds one row: the second Save replaced the first instead of
                // adding another.
                Assert.Equal(1, Convert.ToInt32(LocalEscalar("SELECT COUNT(*) FROM MultiRunProfile")));

                Program.estacion = "OTRA-" + sufijo;
                // The same model under another station is not found, so the station is part of the
                // key.
                Assert.False(MultiRunProfileStore.TryLoad("MR-" + sufijo, out _));
            }
            finally { Program.estacion = estacion; }
        }

        [Fact]
        public void MultiRunProfileLoadsTheLastSavedWhenTheModelWasSavedInAnotherCase()
        {
            string estacion = Program.estacion;
            try
            {
                Program.estacion = "EST-" + sufijo;
                // Two saves whose model names differ only in case.
                MultiRunProfileStore.Save(new MultiRunProfile { Modelo = "MRC-" + sufijo, Conteo = 3 });
                MultiRunProfileStore.Save(new MultiRunProfile { Modelo = "mrc-" + sufijo.ToLowerInvariant(), Conteo = 4 });

                Assert.True(MultiRunProfileStore.TryLoad("MRC-" + sufijo, out var leido));
                // Loading under either spelling gives the most recent save (Conteo 4).
                Assert.Equal(4, leido.Conteo);
            }
            finally { Program.estacion = estacion; }
        }

        [Fact]
        public void MultiRunProfileRefusesBlankModelOrStation()
        {
            string estacion = Program.estacion;
            try
            {
                Program.estacion = "EST-" + sufijo;
                Assert.False(MultiRunProfileStore.TryLoad(" ", out var nada));
                Assert.Null(nada);
                // Saving an empty model throws ArgumentException, and saving with an empty station
                // (1058) throws InvalidOperationException, whereas loading in these cases simply
                // returns false.
                Assert.Throws<ArgumentException>(() => MultiRunProfileStore.Save(new MultiRunProfile { Modelo = "" }));
                Program.estacion = "";
                Assert.False(MultiRunProfileStore.TryLoad("MR-" + sufijo, out _));
                Assert.Throws<InvalidOperationException>(() => MultiRunProfileStore.Save(new MultiRunProfile { Modelo = "MR-" + sufijo }));
            }
            finally { Program.estacion = estacion; }
        }

        [Fact]
        public void MultiRunProfileLoadSkipsUnknownAndUnreadableLines()
        {
            string estacion = Program.estacion;
            try
            {
                Program.estacion = "EST-" + sufijo;
                // Encodes text the way the stored lines carry values: key=Base64 of the UTF-8
                // bytes.
                string b64(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
                // Save once so the table exists, then store text written by another version.
                MultiRunProfileStore.Save(new MultiRunProfile { Modelo = "MRX-" + sufijo });
                // In order: an unknown key, a number that is not numeric, a valid value, a line
                // with no '=', and a value that is not valid Base64.
                string texto = string.Join("\n", "Retirado=" + b64("x"), "Conteo=" + b64("tres"), "Com=" + b64("SI"), "sinigual", "Tcp=%%%");
                // No WHERE clause is needed; the table holds only the row saved above.
                Local($"UPDATE MultiRunProfile SET configuracion='{texto}'");

                Assert.True(MultiRunProfileStore.TryLoad("MRX-" + sufijo, out var leido));
                // Unreadable lines leave their defaults in place: Conteo 0, Tcp "NO", and
                // AreaProyecto "ENSAMBLE", since it is absent. The valid Com line is still read.
                Assert.Equal(0, leido.Conteo);
                Assert.Equal("SI", leido.Com);
                Assert.Equal("NO", leido.Tcp);
                Assert.Equal("ENSAMBLE", leido.AreaProyecto);
            }
            finally { Program.estacion = estacion; }
        }

        [Fact]
        public void MultiRunProfileApplyNormalisesIntoTheStationSettings()
        {
            // Snapshot of every writable public static field of Program, since Apply writes
            // several of them; finally restores all of them.
            var antes = typeof(Program).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => !f.IsInitOnly && !f.IsLiteral).ToDictionary(f => f, f => f.GetValue(null));
            try
            {
                // Each value tests one rule: " si " is trimmed and upper-cased, Conteo 0 becomes
                // counter mode 1, a blank area becomes "ENSAMBLE", null IpTcp becomes "", "si"
                // gives olsdos 1, and an unknown Tcp value becomes "NO".
                MultiRunProfileStore.Apply(new MultiRunProfile { Com = " si ", Conteo = 0, AreaProyecto = " ", IpTcp = null, OlsDos = "si", Tcp = "quizá" });
                Assert.Equal("SI", Program.COM);
                Assert.Equal(1, Program.modo_activocontador);
                Assert.Equal("ENSAMBLE", Program.proyectoarea);
                Assert.Equal("", Program.iptcp);
                Assert.Equal(1, Program.olsdos);
                Assert.Equal("NO", Program.tcp);
            }
            finally
            {
                foreach (var campo in antes) campo.Key.SetValue(null, campo.Value);
            }
        }

        // ---- plumbing ----

        private static VisionColorProfile Perfil(string modelo, string letras, int muestras)
        {
            // muestras feeds the letters' LMin, the part's BMax and the seconds of the date, so
            // profiles built with different counts differ there. It must stay within 0..59 for the
            // date to be valid.
            return new VisionColorProfile
            {
                Modelo = modelo,
                ColorLetrasEsperado = letras,
                ColorPiezaEsperado = "GRIS",
                Letras = new VisionLabRange { LMin = muestras, LMax = 200, AMin = 100, AMax = 150, BMin = 90, BMax = 160 },
                Pieza = new VisionLabRange { LMin = 5, LMax = 100, AMin = 110, AMax = 140, BMin = 100, BMax = 150.5 + muestras },
                PorcentajeLetrasUtiles = 0.75,
                PorcentajePiezaUtil = 0.5,
                MuestrasValidas = muestras,
                FechaCalibracion = new DateTime(2026, 1, 2, 3, 4, muestras),
                Activo = true
            };
        }

        private static byte[] Png(Color color)
        {
            // An 8x6 PNG filled with one colour, so images of different colours compare unequal
            // byte for byte.
            using (var bmp = new Bitmap(8, 6))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        private static T Mostrar<T>(T form) where T : Form
        {
            form.Show();
            // Lets the form's load and grid binding run before the test reads or sets controls.
            Application.DoEvents();
            return form;
        }

        private static T Campo<T>(object form, string nombre)
        {
            // Reads a private instance field by name. A wrong name makes GetField return null, so
            // the call fails with a NullReferenceException.
            return (T)form.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Seleccionar(DataGridView grid, string columna, string valor)
        {
            // Processes pending messages so the grid's rows exist. First throws if no row has the
            // value.
            Application.DoEvents();
            DataGridViewRow fila = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[columna].Value) == valor);
            grid.ClearSelection();
            // Both the current cell and the selected flag are set, so code reading either the
            // current row or the selected rows sees this row.
            grid.CurrentCell = fila.Cells[columna];
            fila.Selected = true;
        }

        // Runs an event handler of the form and answers each message box it opens with its first
        // button (OK / Yes); returns the texts of those boxes.
        private static List<string> Ejecutar(Form form, string manejador)
        {
            var textos = new List<string>();
            var atendidos = new HashSet<Form>();
            using (var reloj = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // The handler runs on this thread, and a message box it opens runs a modal loop
                // that still delivers these ticks, which is how each box gets answered.
                reloj.Tick += (s, e) =>
                {
                    // Boxes are found by the Windows Forms message box type name and read through
                    // its private text field.
                    foreach (Form caja in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        // A box still open at the next tick is skipped, so it is neither recorded
                        // nor clicked twice.
                        if (!atendidos.Add(caja)) continue;
                        textos.Add((string)caja.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caja));
                        caja.Controls.OfType<Button>().First().PerformClick();
                    }
                };
                reloj.Start();
                // Calls the private handler with the form as sender. An exception it throws
                // arrives wrapped in a TargetInvocationException.
                form.GetType().GetMethod(manejador, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
                // A handler that opens no box returns without any tick, giving an empty list.
                reloj.Stop();
            }
            // Processes the messages left by closed boxes and grid reloads before the test
            // continues.
            Application.DoEvents();
            return textos;
        }

        private static void Local(string sql)
        {
            // Each call opens a new connection to the current Program.dbPath, so these helpers
            // always use the test's temporary database.
            using (var con = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            using (var cmd = new SQLiteCommand(sql, con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private static object LocalEscalar(string sql)
        {
            using (var con = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            using (var cmd = new SQLiteCommand(sql, con))
            {
                con.Open();
                // For COUNT(*) this returns a 64-bit integer, which callers compare as 1L or pass
                // through Convert.ToInt32.
                return cmd.ExecuteScalar();
            }
        }

        private static void MySql(string sql)
        {
            // The program's own server connection; it is opened here and disposed after the
            // statement.
            using (var con = Conexion.ObtenerConexion())
            using (var cmd = new MySqlCommand(sql, con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private static object MySqlEscalar(string sql)
        {
            using (var con = Conexion.ObtenerConexion())
            using (var cmd = new MySqlCommand(sql, con))
            {
                con.Open();
                return cmd.ExecuteScalar();
            }
        }
    }
}
