/*
 * Windows Forms editor for the MultiRun profile of each part number, opened through Mostrar only
 * after an engineering password check. On load it fills two combo boxes with part numbers from the
 * ModeloEstacion table of the SQLite database at Program.dbPath. Picking one loads that profile,
 * either the stored one or a new one from MultiRunProfileStore.FromCurrent seeded with legacy
 * ModeloEstacion columns, into a three-column grid with one row per Fields entry, read and written
 * by reflection. Save and Copy ask for the password again, copy the grid back into the profile,
 * store it through MultiRunProfileStore and write the slot and paired-space values back to
 * ModeloEstacion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace BelreVex.Ingeniero
{
    public sealed class FrmMultiRunProfiles : Form
    {
        /// <summary>
        /// Profile being edited. It stays null until the first LoadProfile and is replaced each
        /// time the part-number selection changes.
        /// </summary>
        private MultiRunProfile _profile;
        private readonly string _initialModel;
        /// <summary>
        /// _modelos chooses the profile shown in the grid; _copiarDestino chooses the part number
        /// that Copy writes to.
        /// </summary>
        private readonly ComboBox _modelos=new ComboBox(),_copiarDestino=new ComboBox();
        private readonly DataGridView _grid=new DataGridView();
        /// <summary>
        /// Grid row order and the set of copied properties. Each entry must name a MultiRunProfile
        /// property and be a key in FriendlyName's dictionary, because both are looked up without
        /// fallback.
        /// </summary>
        private static readonly string[] Fields=new[]{"OlsDos","Inspeccion","EnsambleInspeccion","LabelSingle","Com","Trazabilidad","Carga","Espacio","UnoPorUno","Qain","AreaProyecto","SistemaVision","Conteo","SnpDifferent","Tcp","TcpM","IpTcp","IpCamaraQr","PlcS7Net","PlcModbusChida","PlcModbusDouble","PlcFx3gSerial","ReadQrM28","FinaIntegration","MultiSlot","EspacioPareado"};
        public FrmMultiRunProfiles(string modeloInicial=null)
        {
            _initialModel=modeloInicial;
            Text="Configuración MultiRun por número de parte";StartPosition=FormStartPosition.CenterParent;Size=new System.Drawing.Size(960,690);MinimumSize=new System.Drawing.Size(760,520);
            BackColor=System.Drawing.Color.FromArgb(31,38,46);ForeColor=System.Drawing.Color.White;
            Panel top=new Panel{Dock=DockStyle.Top,Height=86,Padding=new Padding(12),BackColor=System.Drawing.Color.FromArgb(45,55,66)};
            var modeloLbl=new Label{Text="Número de parte:",AutoSize=true,Location=new System.Drawing.Point(12,16),ForeColor=System.Drawing.Color.White};
            _modelos.DropDownStyle=ComboBoxStyle.DropDownList;_modelos.Location=new System.Drawing.Point(125,12);_modelos.Size=new System.Drawing.Size(310,27);
            // Changing the selection reloads the grid. This also fires when LoadModels binds the
            // list and sets the initial selection, so the first profile loads without a click.
            _modelos.SelectedIndexChanged+=(s,e)=>LoadProfile();top.Controls.Add(modeloLbl);top.Controls.Add(_modelos);
            var save=new Button{Text="Guardar",Location=new System.Drawing.Point(450,10),Size=new System.Drawing.Size(100,30)};save.Click+=(s,e)=>Save();top.Controls.Add(save);
            var copyLbl=new Label{Text="Copiar a:",AutoSize=true,Location=new System.Drawing.Point(12,53),ForeColor=System.Drawing.Color.White};
            _copiarDestino.DropDownStyle=ComboBoxStyle.DropDownList;_copiarDestino.Location=new System.Drawing.Point(125,49);_copiarDestino.Size=new System.Drawing.Size(310,27);
            var copy=new Button{Text="Copiar perfil",Location=new System.Drawing.Point(450,48),Size=new System.Drawing.Size(100,30)};copy.Click+=(s,e)=>Copy();
            top.Controls.Add(copyLbl);top.Controls.Add(_copiarDestino);top.Controls.Add(copy);Controls.Add(top);
            _grid.Dock=DockStyle.Fill;
            _grid.BackgroundColor=System.Drawing.Color.FromArgb(31,38,46);_grid.AllowUserToAddRows=false;_grid.RowHeadersVisible=false;
            _grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;_grid.EnableHeadersVisualStyles=false;
            _grid.ColumnHeadersDefaultCellStyle.BackColor=System.Drawing.Color.FromArgb(0,112,173);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor=System.Drawing.Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font=new System.Drawing.Font("Segoe UI",10,System.Drawing.FontStyle.Bold);
            _grid.DefaultCellStyle.ForeColor=System.Drawing.Color.Black;
            _grid.DefaultCellStyle.BackColor=System.Drawing.Color.White;
            _grid.DefaultCellStyle.SelectionBackColor=System.Drawing.Color.FromArgb(0,112,173);
            _grid.DefaultCellStyle.SelectionForeColor=System.Drawing.Color.White;
            _grid.AlternatingRowsDefaultCellStyle.BackColor=System.Drawing.Color.FromArgb(238,244,248);
            _grid.DefaultCellStyle.Font=new System.Drawing.Font("Segoe UI",10);_grid.RowTemplate.Height=30;_grid.ColumnHeadersHeight=34;
            // Column 1 holds the display name, and every handler maps a row back to its property
            // through that text, so the first two columns stay read-only.
            _grid.Columns.Add("Seccion","Sección");_grid.Columns.Add("Campo","Opción del flujo");_grid.Columns.Add("Valor","Valor para este número de parte");
            _grid.Columns[0].FillWeight=24;_grid.Columns[1].FillWeight=46;_grid.Columns[2].FillWeight=30;
            _grid.Columns[0].ReadOnly=true;_grid.Columns[1].ReadOnly=true;
            _grid.CellBeginEdit+=Grid_CellBeginEdit;
            _grid.RowPrePaint+=Grid_RowPrePaint;
            // Reading the models waits for Load so the database query runs when the form is shown
            // rather than when it is built.
            Controls.Add(_grid);Load+=(s,e)=>LoadModels();
        }
        /// <summary>
        /// Asks for the password before building the form. On a wrong or cancelled entry it shows a
        /// warning and never opens the editor.
        /// </summary>
        public static void Mostrar(IWin32Window owner,string modeloInicial=null)
        {
            if(!SolicitarPassword(owner))
            {
                MessageBox.Show("Contraseña incorrecta.","Configuración MultiRun",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
                return;
            }
            using(var f=new FrmMultiRunProfiles(modeloInicial))f.ShowDialog(owner);
        }
        private static bool SolicitarPassword(IWin32Window owner)
        {
            // A throwaway modal dialog. Enter triggers the Aceptar button through AcceptButton,
            // and closing the window gives a result other than OK, which counts as a failure.
            using(Form dialog=new Form{Text="Contraseña de ingeniería",StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,ClientSize=new System.Drawing.Size(300,110),MaximizeBox=false,MinimizeBox=false})
            {
                TextBox txt=new TextBox{PasswordChar='*',Location=new System.Drawing.Point(20,20),Width=260};
                Button ok=new Button{Text="Aceptar",DialogResult=DialogResult.OK,Location=new System.Drawing.Point(105,58),Width=90};
                dialog.Controls.Add(txt);dialog.Controls.Add(ok);dialog.AcceptButton=ok;
                // Succeeds only when the dialog returned OK and the typed text exactly matches the
                // EngineeringConfigPassword app setting.
                return dialog.ShowDialog(owner)==DialogResult.OK && txt.Text==System.Configuration.ConfigurationManager.AppSettings["EngineeringConfigPassword"];
            }
        }
        /// <summary>
        /// Prompts again on every call. Save, Copy and each attempt to edit SNP diferente each
        /// require their own entry.
        /// </summary>
        private bool Authorized()
        {
            return SolicitarPassword(this);
        }
        private void LoadModels(){
            var models=new List<ModeloItem>();
            // Only rows with a non-blank modelo are listed, sorted by modelo, and both columns are
            // trimmed for display.
            using(var cn=new SQLiteConnection("Data Source="+Program.dbPath+";Version=3;")){cn.Open();using(var cmd=new SQLiteCommand("SELECT modelo, COALESCE(descripcion,'') FROM ModeloEstacion WHERE TRIM(COALESCE(modelo,''))<>'' ORDER BY modelo",cn))using(var r=cmd.ExecuteReader())while(r.Read())models.Add(new ModeloItem{Modelo=r[0].ToString().Trim(),Descripcion=r[1].ToString().Trim()});}
            // Each combo box gets its own list copy so that selecting in one does not move the
            // selection in the other.
            _modelos.DataSource=models.ToList();_copiarDestino.DataSource=models.ToList();
            // The initial model is matched ignoring case. If nothing matches, SelectedItem becomes
            // null and the fallback below picks the first entry.
            if(!string.IsNullOrWhiteSpace(_initialModel))_modelos.SelectedItem=models.FirstOrDefault(x=>string.Equals(x.Modelo,_initialModel,StringComparison.OrdinalIgnoreCase));
            if(_modelos.SelectedIndex<0 && models.Count>0)_modelos.SelectedIndex=0;
        }
        private void LoadProfile(){
            // Nothing happens while no part number is selected, which leaves _profile and the grid
            // as they were.
            var modelo=(_modelos.SelectedItem as ModeloItem)?.Modelo;if(string.IsNullOrWhiteSpace(modelo))return;
            bool existing;MultiRunProfile loaded;
            existing=MultiRunProfileStore.TryLoad(modelo,out loaded);
            // Modelo is overwritten with the selected part number, whichever path produced the
            // profile.
            _profile=existing?loaded:MultiRunProfileStore.FromCurrent(modelo);_profile.Modelo=modelo;
            // Rebuilds every row from Fields by reading the property of the same name through
            // reflection, then formats it with DisplayValue.
            _grid.Rows.Clear();foreach(string field in Fields)AddFieldRow(field,DisplayValue(field,typeof(MultiRunProfile).GetProperty(field).GetValue(_profile,null)));
            // Only profiles not yet stored take the legacy columns; a stored profile keeps its own
            // values.
            if(!existing)LoadLegacyModelOptions(modelo);
        }
        private void LoadLegacyModelOptions(string modelo)
        {
            // Looks up the model ignoring case and takes the first matching row. A NULL multi_slot
            // becomes 0, and when no row matches the profile is left unchanged.
            using(var cn=new SQLiteConnection("Data Source="+Program.dbPath+";Version=3;")){cn.Open();using(var cmd=new SQLiteCommand("SELECT labelsingle, multi_slot, espacio_pareado FROM ModeloEstacion WHERE modelo=@m COLLATE NOCASE LIMIT 1",cn)){cmd.Parameters.AddWithValue("@m",modelo);using(var r=cmd.ExecuteReader())if(r.Read()){_profile.LabelSingle=Program.NormalizeSiNo(r["labelsingle"]);_profile.MultiSlot=r["multi_slot"]==DBNull.Value?0:Convert.ToInt32(r["multi_slot"]);_profile.EspacioPareado=Program.NormalizeSiNo(r["espacio_pareado"]);}}}
            // Refreshes only the value cells of the three rows just overwritten; every other row
            // keeps what LoadProfile put there.
            foreach(DataGridViewRow row in _grid.Rows){string field=FieldFromFriendlyName(Convert.ToString(row.Cells[1].Value));if(field=="LabelSingle"||field=="MultiSlot"||field=="EspacioPareado")row.Cells[2].Value=DisplayValue(field,typeof(MultiRunProfile).GetProperty(field).GetValue(_profile,null));}
        }
        /// <summary>
        /// Copies every grid value back into _profile. Integer properties go through
        /// ParseIntegerValue, so "2 - Derecho" stores 2; every other property stores the trimmed
        /// text, and an empty cell stores "".
        /// </summary>
        private void ReadGrid(){
            foreach(DataGridViewRow row in _grid.Rows){
                string field=FieldFromFriendlyName(Convert.ToString(row.Cells[1].Value));
                var p=typeof(MultiRunProfile).GetProperty(field);
                if(p==null)continue;
                string value=Convert.ToString(row.Cells[2].Value??"").Trim();
                p.SetValue(_profile,p.PropertyType==typeof(int)?(object)ParseIntegerValue(value):value,null);
            }
        }
        /// <summary>
        /// The order matters: password, then grid to profile, then the store, then the
        /// ModeloEstacion slot columns. A failed password changes nothing.
        /// </summary>
        private void Save(){if(!Authorized()){MessageBox.Show("Contraseña incorrecta.",Text,MessageBoxButtons.OK,MessageBoxIcon.Exclamation);return;}ReadGrid();MultiRunProfileStore.Save(_profile);SaveModelSlot(_profile);MessageBox.Show("Perfil MultiRun guardado.",Text,MessageBoxButtons.OK,MessageBoxIcon.Information);}
        private void Copy(){
            // Returns without a message when no target is chosen, no profile is loaded, or the
            // target equals the current part number ignoring case.
            var target=(_copiarDestino.SelectedItem as ModeloItem)?.Modelo;if(string.IsNullOrWhiteSpace(target)||_profile==null||string.Equals(target,_profile.Modelo,StringComparison.OrdinalIgnoreCase))return;
            if(!Authorized()){MessageBox.Show("Contraseña incorrecta.",Text,MessageBoxButtons.OK,MessageBoxIcon.Exclamation);return;}
            // If the target already has a stored profile, it is overwritten only after the user
            // answers Yes.
            MultiRunProfile existing;if(MultiRunProfileStore.TryLoad(target,out existing)&&MessageBox.Show("El destino ya tiene perfil. ¿Reemplazarlo?",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
            // Pending grid edits are read first so they are included in the copy. Only the Fields
            // properties are copied; any other property keeps what FromCurrent built for the
            // target.
            ReadGrid();var copy=MultiRunProfileStore.FromCurrent(target);foreach(string f in Fields)typeof(MultiRunProfile).GetProperty(f).SetValue(copy,typeof(MultiRunProfile).GetProperty(f).GetValue(_profile,null),null);
            copy.Modelo=target;MultiRunProfileStore.Save(copy);SaveModelSlot(copy);MessageBox.Show("Perfil copiado a "+target+".",Text,MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        /// <summary>
        /// Parses the text before the first space, so "3 - Slot 3" gives 3. A space at index 0 is
        /// not treated as a separator, and unparsable or null input gives 0.
        /// </summary>
        private static int ParseIntegerValue(string value)
        {
            int separator=(value??"").IndexOf(' ');
            string number=separator>0?value.Substring(0,separator):value;
            int result;return int.TryParse(number,out result)?result:0;
        }
        /// <summary>
        /// Clamps the slot to 0 to 4 before writing, so 7 is stored as 4 and -1 as 0. Every
        /// ModeloEstacion row whose modelo matches ignoring case is updated, and none if no row
        /// matches.
        /// </summary>
        private static void SaveModelSlot(MultiRunProfile profile){using(var cn=new SQLiteConnection("Data Source="+Program.dbPath+";Version=3;")){cn.Open();using(var cmd=new SQLiteCommand("UPDATE ModeloEstacion SET multi_slot=@slot, espacio_pareado=@pareado WHERE modelo=@modelo COLLATE NOCASE;",cn)){cmd.Parameters.AddWithValue("@slot",Math.Max(0,Math.Min(4,profile.MultiSlot)));cmd.Parameters.AddWithValue("@pareado",Program.NormalizeSiNo(profile.EspacioPareado));cmd.Parameters.AddWithValue("@modelo",profile.Modelo.Trim());cmd.ExecuteNonQuery();}}}
        private static string DisplayValue(string field,object value)
        {
            // Conteo is shown as plain text, and null is shown as "0".
            if(field=="Conteo")return Convert.ToString(value??0);
            if(field=="MultiSlot")
            {
                string[] labels={"0 - Todos","1 - Izquierdo","2 - Derecho","3 - Slot 3","4 - Slot 4"};
                // Clamps to the label range, so 2 shows "2 - Derecho" and 9 shows "4 - Slot 4".
                // These labels must match the combo items built in AddFieldRow.
                int index=Math.Max(0,Math.Min(4,ParseIntegerValue(Convert.ToString(value??0))));return labels[index];
            }
            if(field=="IpTcp" || field=="IpCamaraQr" || field=="AreaProyecto")return Convert.ToString(value??"");
            // Every remaining field is a yes/no option and is shown through Program.NormalizeSiNo.
            return Program.NormalizeSiNo(value);
        }
        private void AddFieldRow(string field,string value)
        {int rowIndex=_grid.Rows.Add(SectionName(field),FriendlyName(field),value);
            if(field=="MultiSlot")
            {
                var c=new DataGridViewComboBoxCell();c.Items.AddRange(new object[]{"0 - Todos","1 - Izquierdo","2 - Derecho","3 - Slot 3","4 - Slot 4"});
                // The selected item is chosen by clamped index rather than by text, so any value
                // from 0 to 4 maps to one of the listed labels.
                int slot=Math.Max(0,Math.Min(4,ParseIntegerValue(value)));c.Value=c.Items[slot];c.FlatStyle=FlatStyle.Flat;
                _grid.Rows[rowIndex].Cells[2]=c;
            }
            else if(IsYesNoField(field))
            {
                var c=new DataGridViewComboBoxCell();c.Items.AddRange(new object[]{"SI","NO"});c.Value=Program.NormalizeSiNo(value);c.FlatStyle=FlatStyle.Flat;
                _grid.Rows[rowIndex].Cells[2]=c;
            }
        }
        private void Grid_CellBeginEdit(object sender,DataGridViewCellCancelEventArgs e)
        {
            // Only edits to the value column are checked; header cells and the two read-only
            // columns are ignored.
            if(e.ColumnIndex!=2||e.RowIndex<0)return;
            string field=FieldFromFriendlyName(Convert.ToString(_grid.Rows[e.RowIndex].Cells[1].Value));
            // SNP diferente is the only option that needs a password just to start editing; a
            // wrong password cancels the edit before the value can change.
            if(field=="SnpDifferent" && !Authorized())
            {
                e.Cancel=true;
                MessageBox.Show("Contraseña incorrecta. SNP diferente no fue modificado.",Text,MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
            }
        }
        private void Grid_RowPrePaint(object sender,DataGridViewRowPrePaintEventArgs e)
        {
            if(e.RowIndex<0)return;
            var section=Convert.ToString(_grid.Rows[e.RowIndex].Cells[0].Value);
            // Only PLC and MULTIPART rows get the darker section cell and the group line.
            if(section!="PLC" && section!="MULTIPART")return;
            // A group starts wherever the section differs from the row above. Because IpCamaraQr
            // sits between IpTcp and PlcS7Net in Fields, PLC forms two runs, and each run gets its
            // own top line.
            bool first=e.RowIndex==0 || Convert.ToString(_grid.Rows[e.RowIndex-1].Cells[0].Value)!=section;
            _grid.Rows[e.RowIndex].Cells[0].Style.BackColor=System.Drawing.Color.FromArgb(0,93,140);
            _grid.Rows[e.RowIndex].Cells[0].Style.ForeColor=System.Drawing.Color.White;
            if(!first)return;
            using(var pen=new System.Drawing.Pen(System.Drawing.Color.FromArgb(0,174,239),4))
                e.Graphics.DrawLine(pen,e.RowBounds.Left,e.RowBounds.Top+1,e.RowBounds.Right,e.RowBounds.Top+1);
        }
        private static bool IsYesNoField(string field)
        {
            // Every field except these five is edited as SI/NO.
            return field!="Conteo" && field!="MultiSlot" && field!="IpTcp" && field!="IpCamaraQr" && field!="AreaProyecto";
        }
        private static string SectionName(string field)
        {
            if(field=="OlsDos")return "PRODUCCIÓN";
            // Section names group rows visually only; the row order still comes from Fields.
            if(field=="Tcp" || field=="TcpM" || field=="IpTcp" || field=="PlcS7Net" || field=="PlcModbusChida" || field=="PlcModbusDouble" || field=="PlcFx3gSerial" || field=="ReadQrM28" || field=="FinaIntegration")return "PLC";
            if(field=="SistemaVision" || field=="IpCamaraQr" || field=="Qain")return "VISIÓN / QA";
            if(field=="MultiSlot" || field=="EspacioPareado")return "MULTIPART";
            if(field=="LabelSingle")return "ETIQUETA";
            return "GENERAL";
        }
        private static string FriendlyName(string field)
        {
            // The dictionary is rebuilt on each call. An unknown key throws, and display names
            // must stay unique because FieldFromFriendlyName maps them back.
            var names=new Dictionary<string,string>{
                {"OlsDos","OLS DOS / Release"},{"Inspeccion","Inspección"},{"EnsambleInspeccion","Ensamble / inspección"},
                {"LabelSingle","LabelSingle"},{"Com","COM"},{"Trazabilidad","Trazabilidad"},{"Carga","Carga"},
                {"Espacio","Espacio"},{"UnoPorUno","Uno por uno sin QR"},{"Qain","QA IN"},{"WindowSize","Ventana"},
                {"AreaProyecto","Área proyecto"},{"SistemaVision","Sistema visión"},{"Conteo","Conteo activo"},
                {"SnpDifferent","SNP diferente"},{"Testing","Modo prueba"},{"Tcp","PLC TCP"},{"TcpM","PLC TCP M"},
                {"IpTcp","IP PLC"},{"IpCamaraQr","IP cámara BVS"},
                {"PlcS7Net","PLC S7Net"},{"PlcModbusChida","PLC Modbus Chida"},{"PlcModbusDouble","PLC Modbus doble"},{"PlcFx3gSerial","PLC FX3G serial"},{"ReadQrM28","READ QR M28"},{"FinaIntegration","FINA / Integration"},
                {"MultiSlot","Lado / slot"},{"EspacioPareado","Espacio x2"}};
            return names[field];
        }
        private static string FieldFromFriendlyName(string name)
        {
            // A linear search that throws when the text matches no field's display name.
            return Fields.First(x=>FriendlyName(x)==name);
        }
        /// <summary>
        /// ToString provides the combo box text: the model alone, or "model - description" when a
        /// description exists.
        /// </summary>
        private sealed class ModeloItem{public string Modelo{get;set;}public string Descripcion{get;set;}public override string ToString(){return string.IsNullOrWhiteSpace(Descripcion)?Modelo:Modelo+" - "+Descripcion;}}
    }
}
