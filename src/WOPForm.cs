/*
 * Shows a borderless window listing work orders from a DataTable, either as a styled DataGridView
 * or, when a diagnostic search delegate is passed, as a scrolling column of cards that show which
 * conditions each order meets. The constructor builds the header, legend, footer and content
 * panels in code and keeps a copy of the input table in _datosIniciales. In card mode it also
 * wires a debounced search box, a refresh button and, unless auto-close is on, a part filter, and
 * all three redraw through MostrarTarjetasDiagnostico. The search runs the delegate on a
 * background task, and a counter lets only the newest query update the cards. Grid mode relies on
 * the DataBindingComplete, CellFormatting and RowPrePaint handlers and on the static *Safe helpers
 * for column layout, formats and row colors, while an optional 60-second countdown can close the
 * form by itself.
 */
using System; using System.Data; using System.Drawing; using System.Windows.Forms; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;
namespace BelreVex{
public partial class WOPForm : Form{
 /// <summary>
 /// _cards exists only in card mode, and MostrarTarjetasDiagnostico and
 /// ConfigurarAutoScrollTarjetas return early while it is null. _datosIniciales is the snapshot
 /// that refresh, short queries and the part filter go back to. _pausarAutoScroll and
 /// _moviendoAutoScroll coordinate the timer-driven scroll with user scrolling.
 /// </summary>
 FlowLayoutPanel _cards; bool _modoDiagnostico; DataTable _datosIniciales; Timer _autoScrollCards; bool _pausarAutoScroll; bool _moviendoAutoScroll; Timer _timerCierreAutomatico;

 /// <summary>
 /// dt may be null, in which case the badge shows 0 WO and _datosIniciales becomes an empty table.
 /// A non-null buscarDiagnostico switches the form into card mode. cierreAutomatico adds the
 /// countdown and leaves out the part filter.
 /// </summary>
 public WOPForm(DataTable dt, Func<string,DataTable> buscarDiagnostico=null, string textoBusquedaInicial=null, bool cierreAutomatico=false){
  InitializeComponent();
  // KeyPreview lets the form see Escape before the focused control does, so the handler below
  // closes the window even while the search box has focus.
  FormBorderStyle=FormBorderStyle.None; ControlBox=false; Text=string.Empty; StartPosition=FormStartPosition.CenterParent; Size=new Size(1540, 920); MinimumSize=new Size(1100,650); BackColor=Color.FromArgb(7,24,39); KeyPreview=true;
  KeyDown += (s,e)=>{ if(e.KeyCode==Keys.Escape) Close(); };
  picLogo.Visible=false; tlstrpFooter.Visible=false;

  var headerPanel=new Panel{ Dock=DockStyle.Top, Height=92, BackColor=Color.FromArgb(10,38,60) };
  var accent=new Panel{ Dock=DockStyle.Left, Width=7, BackColor=Color.FromArgb(0,196,211) };
  var title=new Label{ Text="WORK ORDERS", ForeColor=Color.White, Font=new Font("Segoe UI Semibold",18,FontStyle.Bold), Location=new Point(29,14), AutoSize=true };
  var subtitle=new Label{ Text="Órdenes disponibles para esta estación, ordenadas por prioridad.", ForeColor=Color.FromArgb(165,193,213), Font=new Font("Segoe UI",9.5f), Location=new Point(31,50), AutoSize=true };
  var countBadge=new Label{ Text=(dt==null?0:dt.Rows.Count)+" WO", ForeColor=Color.FromArgb(4,42,57), BackColor=Color.FromArgb(82,222,231), Font=new Font("Segoe UI",10,FontStyle.Bold), Size=new Size(100,34), TextAlign=ContentAlignment.MiddleCenter, Anchor=AnchorStyles.Top|AnchorStyles.Right };
  // The badge is placed 24 pixels in from the header's right edge, and it is placed again on every
  // header resize. The search box and refresh button are later laid out relative to its Left.
  countBadge.Location=new Point(headerPanel.Width-countBadge.Width-24,28); headerPanel.Resize += (s,e)=> countBadge.Left=headerPanel.ClientSize.Width-countBadge.Width-24;
  headerPanel.Controls.AddRange(new Control[]{accent,title,subtitle,countBadge});
  // The countdown timer is created inside ConfigurarCierreAutomatico, so that call has to come
  // before the FormClosed handler that stops it.
  if(cierreAutomatico){ ConfigurarCierreAutomatico(headerPanel); FormClosed += (s,e)=>_timerCierreAutomatico.Stop(); }

  TextBox searchBox=null; Timer searchTimer=null;
  // Everything in this block exists only in card mode. searchBox and searchTimer stay null
  // otherwise.
  if(buscarDiagnostico!=null){
    _modoDiagnostico=true;
    var searchContainer=new Panel{ Width=405, Height=42, BackColor=Color.FromArgb(12,49,72), Cursor=Cursors.IBeam };
    Color bordeBusqueda=Color.FromArgb(45,105,132);
    // The Paint handler captures bordeBusqueda, so when actualizarFocoBusqueda changes that
    // variable and invalidates the panel, the 2-pixel frame is redrawn in the new color.
    searchContainer.Paint += (s,e)=>{ using(var pen=new Pen(bordeBusqueda,2f)) e.Graphics.DrawRectangle(pen,1,1,searchContainer.ClientSize.Width-3,searchContainer.ClientSize.Height-3); };
    var lupa=new Label{ Text="⌕", ForeColor=Color.FromArgb(82,222,231), BackColor=Color.Transparent, Font=new Font("Segoe UI Symbol",18,FontStyle.Bold), Location=new Point(12,5), Size=new Size(29,30), TextAlign=ContentAlignment.MiddleCenter, Cursor=Cursors.IBeam };
    searchBox=new TextBox{ Width=350, Height=24, BorderStyle=BorderStyle.None, BackColor=Color.FromArgb(12,49,72), ForeColor=Color.White, Font=new Font("Segoe UI",10.5f), Location=new Point(44,10), Text=textoBusquedaInicial??string.Empty };
    // The placeholder sits on top of the text box and is visible only while the text is empty or
    // whitespace. Clicks on it are forwarded to the text box below.
    var placeholderBusqueda=new Label{ Text="Buscar WO, parte, parte cliente, RAN, PO o PO Line", ForeColor=Color.FromArgb(119,162,185), BackColor=Color.FromArgb(12,49,72), Font=new Font("Segoe UI",9.2f), Location=new Point(47,11), AutoSize=true, Cursor=Cursors.IBeam, Visible=string.IsNullOrWhiteSpace(searchBox.Text) };
    // Recomputes border color, background and placeholder visibility from the current focus and
    // text. It runs on Enter, Leave and every text change, so the three stay consistent.
    Action actualizarFocoBusqueda=()=>{ bordeBusqueda=searchBox.Focused?Color.FromArgb(0,218,230):Color.FromArgb(45,105,132); placeholderBusqueda.Visible=string.IsNullOrWhiteSpace(searchBox.Text); searchContainer.BackColor=searchBox.Focused?Color.FromArgb(14,59,84):Color.FromArgb(12,49,72); searchBox.BackColor=searchContainer.BackColor; placeholderBusqueda.BackColor=searchContainer.BackColor; searchContainer.Invalidate(); };
    searchBox.Enter += (s,e)=>actualizarFocoBusqueda(); searchBox.Leave += (s,e)=>actualizarFocoBusqueda(); searchBox.TextChanged += (s,e)=>actualizarFocoBusqueda();
    searchContainer.Click += (s,e)=>searchBox.Focus(); lupa.Click += (s,e)=>searchBox.Focus(); placeholderBusqueda.Click += (s,e)=>searchBox.Focus();
    searchContainer.Controls.Add(lupa); searchContainer.Controls.Add(searchBox); searchContainer.Controls.Add(placeholderBusqueda); placeholderBusqueda.BringToFront();
    var toolTipBusqueda=new ToolTip(); toolTipBusqueda.SetToolTip(searchContainer,"Busca por Work Order, número de parte, número de parte cliente, RAN, PO o PO Line."); toolTipBusqueda.SetToolTip(searchBox,"Busca por Work Order, número de parte, número de parte cliente, RAN, PO o PO Line.");
    // This suggestion list feeds the autocomplete here. The part filter below reads the list a
    // second time.
    var sugerenciasBusqueda=ConsultaModelo.ObtenerSugerenciasBusquedaWoDesdeSQLite();
    var coleccionSugerencias=new AutoCompleteStringCollection(); coleccionSugerencias.AddRange(sugerenciasBusqueda.ToArray());
    searchBox.AutoCompleteMode=AutoCompleteMode.SuggestAppend; searchBox.AutoCompleteSource=AutoCompleteSource.CustomSource; searchBox.AutoCompleteCustomSource=coleccionSugerencias;
    headerPanel.Controls.Add(searchContainer);
    var refreshButton=new Button{ Text="REFRESCAR", Width=105, Height=42, FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(0,154,173), ForeColor=Color.White, Font=new Font("Segoe UI",8.5f,FontStyle.Bold), Cursor=Cursors.Hand }; refreshButton.FlatAppearance.BorderSize=0; headerPanel.Controls.Add(refreshButton);
    var toolTipRefrescar=new ToolTip(); toolTipRefrescar.SetToolTip(refreshButton,"Limpia la búsqueda y muestra las Work Orders cargadas al abrir.");
    // The resize handlers lay out the header from right to left: the badge, then the search box 14
    // pixels to its left, then the refresh button 8 pixels further left. Handlers run in
    // subscription order, so the badge's Left is already updated when these run.
    headerPanel.Resize += (s,e)=> searchContainer.Location=new Point(countBadge.Left-searchContainer.Width-14,24);
    headerPanel.Resize += (s,e)=> refreshButton.Location=new Point(searchContainer.Left-refreshButton.Width-8,24);
    // The initial placement repeats the resize math once, because the positions must be right
    // before any resize has happened.
    searchContainer.Location=new Point(countBadge.Left-searchContainer.Width-14,24); refreshButton.Location=new Point(searchContainer.Left-refreshButton.Width-8,24);
    searchTimer=new Timer{ Interval=350 };
    // searchTimer debounces typing by 350 ms while loadingDots animates the subtitle.
    // consultaActual is a query counter: each text change, tick and refresh increments it, and a
    // finished search applies its result only if its number is still the current one.
    var loadingDots=new Timer{ Interval=250 }; int dots=0; int consultaActual=0;
    FormClosed += (s,e)=>{ searchTimer.Stop(); loadingDots.Stop(); };
    // Cycles through 0 to 3 dots, from BUSCANDO to BUSCANDO..., and then starts again with no
    // dots.
    loadingDots.Tick += (s,e)=>{ dots=(dots+1)%4; subtitle.Text="BUSCANDO"+new string('.',dots); };
    searchTimer.Tick += async (s,e)=>{
      // Stopping the timer first makes each pause in typing fire one search. The tick takes its
      // own number from the counter, so any later keystroke makes it stale.
      searchTimer.Stop(); var texto=searchBox.Text.Trim(); int consulta=++consultaActual;
      // A leading Parte cliente: or Parte: label is removed, ignoring case, so only the value
      // after it is searched; for example "parte:  ABC" becomes "ABC".
      if(texto.StartsWith("Parte cliente:",StringComparison.OrdinalIgnoreCase)) texto=texto.Substring("Parte cliente:".Length).Trim(); else if(texto.StartsWith("Parte:",StringComparison.OrdinalIgnoreCase)) texto=texto.Substring("Parte:".Length).Trim();
      // Fewer than two characters after trimming cancels the search and shows the initial orders
      // again.
      if(texto.Length<2){ loadingDots.Stop(); MostrarTarjetasDiagnostico(_datosIniciales); subtitle.Text="Órdenes disponibles para esta estación, ordenadas por prioridad."; return; }
      // Several values separated by slashes are searched at once. Blanks and case-insensitive
      // repeats are dropped, so "A1 / a1 /B2" queries A1 and B2.
      try{ var terminos=texto.Split(new[]{'/'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The delegate runs on a thread-pool task, so it must not touch controls. The first
        // non-null result sets the merged table's schema, and each later row is imported only if
        // no row with the same Work Order, compared ignoring case, is already there. Null results
        // are skipped, and if every term returns null an empty table leads to the no-results
        // message.
        DataTable encontrados=await Task.Run(()=>{ DataTable combinado=null; foreach(var termino in terminos){ var parcial=buscarDiagnostico(termino); if(parcial==null) continue; if(combinado==null) combinado=parcial.Clone(); foreach(DataRow dr in parcial.Rows){ var wo=dr.Table.Columns.Contains("Work Order")?dr["Work Order"].ToString():string.Empty; bool existe=combinado.AsEnumerable().Any(x=>x["Work Order"].ToString().Equals(wo,StringComparison.OrdinalIgnoreCase)); if(!existe) combinado.ImportRow(dr); } } return combinado??new DataTable(); });
        // The stale check comes after the await. If the user typed or pressed refresh while the
        // query ran, this result is dropped and the newer state stays on screen.
        if(consulta!=consultaActual) return; loadingDots.Stop(); MostrarTarjetasDiagnostico(encontrados); subtitle.Text=encontrados.Rows.Count+" resultado(s) de diagnóstico. Máximo 20 por búsqueda."; }
      catch(Exception ex){ if(consulta!=consultaActual) return; loadingDots.Stop(); subtitle.Text="No se pudo consultar el diagnóstico: "+ex.Message; }
    };
    // Each keystroke invalidates any running query, restarts the 350 ms wait and shows the
    // searching animation.
    searchBox.TextChanged += (s,e)=>{ consultaActual++; searchTimer.Stop(); loadingDots.Start(); searchTimer.Start(); };
    // Refresh bumps the counter so an in-flight search cannot overwrite the initial list it
    // restores. Clearing a non-empty text also raises TextChanged, which restarts the debounce.
    // The tick that follows sees fewer than two characters and shows the initial orders again.
    refreshButton.Click += (s,e)=>{ consultaActual++; searchTimer.Stop(); loadingDots.Stop(); searchBox.Clear(); MostrarTarjetasDiagnostico(_datosIniciales); subtitle.Text="Órdenes disponibles para esta estación, ordenadas por prioridad."; };

  // The part filter is built only when auto-close is off.
  if(!cierreAutomatico){
    var filtroModelo=new ComboBox{ DropDownStyle=ComboBoxStyle.DropDownList, Width=310, Height=30, BackColor=Color.FromArgb(17,61,86), ForeColor=Color.White, FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",9.5f), Location=new Point(475,31) };
    filtroModelo.Items.Add("TODOS LOS MODELOS");
    // Collects the distinct non-blank part numbers of the input table, compared ignoring case. The
    // result is empty when dt is null or has no Número Parte column.
    var partesIniciales=dt!=null && dt.Columns.Contains("Número Parte") ? dt.AsEnumerable().Select(fila=>fila["Número Parte"].ToString().Trim()).Where(parte=>parte.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() : new string[0];
    // The options are the suggestions whose slash-separated pieces include an initial part, plus
    // the parts themselves. Grouping by the trimmed, sorted pieces joined with a bar merges
    // entries that hold the same values: "X / Y" and "Y/X" share the key X|Y, and only the first
    // is kept. The result is sorted by its text.
    var modelos=ConsultaModelo.ObtenerSugerenciasBusquedaWoDesdeSQLite().Where(opcion=>opcion.Split('/').Select(valor=>valor.Trim()).Any(valor=>partesIniciales.Contains(valor,StringComparer.OrdinalIgnoreCase))).Concat(partesIniciales).GroupBy(opcion=>string.Join("|",opcion.Split('/').Select(valor=>valor.Trim()).Where(valor=>valor.Length>0).OrderBy(valor=>valor,StringComparer.OrdinalIgnoreCase)),StringComparer.OrdinalIgnoreCase).Select(grupo=>grupo.First()).OrderBy(opcion=>opcion).ToArray();
    filtroModelo.Items.AddRange(modelos); filtroModelo.SelectedIndex=0;
    var filtroModeloLabel=new Label{ Text="FILTRAR PARTE / PARTE CLIENTE", ForeColor=Color.FromArgb(122,174,201), Font=new Font("Segoe UI Semibold",8,FontStyle.Bold), AutoSize=true, Location=new Point(475,14) };
    filtroModelo.SelectedIndexChanged += (s,e)=>{
      // Index 0 is the all-models entry and restores the full initial list.
      if(filtroModelo.SelectedIndex<=0){ MostrarTarjetasDiagnostico(_datosIniciales); return; }
      // The selected option is split on slashes, and a row matches when its trimmed part number
      // equals any piece, ignoring case. The filter always starts from _datosIniciales, not from
      // the current search result.
      var codigos=filtroModelo.SelectedItem.ToString().Split(new[]{'/'},StringSplitOptions.RemoveEmptyEntries).Select(valor=>valor.Trim()).Where(valor=>valor.Length>0).ToArray(); var filtrada=_datosIniciales.Clone();
      foreach(DataRow fila in _datosIniciales.Rows){ var parte=fila.Table.Columns.Contains("Número Parte")?fila["Número Parte"].ToString().Trim():string.Empty; if(codigos.Any(modelo=>modelo.Equals(parte,StringComparison.OrdinalIgnoreCase))) filtrada.ImportRow(fila); }
      MostrarTarjetasDiagnostico(filtrada); subtitle.Text=filtrada.Rows.Count+" WO cargada(s) para el modelo seleccionado.";
    };
    headerPanel.Controls.Add(filtroModeloLabel); headerPanel.Controls.Add(filtroModelo);
    }
  }

  var legendPanel=new Panel{ Dock=DockStyle.Top, Height=42, BackColor=Color.FromArgb(14,48,72) };
  var legendTitle=new Label{ Text="CONDICIONES REQUERIDAS PARA VER / PRODUCIR LA WO", ForeColor=Color.FromArgb(145,178,199), Font=new Font("Segoe UI",8.5f,FontStyle.Bold), Location=new Point(16,12), AutoSize=true };
  var activeState=CrearLeyenda("Pendiente / en proceso", Color.FromArgb(39,82,111), 180); activeState.Anchor=AnchorStyles.Top|AnchorStyles.Right;
  var completeState=CrearLeyenda("Completada", Color.FromArgb(34,126,83), 130); completeState.Anchor=AnchorStyles.Top|AnchorStyles.Right;
  // The legend boxes are right-aligned: Completada sits 18 pixels from the edge and the pending
  // box 10 pixels to its left. Both are recalculated on every resize.
  Action acomodarLeyendas=()=>{ completeState.Location=new Point(legendPanel.ClientSize.Width-completeState.Width-18,7); activeState.Location=new Point(completeState.Left-activeState.Width-10,7); };
  legendPanel.Resize += (s,e)=>acomodarLeyendas(); legendPanel.Controls.AddRange(new Control[]{legendTitle,activeState,completeState}); acomodarLeyendas();

  var bottomFooter=new Panel{ Dock=DockStyle.Bottom, Height=64, BackColor=Color.FromArgb(10,38,60), Padding=new Padding(18,12,18,12) };
  var closeButton=new Button{ Text="CERRAR  (ESC)", Dock=DockStyle.Right, Width=160, FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(0,154,173), ForeColor=Color.White, Font=new Font("Segoe UI Semibold",9,FontStyle.Bold), Cursor=Cursors.Hand }; closeButton.FlatAppearance.BorderSize=0; closeButton.Click += (s,e)=>Close(); bottomFooter.Controls.Add(closeButton);
  var contentPanel=new Panel{ Dock=DockStyle.Fill, BackColor=Color.FromArgb(7,24,39), Padding=new Padding(18,14,18,14) };
  // Docking is applied from the last-added control backward. The header therefore takes the top
  // edge first, the legend sits under it, the footer takes the bottom and contentPanel fills what
  // is left.
  Controls.Add(contentPanel); Controls.Add(bottomFooter); Controls.Add(legendPanel); Controls.Add(headerPanel);

  // The grid is moved into the content panel so it fills the space between the legend and the
  // footer.
  dataGridView1.Parent=contentPanel;
  // DoubleBuffered is a protected property, so it is set through reflection. Any failure is
  // ignored and the grid then draws without buffering.
  try{ typeof(DataGridView).InvokeMember("DoubleBuffered", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.SetProperty,null,dataGridView1,new object[]{true}); }catch{}
  // Rows start at a fixed 34-pixel height. AplicarEstilosWOP switches rows to automatic height
  // once data is bound.
  dataGridView1.Dock=DockStyle.Fill; dataGridView1.ReadOnly=true; dataGridView1.AutoGenerateColumns=true; dataGridView1.AllowUserToAddRows=false; dataGridView1.AllowUserToDeleteRows=false; dataGridView1.AllowUserToResizeRows=false; dataGridView1.SelectionMode=DataGridViewSelectionMode.FullRowSelect; dataGridView1.MultiSelect=false; dataGridView1.RowHeadersVisible=false; dataGridView1.ShowCellToolTips=true; dataGridView1.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None; dataGridView1.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.None; dataGridView1.RowTemplate.Height=34;
  dataGridView1.EnableHeadersVisualStyles=false; dataGridView1.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None; dataGridView1.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(18,79,109); dataGridView1.ColumnHeadersDefaultCellStyle.ForeColor=Color.White; dataGridView1.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI Semibold",9.5f,FontStyle.Bold); dataGridView1.ColumnHeadersDefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter; dataGridView1.ColumnHeadersDefaultCellStyle.WrapMode=DataGridViewTriState.True; dataGridView1.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;
  dataGridView1.BackgroundColor=Color.FromArgb(10,35,54); dataGridView1.BorderStyle=BorderStyle.FixedSingle; dataGridView1.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal; dataGridView1.GridColor=Color.FromArgb(35,71,94); dataGridView1.DefaultCellStyle.Font=new Font("Segoe UI",10f,FontStyle.Regular); dataGridView1.DefaultCellStyle.ForeColor=Color.FromArgb(232,241,248); dataGridView1.DefaultCellStyle.BackColor=Color.FromArgb(14,45,67); dataGridView1.DefaultCellStyle.SelectionBackColor=Color.FromArgb(0,118,145); dataGridView1.DefaultCellStyle.SelectionForeColor=Color.White; dataGridView1.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleLeft; dataGridView1.DefaultCellStyle.Padding=new Padding(8,4,8,4); dataGridView1.DefaultCellStyle.WrapMode=DataGridViewTriState.False; dataGridView1.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(18,54,78);

  dataGridView1.DataSource=dt;
  // The grid binds to the caller's table, while _datosIniciales holds a separate copy, so
  // filtering and refresh never change the bound table.
  _datosIniciales=dt==null?new DataTable():dt.Copy();
  if(_modoDiagnostico){
    // In card mode the grid stays bound but hidden. A loading panel shows until the Shown event
    // builds the cards from dt, after the window has appeared.
    dataGridView1.Visible=false;
    _cards=new FlowLayoutPanel{ Dock=DockStyle.Fill, AutoScroll=true, FlowDirection=FlowDirection.TopDown, WrapContents=false, BackColor=Color.FromArgb(7,24,39), Padding=new Padding(0,0,12,8) };
    contentPanel.Controls.Add(_cards); _cards.BringToFront(); _cards.Controls.Add(CrearIndicadorCarga());
    Shown += (s,e)=>MostrarTarjetasDiagnostico(dt);
    // Auto-scroll exists only for the card panel.
    ConfigurarAutoScrollTarjetas();
  }
  dataGridView1.CellToolTipTextNeeded += dataGridView1_CellToolTipTextNeeded;
  // This handler changes only the displayed text. Cell values stay as bound, and those raw values
  // are what ObtenerCantidadCelda and the tooltip handler read.
  dataGridView1.CellFormatting += (s,e)=>{
    if(e.RowIndex<0 || e.ColumnIndex<0) return;
    var g=(DataGridView)s; var name=g.Columns[e.ColumnIndex].Name;
    // For date columns, a DateTime is shown as yyyy-MM-dd, and text that parses as a date in the
    // current culture is reformatted the same way. Any other text is cut at its first space, and
    // text without a space is left unchanged.
    if((name=="SHIPDATE" || name=="CreateDate") && e.Value!=null && e.Value!=DBNull.Value){
      DateTime dtv;
      if(e.Value is DateTime){ dtv=(DateTime)e.Value; e.Value=dtv.ToString("yyyy-MM-dd"); e.FormattingApplied=true; return; }
      var idxTime=e.Value.ToString(); if(DateTime.TryParse(idxTime,out dtv)){ e.Value=dtv.ToString("yyyy-MM-dd"); e.FormattingApplied=true; return; }
      var t=idxTime.IndexOf(' '); if(t>0){ e.Value=idxTime.Substring(0,t); e.FormattingApplied=true; return; }
    }
    if(name=="FGCantPlan" || name=="FGCantOK" || name=="FGCantScr" || name=="QuantityRealese"){
      // Quantity columns drop the fraction without rounding: 1234.9 shows as 1,234 in a culture
      // that groups with commas. Values that do not parse are left unchanged.
      decimal n; if(e.Value!=null && e.Value!=DBNull.Value && decimal.TryParse(e.Value.ToString(),out n)){ e.Value=decimal.Truncate(n).ToString("N0"); e.FormattingApplied=true; }
    }
  };
  dataGridView1.DataBindingComplete += (s,e)=>{ AplicarEstilosWOP(dataGridView1); };
  dataGridView1.RowPrePaint += dataGridView1_RowPrePaint;
 }

 // --- Estilos: congelado + anchos estables ---
 void AplicarEstilosWOP(DataGridView grid)
 {
     // Each step below checks that its column exists, so tables with other schemas simply skip the
     // settings they cannot use.
     if (grid == null || grid.Columns == null) return;

     // 0) Asegurar que ninguna columna venga congelada
     foreach (DataGridViewColumn c in grid.Columns)
     {
         c.Frozen = false;
         c.AutoSizeMode = DataGridViewAutoSizeColumnMode.NotSet; // evitamos conflictos con FillWeight
     }

     // 1) Encabezados y columnas visibles
     if (grid.Columns.Contains("Work Order")) grid.Columns["Work Order"].HeaderText = "WO";
     if (grid.Columns.Contains("Número Parte")) grid.Columns["Número Parte"].HeaderText = "No. Parte";
     if (grid.Columns.Contains("SHIPDATE")) grid.Columns["SHIPDATE"].HeaderText = "Ship Date";
     if (grid.Columns.Contains("Estado filtro")) grid.Columns["Estado filtro"].HeaderText = "Diagnóstico / motivo";
     if (grid.Columns.Contains("Estatus OptiPro")) grid.Columns["Estatus OptiPro"].HeaderText = "Estatus SAP";
     if (grid.Columns.Contains("Coincide modelo estación")) grid.Columns["Coincide modelo estación"].HeaderText = "Modelo estación";

     // 2) Congelar identificadores principales a la izquierda
     if (grid.Columns.Contains("Work Order")) grid.Columns["Work Order"].Frozen = true;
     if (grid.Columns.Contains("Número Parte")) grid.Columns["Número Parte"].Frozen = true;

     // 3) Anchos controlados (lectura homogénea)
     SetupFillWrapSafe(grid, "Work Order",    fillWeight: 140f, minWidth: 120, align: DataGridViewContentAlignment.MiddleCenter);
     SetupFillWrapSafe(grid, "Número Parte",  fillWeight: 220f, minWidth: 180, align: DataGridViewContentAlignment.MiddleLeft);
     SetupFillWrapSafe(grid, "SHIPDATE",      fillWeight: 160f, minWidth: 140, align: DataGridViewContentAlignment.MiddleCenter);
     SetupFillWrapSafe(grid, "Estado filtro", fillWeight: 300f, minWidth: 300, align: DataGridViewContentAlignment.MiddleLeft);
     // The RAN column may come under either name, and only the first name found is sized.
     if (grid.Columns.Contains("U_OPTM_RAN")) SetupFillWrapSafe(grid, "U_OPTM_RAN", 180f, 160, DataGridViewContentAlignment.MiddleCenter);
     else if (grid.Columns.Contains("RAN")) SetupFillWrapSafe(grid, "RAN", 180f, 160, DataGridViewContentAlignment.MiddleCenter);

     // Descripción con wrap (si existe)
     if (grid.Columns.Contains("Descripción"))
     {
         var col = grid.Columns["Descripción"];
         if (col.DefaultCellStyle == null) col.DefaultCellStyle = new DataGridViewCellStyle();
         col.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
         // FillWeight is only raised to 220, never lowered.
         if (col.FillWeight < 220f) col.FillWeight = 220f;   // más expansiva/larga
     }

     // Overrides the fixed 34-pixel rows from the constructor, so wrapped text in the wrap-enabled
     // columns can make its row taller.
     grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;

     // 4) Formatos (seguros)
     SetDateOnlyFormatSafe(grid, "SHIPDATE", "yyyy-MM-dd");
     SetDateOnlyFormatSafe(grid, "CreateDate", "yyyy-MM-dd");
     SetIntFormatSafe(grid, "FGCantPlan");
     SetIntFormatSafe(grid, "FGCantOK");
     SetIntFormatSafe(grid, "FGCantScr");
     SetIntFormatSafe(grid, "QuantityRealese");

     // ints/cortos al centro
     AlignCenterSafe(grid, "DocNum");
     AlignCenterSafe(grid, "OLS");
     AlignCenterSafe(grid, "FGAlm");
     AlignCenterSafe(grid, "SHIPDATE");
     AlignCenterSafe(grid, "U_PO");
     AlignCenterSafe(grid, "U_PO_Line");
     if (grid.Columns.Contains("U_OPTM_RAN")) AlignCenterSafe(grid, "U_OPTM_RAN");
     if (grid.Columns.Contains("RAN")) AlignCenterSafe(grid, "RAN");

     // 5) Ocultar rn (si existe) y ordenar
     if (grid.Columns.Contains("rn"))
     {
         // rn is hidden but used as the sort key, so rows appear in ascending rn order rather than
         // in the table's own order.
         grid.Columns["rn"].Visible = false;
         grid.Sort(grid.Columns["rn"], System.ComponentModel.ListSortDirection.Ascending);
     }
 }


/// <summary>
/// Builds one colored legend box of the given width, with centered white text filling it.
/// </summary>
static Panel CrearLeyenda(string texto, Color color, int ancho){ var panel=new Panel{Size=new Size(ancho,28),BackColor=color,Padding=new Padding(9,0,8,0)}; panel.Controls.Add(new Label{Text=texto,Dock=DockStyle.Fill,ForeColor=Color.White,Font=new Font("Segoe UI",8.5f,FontStyle.Bold),TextAlign=ContentAlignment.MiddleCenter}); return panel; }
/// <summary>
/// The spinner draws a 105-degree arc over a full ring and advances it 22 degrees every 55 ms. The
/// animation timer stops itself on the first tick after the spinner is disposed, which happens when
/// MostrarTarjetasDiagnostico clears the card panel.
/// </summary>
Control CrearIndicadorCarga(){ var panel=new Panel{Width=440,Height=86,BackColor=Color.FromArgb(14,45,67),Margin=new Padding(14)}; int angulo=0; var spinner=new Panel{Location=new Point(18,20),Size=new Size(44,44),BackColor=Color.Transparent}; spinner.Paint+=(s,e)=>{ e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; using(var pen=new Pen(Color.FromArgb(41,91,116),5)) e.Graphics.DrawEllipse(pen,5,5,34,34); using(var pen=new Pen(Color.FromArgb(0,210,222),5)) e.Graphics.DrawArc(pen,5,5,34,34,angulo,105); }; var animacion=new Timer{Interval=55}; animacion.Tick+=(s,e)=>{ if(spinner.IsDisposed){ animacion.Stop(); return;} angulo=(angulo+22)%360; spinner.Invalidate(); }; animacion.Start(); panel.Controls.Add(spinner); panel.Controls.Add(new Label{Text="CARGANDO WORK ORDERS…",ForeColor=Color.White,Font=new Font("Segoe UI Semibold",11,FontStyle.Bold),Location=new Point(77,20),AutoSize=true}); panel.Controls.Add(new Label{Text="Consultando SAP y validando condiciones de la estación.",ForeColor=Color.FromArgb(165,193,213),Font=new Font("Segoe UI",8.5f),Location=new Point(78,47),AutoSize=true}); return panel; }
/// <summary>
/// Counts down from 60 once per second and closes the form when the count reaches zero. The button
/// stops the timer, turns the label green and hides itself. The timer is stored in
/// _timerCierreAutomatico so the constructor can stop it on close.
/// </summary>
void ConfigurarCierreAutomatico(Panel header){ var segundos=60; var contador=new Label{Text="Cierre automático en 60 s",ForeColor=Color.FromArgb(255,221,143),Font=new Font("Segoe UI Semibold",9,FontStyle.Bold),AutoSize=true,Location=new Point(30,70)}; var detener=new Button{Text="DETENER CIERRE",FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(183,95,38),ForeColor=Color.White,Font=new Font("Segoe UI",8,FontStyle.Bold),Size=new Size(132,24),Location=new Point(230,65),Cursor=Cursors.Hand}; detener.FlatAppearance.BorderSize=0; detener.Click += (s,e)=>{ _timerCierreAutomatico.Stop(); contador.Text="Cierre automático detenido"; contador.ForeColor=Color.FromArgb(112,226,177); detener.Visible=false; }; header.Controls.Add(contador); header.Controls.Add(detener); _timerCierreAutomatico=new Timer{Interval=1000}; _timerCierreAutomatico.Tick+=(s,e)=>{ segundos--; contador.Text="Cierre automático en "+segundos+" s"; if(segundos<=0){ _timerCierreAutomatico.Stop(); Close(); } }; _timerCierreAutomatico.Start(); }

void MostrarTarjetasDiagnostico(DataTable datos){
 // Replaces all cards: old controls are removed and disposed, which also ends the loading spinner.
 // Layout is suspended while cards are added and resumed on both return paths. The method does
 // nothing in grid mode, where _cards is null.
 if(_cards==null) return; _cards.SuspendLayout(); var anteriores=_cards.Controls.Cast<Control>().ToArray(); _cards.Controls.Clear(); foreach(var anterior in anteriores) anterior.Dispose();
 if(datos==null || datos.Rows.Count==0){ _cards.Controls.Add(new Label{Text="No se encontraron Work Orders con ese dato.",ForeColor=Color.FromArgb(190,210,224),Font=new Font("Segoe UI",12),AutoSize=true,Margin=new Padding(14)}); _cards.ResumeLayout(); return;}
 // Cards are numbered from 1 in table order.
 int posicion=1; foreach(DataRow row in datos.Rows) _cards.Controls.Add(CrearTarjetaDiagnostico(row,posicion++)); _cards.ResumeLayout();
}

Control CrearTarjetaDiagnostico(DataRow row,int posicion){
 // A row is apta when the table has no Estado filtro column or when its value is Disponible para
 // flujo, ignoring case.
 var estado=Valor(row,"Estado filtro"); bool estadoListado=row.Table.Columns.Contains("Estado filtro"); bool apta=!estadoListado || string.Equals(estado,"Disponible para flujo",StringComparison.OrdinalIgnoreCase);
 // Produced quantity uses the SFES counts when their sum is positive and falls back to SAP OK plus
 // scrap otherwise. Example: plan 100, OK 90, scrap 5 and SFES 0 and 0 give 95, while SFES OK 98
 // and rejected 2 give 100. Missing or unparsable quantities count as 0.
 decimal plan=Cantidad(row,"FGCantPlan"), ok=Cantidad(row,"FGCantOK"), sfesOk=Cantidad(row,"SFES OK"), scrap=Cantidad(row,"FGCantScr"), sfesRechazado=Cantidad(row,"SFES Rechazado"); decimal producidoDm=ok+scrap; decimal sfesProducido=sfesOk+sfesRechazado; decimal producidoVisible=sfesProducido>0?sfesProducido:producidoDm;
 // A row is complete when Completada is SI or when the produced quantity reaches a positive plan,
 // so the plan-100 example with SFES 100 is complete. The color is checked in this order: green
 // when complete, teal when apta, red otherwise.
 bool completada=Valor(row,"Completada")=="SI" || (plan>0 && producidoVisible>=plan); Color badgeColor=completada?Color.FromArgb(26,163,91):(apta?Color.FromArgb(0,159,124):Color.FromArgb(166,66,61));
 // A card is the panel width minus 26 at creation, with a minimum of 900 pixels. The SizeChanged
 // handler widens a card back to the panel width minus 26 if it becomes narrower, but never
 // narrows it.
 var card=new Panel{ Width=Math.Max(900,_cards.ClientSize.Width-26), Height=204, BackColor=completada?Color.FromArgb(15,82,55):Color.FromArgb(14,45,67), Margin=new Padding(4,0,4,12), Cursor=Cursors.Default }; card.SizeChanged += (s,e)=>{ if(card.Width<_cards.ClientSize.Width-26) card.Width=_cards.ClientSize.Width-26; };
 card.Controls.Add(new Panel{Dock=DockStyle.Left,Width=7,BackColor=badgeColor});
 var title=new Label{Text="#"+posicion+"   "+Valor(row,"Work Order"),ForeColor=Color.White,Font=new Font("Segoe UI Semibold",15,FontStyle.Bold),Location=new Point(22,14),AutoSize=true};
 var part=new Label{Text="Parte: "+Valor(row,"Número Parte"),ForeColor=Color.FromArgb(175,211,230),Font=new Font("Segoe UI",10,FontStyle.Bold),Location=new Point(24,45),AutoSize=true};
 var creado=new Label{Text="FECHA DE CREACIÓN WO: "+Fecha(row,"CreateDate"),ForeColor=Color.FromArgb(255,218,132),Font=new Font("Segoe UI Semibold",9.5f,FontStyle.Bold),Location=new Point(360,45),AutoSize=true};
 var qty=new FlowLayoutPanel{ Location=new Point(24,69), Width=card.ClientSize.Width-48, Height=25, Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right, FlowDirection=FlowDirection.LeftToRight, WrapContents=false, BackColor=Color.Transparent };
 qty.Controls.Add(CrearDatoProduccion("PLAN",plan,Color.FromArgb(111,210,235)));
 qty.Controls.Add(CrearDatoProduccion("SAP PRODUCIDA",producidoDm,Color.FromArgb(255,210,112)));
 qty.Controls.Add(CrearDatoProduccion("OK",ok,Color.FromArgb(107,242,169)));
 qty.Controls.Add(CrearDatoProduccion("RECHAZADA",scrap,Color.FromArgb(255,126,126)));
 qty.Controls.Add(CrearDatoProduccion("SFES PRODUCIDA",sfesProducido,Color.FromArgb(105,218,232)));
 qty.Controls.Add(CrearDatoProduccion("OK",sfesOk,Color.FromArgb(107,242,169)));
 qty.Controls.Add(CrearDatoProduccion("RECHAZADA",sfesRechazado,Color.FromArgb(255,126,126)));
 // Without an Estado filtro column the badge reads COMPLETADA or LISTADA. With that column,
 // DISPONIBLE takes precedence over COMPLETADA, and a row that is neither shows REVISAR. The badge
 // is kept 18 pixels from the card's right edge on resize.
 var badge=new Label{Text=!estadoListado?(completada?"COMPLETADA":"LISTADA"):(apta?"DISPONIBLE":(completada?"COMPLETADA":"REVISAR")),BackColor=badgeColor,ForeColor=Color.White,Font=new Font("Segoe UI",9,FontStyle.Bold),Size=new Size(120,28),TextAlign=ContentAlignment.MiddleCenter,Anchor=AnchorStyles.Top|AnchorStyles.Right,Location=new Point(card.Width-145,15)}; card.Resize += (s,e)=>badge.Left=card.ClientSize.Width-badge.Width-18;
 card.Controls.Add(title); card.Controls.Add(part); card.Controls.Add(creado); card.Controls.Add(qty); card.Controls.Add(badge);
 bool newWoBackflush=Valor(row,"Es NEWBACKFLUSH")=="SI";
 // SHIP DATE is added only when Program.olsdos is 1 and the row's Es NEWBACKFLUSH value is not SI.
 if(Program.olsdos==1 && !newWoBackflush){
    var shipDate=new Label{Text="SHIP DATE: "+Fecha(row,"SHIPDATE"),ForeColor=Color.FromArgb(112,226,232),Font=new Font("Segoe UI Semibold",9.5f,FontStyle.Bold),Location=new Point(650,45),AutoSize=true};
    card.Controls.Add(shipDate);
 }
 // The state panel holds two rows of chips built by AgregarEstado, and the branch below chooses
 // which checks appear. The last branch evaluates each column: the station model must be SI,
 // Calendarizada must be 1, and the OptiPro status must be 2 or 6. Any other status still passes
 // when the order is complete, and the chip says so. When Program.olsdos is 1 it also checks
 // CardCode, RAN and PO.
 var statePanel=new Panel{Location=new Point(24,100),Width=card.ClientSize.Width-48,Height=92,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,BackColor=completada?Color.FromArgb(11,64,43):Color.FromArgb(11,36,55),Padding=new Padding(8)};
 var stateRow1=new FlowLayoutPanel{Location=new Point(8,8),Width=statePanel.ClientSize.Width-16,Height=34,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,BackColor=Color.Transparent};
 var stateRow2=new FlowLayoutPanel{Location=new Point(8,49),Width=statePanel.ClientSize.Width-16,Height=34,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,BackColor=Color.Transparent};
 statePanel.Controls.Add(stateRow1); statePanel.Controls.Add(stateRow2);
 // NEWBACKFLUSH rows are checked for the station model, WIP equal to Program.WipPlanta ignoring
 // case, SAP status R and an ACTIVO BOM. PO fields are checked only when Program.olsdos is 1, and
 // the last chip shows the filter result.
 if(newWoBackflush){
    AgregarEstado(stateRow1,"Modelo estación",Valor(row,"Coincide modelo estación")=="SI",Valor(row,"Coincide modelo estación"));
    AgregarEstado(stateRow1,"WIP / Planta",string.Equals(Valor(row,"WIP"),Program.WipPlanta,StringComparison.OrdinalIgnoreCase),Valor(row,"WIP")+" / "+Program.Planta);
    AgregarEstado(stateRow1,"Estatus SAP",Valor(row,"Estatus SAP")=="R",Valor(row,"Estatus SAP")+" · requiere R");
    AgregarEstado(stateRow2,"Variante BOM",Valor(row,"Estado BOM")=="ACTIVO",Valor(row,"Variante BOM")+" · "+Valor(row,"Estado BOM"));
    if(Program.olsdos==1) AgregarEstado(stateRow2,"PO / PO Line",!string.IsNullOrWhiteSpace(Valor(row,"U_PO")) && !string.IsNullOrWhiteSpace(Valor(row,"U_PO_Line")),Valor(row,"U_PO")+" / "+Valor(row,"U_PO_Line"));
    AgregarEstado(stateRow2,"Filtro",apta,estado);
    card.Controls.Add(statePanel); return card;
 } else if(!estadoListado){
    // Without an Estado filtro column, the model, calendar and status chips are shown as passed
    // with fixed texts. Only RAN and PO / PO Line are evaluated, and only when Program.olsdos is
    // 1.
    AgregarEstado(stateRow1,"Modelo estación",true,"SI"); AgregarEstado(stateRow1,"Calendarizada",true,"1"); AgregarEstado(stateRow1,"Estatus SAP / OptiPro",true,"Código permitido 2 o 6");
    if(Program.olsdos==1){ var ran=Valor(row,"U_OPTM_RAN"); var po=Valor(row,"U_PO"); var poLine=Valor(row,"U_PO_Line"); AgregarEstado(stateRow2,"Cliente OLS",true,"C001"); AgregarEstado(stateRow2,"RAN",!string.IsNullOrWhiteSpace(ran),ran); AgregarEstado(stateRow2,"PO / PO Line",!string.IsNullOrWhiteSpace(po) && !string.IsNullOrWhiteSpace(poLine),po+" / "+poLine); }
    card.Controls.Add(statePanel); return card;
 } else { AgregarEstado(stateRow1,"Modelo estación",Valor(row,"Coincide modelo estación")=="SI",Valor(row,"Coincide modelo estación")); AgregarEstado(stateRow1,"Calendarizada",Valor(row,"Calendarizada")=="1",Valor(row,"Calendarizada")); var statusValue=Valor(row,"Estatus OptiPro"); var statusAllowed=statusValue=="2" || statusValue=="6"; AgregarEstado(stateRow1,"Estatus SAP / OptiPro",statusAllowed || completada,!statusAllowed && completada?"Código "+statusValue+" · cerrada por producción completa":"Código "+statusValue+" · permitidos 2 y 6"); if(Program.olsdos==1){ AgregarEstado(stateRow2,"Cliente OLS",Valor(row,"CardCode")=="C001",Valor(row,"CardCode")); AgregarEstado(stateRow2,"RAN",!string.IsNullOrWhiteSpace(Valor(row,"U_OPTM_RAN")),Valor(row,"U_OPTM_RAN")); AgregarEstado(stateRow2,"PO / PO Line",!string.IsNullOrWhiteSpace(Valor(row,"U_PO")) && !string.IsNullOrWhiteSpace(Valor(row,"U_PO_Line")),Valor(row,"U_PO")+" / "+Valor(row,"U_PO_Line")); } card.Controls.Add(statePanel); return card; }
}
/// <summary>
/// Shows the quantity truncated, not rounded, with group separators, so 12.7 shows as 12.
/// </summary>
static Control CrearDatoProduccion(string titulo,decimal cantidad,Color color){ return new Label{Text=titulo+": "+decimal.Truncate(cantidad).ToString("N0"),ForeColor=color,BackColor=Color.Transparent,Font=new Font("Segoe UI Semibold",9.5f,FontStyle.Bold),AutoSize=true,Margin=new Padding(0,1,22,0)}; }
/// <summary>
/// Builds one pass/fail chip: green with a check mark or red with a cross, and a 1-pixel border
/// painted in the matching color. An empty or whitespace value is shown as VACÍO.
/// </summary>
static void AgregarEstado(FlowLayoutPanel contenedor,string titulo,bool ok,string valor){ var fondoCasilla=ok?Color.FromArgb(14,91,69):Color.FromArgb(112,35,42); var borde=ok?Color.FromArgb(44,210,145):Color.FromArgb(242,77,83); var linea=new FlowLayoutPanel{AutoSize=true,Height=30,Margin=new Padding(0,0,9,0),Padding=new Padding(7,4,7,4),WrapContents=false,BackColor=fondoCasilla}; linea.Paint+=(s,e)=>{ using(var pen=new Pen(borde,1)) e.Graphics.DrawRectangle(pen,0,0,linea.ClientSize.Width-1,linea.ClientSize.Height-1); }; linea.Controls.Add(new Label{Text=ok?"✓":"✕",ForeColor=ok?Color.FromArgb(107,255,187):Color.FromArgb(255,118,121),BackColor=fondoCasilla,Font=new Font("Segoe UI",10,FontStyle.Bold),AutoSize=true,Margin=new Padding(0,0,7,0)}); linea.Controls.Add(new Label{Text=titulo+":",ForeColor=ok?Color.FromArgb(185,228,211):Color.FromArgb(239,183,186),BackColor=fondoCasilla,Font=new Font("Segoe UI",9),AutoSize=true,Margin=new Padding(0,1,6,0)}); linea.Controls.Add(new Label{Text=string.IsNullOrWhiteSpace(valor)?"VACÍO":valor,ForeColor=Color.White,BackColor=fondoCasilla,Font=new Font("Segoe UI Semibold",9.5f,FontStyle.Bold),AutoSize=true,Margin=new Padding(0,0,0,0)}); contenedor.Controls.Add(linea); }
void ConfigurarAutoScrollTarjetas(){
 // Does nothing in grid mode.
 if(_cards==null) return;
 _autoScrollCards=new Timer{Interval=5500};
 // Every 5.5 s, unless paused or there is nothing to scroll, the panel moves down by one fifth of
 // its visible height, with a minimum of 1 pixel; a 600-pixel panel steps by 120. When the next
 // position would reach the maximum it jumps back to the top. The flag is raised around the change
 // so the Scroll handler does not count it as user scrolling.
 _autoScrollCards.Tick+=(s,e)=>{ if(_pausarAutoScroll || _cards.VerticalScroll.Maximum<=0) return; _moviendoAutoScroll=true; int siguiente=_cards.VerticalScroll.Value+Math.Max(1,_cards.ClientSize.Height/5); if(siguiente>=_cards.VerticalScroll.Maximum) siguiente=0; _cards.VerticalScroll.Value=Math.Min(siguiente,_cards.VerticalScroll.Maximum); _cards.PerformLayout(); _moviendoAutoScroll=false; };
 // A user scroll pauses auto-scroll for 6 s. The pause flag is cleared afterwards only if the form
 // has not been disposed in the meantime.
 _cards.Scroll+=async (s,e)=>{ if(_moviendoAutoScroll) return; _pausarAutoScroll=true; await Task.Delay(6000); if(!IsDisposed) _pausarAutoScroll=false; };
 // Stops the scroll timer when the form closes.
 FormClosed += (s,e)=>_autoScrollCards.Stop();
 _autoScrollCards.Start();
}
/// <summary>
/// Returns an empty string for a null row, a missing column or DBNull, so callers can compare and
/// concatenate without null checks.
/// </summary>
static string Valor(DataRow row,string columna){ return row!=null && row.Table.Columns.Contains(columna) && row[columna]!=DBNull.Value?row[columna].ToString():string.Empty; }
/// <summary>
/// Gives the truncated, grouped text of a numeric column, or 0 when the value does not parse.
/// </summary>
static string Numero(DataRow row,string columna){ decimal numero; return decimal.TryParse(Valor(row,columna),out numero)?decimal.Truncate(numero).ToString("N0"):"0"; }
/// <summary>
/// Returns 0 for a missing, empty or non-numeric value, so the card arithmetic never fails on bad
/// data.
/// </summary>
static decimal Cantidad(DataRow row,string columna){ decimal numero; return decimal.TryParse(Valor(row,columna),out numero)?numero:0m; }
/// <summary>
/// Parses with the current culture and shows the date as day/month/year. Anything unparsable,
/// including an empty value, shows SIN FECHA.
/// </summary>
static string Fecha(DataRow row,string columna){ var texto=Valor(row,columna); DateTime fecha; return DateTime.TryParse(texto,out fecha)?fecha.ToString("dd/MM/yyyy"):"SIN FECHA"; }

void dataGridView1_RowPrePaint(object sender, DataGridViewRowPrePaintEventArgs e)
{
 var dgv=sender as DataGridView;
 // Rows are colored only when all three quantity columns exist and the index is inside the grid.
 if(dgv==null || e.RowIndex<0 || e.RowIndex>=dgv.Rows.Count || !dgv.Columns.Contains("FGCantPlan") || !dgv.Columns.Contains("FGCantOK") || !dgv.Columns.Contains("FGCantScr")) return;
 // Production here is SAP OK plus scrap only. The cards also take the SFES counts into account.
 var row=dgv.Rows[e.RowIndex]; decimal plan=ObtenerCantidadCelda(row,"FGCantPlan"); decimal produccion=ObtenerCantidadCelda(row,"FGCantOK")+ObtenerCantidadCelda(row,"FGCantScr");
 if(dgv.Columns.Contains("Estado filtro")){
    var estado=row.Cells["Estado filtro"].Value==null?string.Empty:row.Cells["Estado filtro"].Value.ToString();
    // Rows whose filter state is anything other than Disponible para flujo turn dark red.
    if(!string.Equals(estado,"Disponible para flujo",StringComparison.OrdinalIgnoreCase)){
       row.DefaultCellStyle.BackColor=Color.FromArgb(101,51,47); row.DefaultCellStyle.ForeColor=Color.White;
    }
 }
 // This check runs after the filter color, so a complete row ends up green even when its filter
 // state would make it red.
 if(plan>0 && produccion>=plan){
    row.DefaultCellStyle.BackColor=Color.FromArgb(34,126,83);
    row.DefaultCellStyle.ForeColor=Color.White;
    row.DefaultCellStyle.SelectionBackColor=Color.FromArgb(45,158,105);
    row.DefaultCellStyle.SelectionForeColor=Color.White;
 }
}

static decimal ObtenerCantidadCelda(DataGridViewRow row,string columna)
{
 // Reads the raw cell value, not the formatted text. It returns 0 when the column is missing or
 // the value is null, DBNull or not a number.
 if(row==null || row.DataGridView==null || !row.DataGridView.Columns.Contains(columna)) return 0;
 var valor=row.Cells[columna].Value;
 decimal resultado;
 return valor!=null && valor!=DBNull.Value && decimal.TryParse(valor.ToString(),out resultado)?resultado:0;
}

// ---------- Helpers de estilo (seguros) ----------
static void SetupFillWrapSafe(DataGridView grid, string name, float fillWeight, int minWidth, DataGridViewContentAlignment align)
{
    // Each missing piece (grid, name, column, header cell) ends the call quietly, and a missing
    // cell style is created with defaults.
    if (grid == null || string.IsNullOrWhiteSpace(name)) return;
    if (grid.Columns == null || !grid.Columns.Contains(name)) return;

    var col = grid.Columns[name];
    if (col == null) return;

    if (col.DefaultCellStyle == null) col.DefaultCellStyle = new DataGridViewCellStyle();
    if (col.HeaderCell == null) return;
    // A new header style starts as a copy of the grid's header defaults, so setting WrapMode below
    // keeps the header colors and font.
    if (col.HeaderCell.Style == null) col.HeaderCell.Style = new DataGridViewCellStyle(grid.ColumnHeadersDefaultCellStyle);

    // Layout is suspended during the changes and resumed in the finally block, even if a setting
    // throws.
    grid.SuspendLayout();
    try
    {
        if (col.Frozen)
        {
            // Las columnas congeladas no admiten Fill: usar solo por contenido.
            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
            col.MinimumWidth = Math.Max(0, minWidth);
        }
        else
        {
            // Intentar modo Fill; si falla por cualquier razón, caer a DisplayedCells
            try
            {
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                // A weight of zero or less falls back to 100, and a negative minWidth becomes 0.
                col.FillWeight  = (fillWeight > 0 ? fillWeight : 100f);
                col.MinimumWidth = Math.Max(0, minWidth);
            }
            catch (InvalidOperationException)
            {
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
                col.MinimumWidth = Math.Max(0, minWidth);
            }
        }

        // Estilos comunes
        col.DefaultCellStyle.Alignment = align;
        // Alignment and wrapping are applied in both the frozen and the Fill branches.
        col.DefaultCellStyle.WrapMode  = DataGridViewTriState.True;
        col.HeaderCell.Style.WrapMode  = DataGridViewTriState.True;
    }
    finally
    {
        grid.ResumeLayout();
    }
}


static void SetIntFormatSafe(DataGridView grid, string colName)
{
    if (grid == null || string.IsNullOrWhiteSpace(colName)) return;
    if (grid.Columns == null || !grid.Columns.Contains(colName)) return;
    var col = grid.Columns[colName];
    if (col == null) return;
    if (col.DefaultCellStyle == null) col.DefaultCellStyle = new DataGridViewCellStyle();
    // N0 shows numeric values with group separators and no decimals, and a null cell shows 0. Text
    // values in these columns are still handled by the CellFormatting handler.
    col.DefaultCellStyle.Format = "N0";
    col.DefaultCellStyle.NullValue = "0";
    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
}

static void AlignCenterSafe(DataGridView grid, string colName)
{
    // Uses the same guards as the other helpers and changes only the alignment.
    if (grid == null || string.IsNullOrWhiteSpace(colName)) return;
    if (grid.Columns == null || !grid.Columns.Contains(colName)) return;
    var col = grid.Columns[colName];
    if (col == null) return;
    if (col.DefaultCellStyle == null) col.DefaultCellStyle = new DataGridViewCellStyle();
    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
}

static void SetDateOnlyFormatSafe(DataGridView grid, string colName, string format = "yyyy-MM-dd")
{
    // The format is applied only when the bound column type is DateTime. Any other type has its
    // format cleared, which leaves date text to the CellFormatting handler.
    if (grid == null || string.IsNullOrWhiteSpace(colName)) return;
    if (grid.Columns == null || !grid.Columns.Contains(colName)) return;
    var col = grid.Columns[colName];
    if (col == null) return;
    if (col.DefaultCellStyle == null) col.DefaultCellStyle = new DataGridViewCellStyle();

    // Aplica formato solo sobre columnas DateTime; si no, limpia formato (sin ToString forzado)
    if (col.ValueType == typeof(DateTime) || col.ValueType == typeof(DateTime?))
    {
        col.DefaultCellStyle.Format = format;
        col.DefaultCellStyle.NullValue = "";
    }
    else
    {
        col.DefaultCellStyle.Format = "";
        col.DefaultCellStyle.NullValue = "";
    }
}


void dataGridView1_CellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
{
  // Header cells, with an index below 0, and empty values get no tooltip.
  if(e.RowIndex < 0 || e.ColumnIndex < 0) return;
  var grid=(DataGridView)sender;
  DataGridViewCell cell = grid[e.ColumnIndex, e.RowIndex];
  var value = cell?.Value?.ToString();
  if(string.IsNullOrEmpty(value)) return;

  using (var g = grid.CreateGraphics())
  {
    // The text is measured in the cell's inherited font. The tooltip is set only when the text is
    // wider than the cell minus 8 pixels or taller than it minus 4, which is when it is likely cut
    // off; otherwise an empty string suppresses it.
    var size = g.MeasureString(value, cell.InheritedStyle.Font);
    e.ToolTipText = (size.Width > cell.Size.Width - 8 || size.Height > cell.Size.Height - 4) ? value : string.Empty;
  }

}
/// <summary>
/// Closes the form, just as the footer button and Escape do.
/// </summary>
void btnAcSal_Click(object sender, EventArgs e) { Close(); }
}}
