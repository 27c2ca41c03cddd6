/*
 * Builds the operator's scrollable grid of QR codes for part numbers, records scanned defects, and
 * handles form load, close and layout. MostrarQRCodigosDeModelos turns a flat list of strings into
 * QR tiles inside an inner content panel. It moves that panel by changing its Top, driven by a
 * custom track-and-thumb scrollbar, the mouse wheel and an 85 ms timer that auto-scrolls. These
 * all share _qrAutoScrollContent and go through SetQrScroll, which clamps the offset and redraws
 * the thumb. Next appends a defect to the in-memory list, then, in inspection mode, inserts it
 * into MySQL with up to three attempts before clearing the input and redrawing the chart.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using QRCoder;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
namespace BelreVex
{
	public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm
	{
		/// <summary>
		/// Reads modelos in groups of three (part, description, type); when the type is OPAL and an
		/// entry follows, that fourth entry is taken as a base64 image. Stopping auto-scroll first
		/// matters because StopQrAutoScroll nulls _qrAutoScrollContent, which is assigned again
		/// further down.
		/// </summary>
		private void MostrarQRCodigosDeModelos(List<string> modelos)
		{
			StopQrAutoScroll();
			// Disposes the old tiles together with their bitmaps and fonts. The scrollbar track is
			// spared, but Clear below still detaches it, and EnsureQrCustomScrollbar re-adds it
			// afterwards.
			foreach (Control old in panelQR.Controls.Cast<Control>().ToList())
				if (!ReferenceEquals(old, _qrScrollTrack)) DisposeQrContent(old);
			panelQR.Controls.Clear();
			if (modelos == null)
				modelos = new List<string>();
			Console.WriteLine("GENERANDO QR AYUDA");
			List<(string NumeroParte, string Descripcion, string TipoOpal)> qrItems = new List<(string, string, string)>();
			for (int i = 0; i < modelos.Count; i += 3)
			{
				string parte = modelos[i];
				string desc = modelos[i + 1];
				string flag = modelos[i + 2];
				string cadenaB64 = null;
				if (!string.IsNullOrEmpty(flag) && flag.Equals("OPAL", StringComparison.OrdinalIgnoreCase) &&
				    i + 3 < modelos.Count)
				{
					cadenaB64 = modelos[i + 3];
					// Together with the loop's i += 3, this consumes four entries for an OPAL
					// item. For example, "P1","D","OPAL","b64","P2",... puts the next part at
					// index 4.
					i++;
				}
				// The type and the base64 string travel packed as "type|b64", and are split again
				// on '|' in the drawing loop. A null image yields "OPAL|", whose second part is
				// empty, so no image is drawn.
				qrItems.Add((parte, desc, flag + "|" + cadenaB64));
			}
			// The boolean key puts items with a non-empty description from the list first.
			// OrderByDescending is stable, so the input order is kept within each group.
			List<(string NumeroParte, string Descripcion, string Flags)> orderedQR = qrItems
				.OrderByDescending(p => !string.IsNullOrEmpty(p.Descripcion))
				.ToList();
			// The displayed description comes from this lookup, not from the list entry. Model
			// names are compared case-insensitively, and for duplicates the first description
			// wins.
			Dictionary<string, string> descPorParte = ConsultaModelo.ObtenerModelosYDescripcion()
				.GroupBy(item => item.Modelo ?? string.Empty, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(
					group => group.Key,
					group => group.First().Descripcion ?? string.Empty,
					StringComparer.OrdinalIgnoreCase);
			// Asegurar que el panel QR cuelgue directamente del formulario.
			if (!ReferenceEquals(panelQR.Parent, this)) {
				panelDefectos.Controls.Remove(panelQR);
				this.Controls.Add(panelQR);
				panelQR.BringToFront();
			}
			int viewportHeight = panelQR.Height;
			panelQR.AutoScroll = false;
			EnsureQrCustomScrollbar();
			// The width leaves room for the scrollbar plus 8 px, so that tiles do not sit under
			// the track. The panel starts as tall as the viewport and is resized after layout.
			Panel scrollContent = new Panel {
				Location = new Point(0, 0),
				Width = Math.Max(1, panelQR.ClientSize.Width - QrScrollBarWidth - 8),
				Height = Math.Max(1, viewportHeight),
				BackColor = Color.Transparent,
				Tag = "FS_NO_THEME"
			};
			panelQR.Controls.Add(scrollContent);
			// La pista debe quedar sobre el contenido para que clic y rueda respondan.
			if (_qrScrollTrack != null) _qrScrollTrack.BringToFront();
			_qrAutoScrollContent = scrollContent;
			int headerTop = 0;
			Label lblAyuda = new Label {
				Text = "Escanea el QR del número de parte a producir para empezar",
				ForeColor = Color.White,
				BackColor = Color.Transparent,
				Font = new Font("Segoe UI", string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase) ? 16 : 26, FontStyle.Bold),
				AutoSize = false,
				TextAlign = ContentAlignment.MiddleCenter,
				Size = new Size(scrollContent.Width, string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase) ? 42 : 60),
				Location = new Point(0, headerTop)
			};
			scrollContent.Controls.Add(lblAyuda);
			int colWidth = Math.Max(1, scrollContent.Width);
			bool windowSizeQr = string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase);
			// Worked example outside window mode, with colWidth 1000: columns = 1070/290 = 3,
			// margin 46, slot = (1000-40-92)/3 = 289, tile width = min(220, 289) = 220, QR side =
			// min(160, 192) = 160, QR left = 30, first X = (1000-752)/2 = 124.
			int qrColumns = windowSizeQr ? 3 : Math.Max(1, (colWidth + 70) / 290);
			int qrMargin = windowSizeQr ? 8 : (colWidth >= 900) ? 46 : 22;
			int qrRowGap = windowSizeQr ? 20 : (colWidth >= 900) ? 44 : 28;
			int slotWidth = Math.Max(120, (colWidth - (windowSizeQr ? QrScrollBarWidth : 40) - ((qrColumns - 1) * qrMargin)) / qrColumns);
			int recuadroAncho = Math.Max(windowSizeQr ? 150 : 128, Math.Min(windowSizeQr ? 190 : 220, slotWidth));
			int recuadroQRWidth = windowSizeQr
				? Math.Max(128, Math.Min(146, recuadroAncho - 18))
				: Math.Max(112, Math.Min(160, recuadroAncho - 28));
			int recuadroQRHeight = recuadroQRWidth;
			int recuadroQrLeft = Math.Max(0, (recuadroAncho - recuadroQRWidth) / 2);
			int centerX = Math.Max(4, (colWidth - (recuadroAncho * qrColumns + qrMargin * (qrColumns - 1))) / 2);
			int currentX = centerX;
			int currentY = lblAyuda.Bottom + (windowSizeQr ? QrScrollBarWidth : 20);
			int infoExtraLift = windowSizeQr ? 2 : 0;
			int labelTop = recuadroQRHeight + infoExtraLift;
			int labelHeight = windowSizeQr ? 34 : (colWidth < 430 ? 22 : 24);
			int descHeight = windowSizeQr ? 52 : (colWidth < 430 ? 30 : 32);
			int opalHeight = windowSizeQr ? 28 : (colWidth < 430 ? 24 : 26);
			int firstQrX = currentX;
			Color qrBackColor = GetMenuOperatorQrBackground(panelQR);
			Color qrColor = Color.White;
			foreach (var item in orderedQR)
			{
				string[] flags = item.Flags.Split('|');
				string TipoPieza = flags[0];
				string CadenaB64 = flags.Length > 1 ? flags[1] : null;
				string NumeroParte = item.NumeroParte;
				bool tieneOPAL = !string.IsNullOrEmpty(item.Descripcion);
				string descripcion;
				descPorParte.TryGetValue(NumeroParte ?? string.Empty, out descripcion);
				// The QR payload is the part number followed by "$".
				string qrData = NumeroParte + "$";
				Bitmap qrBmp;
				using (QRCodeGenerator qrGen = new QRCodeGenerator())
				using (QRCodeData qrCodeData = qrGen.CreateQrCode(qrData, QRCodeGenerator.ECCLevel.Q))
				using (QRCode qrCode = new QRCode(qrCodeData)) {
					// Renders at 20 px per module with a quiet zone, then resamples into a new
					// bitmap of the exact tile size. That new bitmap outlives the using block and
					// is owned by the PictureBox until DisposeQrContent.
					using (Bitmap tempBmp = qrCode.GetGraphic(20, qrColor, qrBackColor, true)) {
						qrBmp = new Bitmap(tempBmp, new Size(recuadroQRWidth, recuadroQRHeight));
					}
				}
				Panel panelItem = new Panel {
					Size = new Size(recuadroAncho, labelTop + infoExtraLift + labelHeight + descHeight + opalHeight),
					Location = new Point(currentX, currentY),
					BackColor = Color.Transparent,
					Tag = "FS_NO_THEME"
				};
				PictureBox pb = new PictureBox {
					Image = qrBmp,
					Size = new Size(recuadroQRWidth, recuadroQRHeight),
					SizeMode = PictureBoxSizeMode.StretchImage,
					Location = new Point(recuadroQrLeft, 0),
					BackColor = qrBackColor,
					Tag = "FS_NO_THEME"
				};
				panelItem.Controls.Add(pb);
				// OPAL grande a la derecha
				if (!string.IsNullOrEmpty(TipoPieza) && TipoPieza.Equals("OPAL", StringComparison.OrdinalIgnoreCase) &&
				    !string.IsNullOrEmpty(CadenaB64))
				{
					// The tile is widened by the 1000 px image plus 40 px and made at least 1000
					// px tall. Any base64 or image-format failure leaves the tile without the
					// picture.
					try {
						byte[] bytes = Convert.FromBase64String(CadenaB64);
						{ var ms = new System.IO.MemoryStream(bytes);
							var img = System.Drawing.Image.FromStream(ms);
							int opalSize = 1000;
							PictureBox imgOPAL = new PictureBox {
								Image = img,
								Size = new Size(opalSize, opalSize),
								SizeMode = PictureBoxSizeMode.Zoom,
								BackColor = Color.Transparent,
								Tag = "FS_NO_THEME",
								Location = new Point(recuadroQrLeft + recuadroQRWidth + 20, -230)
							};
							panelItem.Controls.Add(imgOPAL);
							panelItem.Width += opalSize + 40;
							panelItem.Height = Math.Max(panelItem.Height, opalSize);
						}
					} catch { }
				}
				Label lblNombre = new Label {
					Text = NumeroParte,
					ForeColor = Color.White,
					BackColor = Color.Transparent,
					TextAlign = ContentAlignment.MiddleCenter,
					Font = new Font("Segoe UI", 14, FontStyle.Bold),
					Size = new Size(recuadroAncho, labelHeight),
					Location = new Point(0, labelTop + infoExtraLift),
					AutoSize = false,
					Tag = "FS_NO_THEME"
				};
				panelItem.Controls.Add(lblNombre);
				// The name is fitted between 16 and 11 points in window mode, or between 14 and 9
				// otherwise.
				AutoFitLabelFont(lblNombre, windowSizeQr ? 16f : 14f, windowSizeQr ? 11f : 9f);
				// DESCRIPCIÓN debajo del número de parte (altura fija homogénea)
				Label lblDescripcion = new Label {
					Text = string.IsNullOrWhiteSpace(descripcion) ? "Sin descripcion" : descripcion.Trim(),
					ForeColor = Color.WhiteSmoke,
					BackColor = Color.Transparent,
					TextAlign = ContentAlignment.MiddleCenter,
					Font = new Font("Segoe UI", 9, FontStyle.Regular),
					Size = new Size(recuadroAncho, descHeight),
					Location = new Point(0, labelTop + infoExtraLift + labelHeight - 4),
					AutoSize = false,
					AutoEllipsis = false,
					Tag = "FS_NO_THEME"
				};
				panelItem.Controls.Add(lblDescripcion);
				AutoFitLabelFont(lblDescripcion, windowSizeQr ? 11.5f : 9f, windowSizeQr ? 9f : 7f);
				ToolTip tooltip = new ToolTip();
				tooltip.SetToolTip(panelItem, lblDescripcion.Text);
				tooltip.SetToolTip(pb, NumeroParte);
				tooltip.SetToolTip(lblDescripcion, lblDescripcion.Text);
				// This label appears only in FINES mode for FinA and FinB types. Its SI/No text
				// depends on the description entry from the input list, not on the database
				// description.
				if (Program.modo == "FINES" && (TipoPieza == "FinB" || TipoPieza == "FinA")) {
					Label lblOPAL = new Label {
						Text = tieneOPAL ? "SI tiene LED" : "No LED/No corte Laser",
						ForeColor = tieneOPAL ? Color.Chartreuse : Color.Red,
						BackColor = Color.Transparent,
						TextAlign = ContentAlignment.MiddleCenter,
						Font = new Font("Segoe UI", 16, FontStyle.Italic),
						Size = new Size(recuadroAncho, opalHeight),
						Location = new Point(0, labelTop + infoExtraLift + labelHeight + descHeight - 8),
						AutoSize = false,
						Tag = "FS_NO_THEME"
					};
					panelItem.Controls.Add(lblOPAL);
				}
				scrollContent.Controls.Add(panelItem);
				// The next X is advanced first, and the row breaks only if a tile of the same
				// width would overflow. With the example above, tiles go at 124, 390 and 656; the
				// next X would be 922, and 922+220 > 1000 wraps the row.
				currentX += panelItem.Width + qrMargin;
				// Salto de línea cuando el siguiente elemento ya no cabe en la fila
				if (currentX + panelItem.Width > scrollContent.Width) {
					currentX = firstQrX;
					currentY += panelItem.Height + qrRowGap;
				}
			}
			// Adds one base tile height below the last row's top so that the final row fits. The
			// content is never shorter than the viewport, which leaves nothing to scroll for short
			// lists.
			scrollContent.Height = Math.Max(viewportHeight, currentY + labelTop + infoExtraLift + labelHeight + descHeight + opalHeight);
			panelQR.Visible = true;
			panelQR.BringToFront();
			UpdateQrCustomScrollbar();
			StartQrAutoScrollIfNeeded();
		}
		/// <summary>
		/// Creates the track and thumb only when they are missing or disposed, so repeated calls
		/// reuse them. It re-attaches the track after panelQR.Controls.Clear detached it.
		/// </summary>
		private void EnsureQrCustomScrollbar()
		{
			if (panelQR == null) return;
			if (_qrScrollTrack == null || _qrScrollTrack.IsDisposed)
			{
				_qrScrollTrack = new Panel {
					Width = QrScrollBarWidth,
					BackColor = Color.FromArgb(11, 26, 36),
					Visible = false,
					Tag = "FS_NO_THEME"
				};
				panelQR.Controls.Add(_qrScrollTrack);
				_qrScrollTrack.MouseDown += (s, e) => {
					if (_qrScrollThumb == null || !_qrScrollThumb.Visible) return;
					// A click on the track centres the thumb on the pointer, and
					// SetQrScrollFromThumbTop converts that position into a content offset.
					int desiredTop = Math.Max(0, e.Y - _qrScrollThumb.Height / 2);
					SetQrScrollFromThumbTop(desiredTop);
				};
			}
			if (!ReferenceEquals(_qrScrollTrack.Parent, panelQR)) panelQR.Controls.Add(_qrScrollTrack);
			if (_qrScrollThumb == null || _qrScrollThumb.IsDisposed)
			{
				_qrScrollThumb = new Panel {
					Width = 8,
					BackColor = Color.FromArgb(74, 149, 183),
					Cursor = Cursors.Hand,
					Tag = "FS_NO_THEME"
				};
				_qrScrollTrack.Controls.Add(_qrScrollThumb);
				_qrScrollThumb.MouseEnter += (s, e) => _qrScrollThumb.BackColor = Color.FromArgb(124, 199, 227);
				_qrScrollThumb.MouseLeave += (s, e) => {
					if (!_qrScrollDragging) _qrScrollThumb.BackColor = Color.FromArgb(74, 149, 183);
				};
				_qrScrollThumb.MouseDown += (s, e) => {
					_qrScrollDragging = true;
					_qrScrollDragOffset = e.Y;
					// Capturing the mouse keeps MouseMove arriving while the pointer leaves the
					// narrow thumb during a drag. e.Y is relative to the thumb, so the grab offset
					// keeps the thumb from jumping.
					_qrScrollThumb.Capture = true;
					_qrScrollThumb.BackColor = Color.FromArgb(124, 199, 227);
				};
				_qrScrollThumb.MouseMove += (s, e) => {
					if (!_qrScrollDragging) return;
					int desiredTop = _qrScrollThumb.Top + e.Y - _qrScrollDragOffset;
					SetQrScrollFromThumbTop(desiredTop);
				};
				_qrScrollThumb.MouseUp += (s, e) => {
					_qrScrollDragging = false;
					_qrScrollThumb.Capture = false;
					_qrScrollThumb.BackColor = Color.FromArgb(74, 149, 183);
				};
			}
			// Removing the handler before adding it keeps repeated calls from subscribing it more
			// than once.
			panelQR.MouseWheel -= PanelQr_MouseWheel;
			panelQR.MouseWheel += PanelQr_MouseWheel;
		}
		/// <summary>
		/// Children are disposed depth-first. The image and font are read before Dispose. A font
		/// that is the same object as the parent's is left alone, so an inherited font is not
		/// disposed.
		/// </summary>
		private static void DisposeQrContent(Control control)
		{
			foreach (Control child in control.Controls.Cast<Control>().ToList()) DisposeQrContent(child);
			PictureBox pic = control as PictureBox;
			Image img = pic != null ? pic.Image : null;
			Font font = control.Parent != null && !ReferenceEquals(control.Font, control.Parent.Font) ? control.Font : null;
			control.Dispose();
			if (img != null) img.Dispose();
			if (font != null) font.Dispose();
		}
		private void PanelQr_MouseWheel(object sender, MouseEventArgs e)
		{
			if (_qrAutoScrollContent == null) return;
			int currentScroll = -_qrAutoScrollContent.Top;
			int step = 48;
			int direction = Math.Sign(e.Delta);
			// A positive wheel delta (wheel up) lowers the offset by 48 px, moving toward the top.
			// Only the sign is used, so a large delta still moves one step.
			int newScroll = currentScroll - (direction * step);
			SetQrScroll(newScroll);
		}
		/// <summary>
		/// Shows the track only when content exceeds the viewport, and resets the offset to 0
		/// otherwise. Thumb height is proportional to the visible fraction, at least 38 px and at
		/// most the track height. Example: track 580, viewport 600, content 1200 gives a 290 px
		/// thumb; at scroll 300 of 600, the thumb top is 300/600 × 290 = 145.
		/// </summary>
		private void UpdateQrCustomScrollbar()
		{
			if (panelQR == null || _qrAutoScrollContent == null || _qrScrollTrack == null || _qrScrollThumb == null) return;
			int maxScroll = GetQrMaxScroll();
			bool needsScroll = maxScroll > 0;
			_qrScrollTrack.Visible = needsScroll;
			if (!needsScroll) {
				_qrAutoScrollContent.Top = 0;
				return;
			}
			int trackHeight = Math.Max(20, panelQR.ClientSize.Height - QrScrollBarWidth);
			_qrScrollTrack.SetBounds(panelQR.ClientSize.Width - QrScrollBarWidth - 2, 6, QrScrollBarWidth, trackHeight);
			int thumbHeight = Math.Max(38, (int)Math.Round(_qrScrollTrack.Height * ((double)panelQR.ClientSize.Height / _qrAutoScrollContent.Height)));
			thumbHeight = Math.Min(_qrScrollTrack.Height, thumbHeight);
			_qrScrollThumb.Width = 8;
			_qrScrollThumb.Height = thumbHeight;
			_qrScrollThumb.Left = 2;
			int currentScroll = -_qrAutoScrollContent.Top;
			int travel = Math.Max(1, _qrScrollTrack.Height - _qrScrollThumb.Height);
			_qrScrollThumb.Top = maxScroll <= 0 ? 0 : (int)Math.Round((currentScroll / (double)maxScroll) * travel);
			_qrScrollTrack.BringToFront();
		}
		/// <summary>
		/// The maximum offset is content height minus viewport height, and is 0 when the content
		/// fits.
		/// </summary>
		private int GetQrMaxScroll()
		{
			if (panelQR == null || _qrAutoScrollContent == null) return 0;
			return Math.Max(0, _qrAutoScrollContent.Height - panelQR.ClientSize.Height);
		}
		/// <summary>
		/// This is the inverse of the thumb placement: the thumb top is clamped to 0..travel and
		/// mapped linearly onto 0..maxScroll. travel is at least 1, which avoids dividing by zero.
		/// </summary>
		private void SetQrScrollFromThumbTop(int thumbTop)
		{
			if (_qrScrollTrack == null || _qrScrollThumb == null) return;
			int travel = Math.Max(1, _qrScrollTrack.Height - _qrScrollThumb.Height);
			int clampedThumbTop = Math.Max(0, Math.Min(travel, thumbTop));
			int maxScroll = GetQrMaxScroll();
			int scroll = (int)Math.Round((clampedThumbTop / (double)travel) * maxScroll);
			SetQrScroll(scroll);
		}
		/// <summary>
		/// This is the single point where the content offset changes. Scrolling down means a
		/// negative Top, and the thumb is recomputed after every change.
		/// </summary>
		private void SetQrScroll(int scroll)
		{
			if (_qrAutoScrollContent == null) return;
			int maxScroll = GetQrMaxScroll();
			int clampedScroll = Math.Max(0, Math.Min(maxScroll, scroll));
			_qrAutoScrollContent.Top = -clampedScroll;
			UpdateQrCustomScrollbar();
		}
		/// <summary>
		/// Does nothing when content overflows by 4 px or less. The timer is created once and
		/// reused. Each start waits 18 ticks (about 1.5 s at 85 ms) before moving.
		/// </summary>
		private void StartQrAutoScrollIfNeeded()
		{
			if (panelQR == null || _qrAutoScrollContent == null) return;
			int viewportHeight = panelQR.ClientSize.Height;
			if (_qrAutoScrollContent.Height <= viewportHeight + 4) return;
			if (_qrAutoScrollTimer == null) {
				_qrAutoScrollTimer = new System.Windows.Forms.Timer { Interval = 85 };
				_qrAutoScrollTimer.Tick += QrAutoScrollTimer_Tick;
			}
			_qrAutoScrollPauseTicks = 18;
			_qrAutoScrollTimer.Start();
		}
		/// <summary>
		/// Clearing _qrAutoScrollContent also makes the wheel, SetQrScroll and the timer do nothing
		/// until a new grid is built.
		/// </summary>
		private void StopQrAutoScroll()
		{
			if (_qrAutoScrollTimer != null) _qrAutoScrollTimer.Stop();
			_qrAutoScrollContent = null;
			_qrAutoScrollPauseTicks = 0;
			if (_qrScrollTrack != null) _qrScrollTrack.Visible = false;
		}
		/// <summary>
		/// Stops itself once the panel is hidden or the content is gone. Otherwise it moves 1 px
		/// per tick; on reaching the end it jumps back to the top and pauses 24 ticks (about 2 s).
		/// </summary>
		private void QrAutoScrollTimer_Tick(object sender, EventArgs e)
		{
			if (panelQR == null || !panelQR.Visible || _qrAutoScrollContent == null) {
				StopQrAutoScroll();
				return;
			}
			int viewportHeight = panelQR.ClientSize.Height;
			int contentHeight = _qrAutoScrollContent.Height;
			int maxScroll = Math.Max(0, contentHeight - viewportHeight);
			if (maxScroll <= 0) return;
			if (_qrAutoScrollPauseTicks > 0) {
				_qrAutoScrollPauseTicks--;
				return;
			}
			int currentScroll = -_qrAutoScrollContent.Top;
			int nextScroll = currentScroll + 1;
			if (nextScroll >= maxScroll) {
				nextScroll = 0;
				_qrAutoScrollPauseTicks = 24;
			}
			SetQrScroll(nextScroll);
		}
		// Método reutilizable para procesar Next()
		private void Next()
		{
			// In the single-part QA flow, only the literal "OK" passes before QA has been released
			// or while an NG close is not in progress; anything else is rejected and the input is
			// cleared.
			if (txtCodigo.Text != "")
			{
				if (IsQaSinglePartFlow() && !_qaClosingNg && !string.Equals(txtCodigo.Text.Trim(), "OK", StringComparison.OrdinalIgnoreCase))
				{
					MostrarMensajeTemporal("Primero escanee una pieza y libere QA antes de registrar defectos.", 2);
					txtCodigo.Text = "";
					txtCodigo.Focus();
					return;
				}

				fecha = DateTime.Now.ToString("yyyy-MM-dd");
				hora = DateTime.Now.ToString("HH:mm");
				// def is used as the Id of the in-memory record. The record is added before any
				// database attempt, so it stays in the list even when the save fails.
				++def;

				// Guardar en RAM
				registrosDefectos.Add(new RegistroDefecto
				{
					Id = def,
					NumSerie = Program.descripcion,
					Fecha = fecha,
					Hora = hora,
					Defecto = txtCodigo.Text,
					LineaPintura = Program.linea
				});

				numserie = ""; // limpiar el número de serie
				fecha = "";
				hora = "";
				lblContador.Text = "Contador: " + con.ToString();
				lastRegisterTime = DateTime.Now;

				// Guardado defensivo: reintento corto por timeout/conexión/deadlock.
				// NO borra el registro si falla (evita falsos "guardado vacío").
				bool guardado = false;
				int intentos = 0;
				DateTime now = DateTime.Now;
				DateTime fechax = now.Date;
				TimeSpan horax = now.TimeOfDay;

				// The label serial is resolved once, before the retry loop, so every attempt sends
				// the same value.
				string serialEtiquetaPintura = ObtenerSerialEtiquetaParaPintura();

				if (Program.inspeccion == "SI")
				{
					// Connection errors (1042, 2003, 2013, 2006, 0), too-many-connections (1040)
					// and lock/deadlock errors (1205, 1213) use continue and so consume one of the
					// three attempts. A false return, a data or encoding error, or any other
					// exception ends the loop at once.
					while (intentos < 3 && !guardado)
					{
						intentos++;
						try
						{
							guardado = ConsultaReportePintura.AltaTR_Detalle(
								Program.modelopin, Program.descripcion, fechax, horax,
								txtCodigo.Text, Program.linea, Program.nomina, fechax, "", Program.nomina, Program.nominaCalidad, serialEtiquetaPintura);

							if (!guardado)
							{
								// sin excepción pero el insert falló (p.ej., ya existía)
								MostrarMensajeTemporal("⚠️ No se pudo guardar el registro. Intenta de nuevo.", 2);
								break;
							}
						}
						catch (MySqlException ex)
						{
							// 1062 = llave duplicada → ya estaba guardado (idempotencia)
							if (ex.Number == 1062)
							{
								MostrarMensajeTemporal("ℹ️ Registro ya estaba guardado (idempotente).", 2);
								guardado = true;
								break;
							}
							// 1042/2003/2013/2006 -> problemas de conexión (reintento)
							else if (ex.Number == 1042 || ex.Number == 2003 || ex.Number == 2013 || ex.Number == 2006 || ex.Number == 0)
							{
								MostrarMensajeTemporal("📶 Sin conexión / servidor no disponible. Reintentando...", 2);
								continue;
							}
							// 1040 -> Too many connections
							else if (ex.Number == 1040)
							{
								MostrarMensajeTemporal("⛔ Servidor saturado. Reintentando...", 2);
								continue;
							}
							// 1205/1213 -> lock wait timeout / deadlock
							else if (ex.Number == 1205 || ex.Number == 1213)
							{
								MostrarMensajeTemporal("🔄 Conflicto de concurrencia. Reintentando...", 2);
								continue;
							}
							// Datos no válidos
							else if (ex.Number == 1292)
							{
								MostrarMensajeTemporal("❌ Fecha/Hora inválidas al guardar. Reporta a sistemas.", 2);
								break;
							}
							// Encoding / carácter inválido en los KEYS
							else if (ex.Number == 1366)
							{
								MostrarMensajeTemporal("❌ Caracteres inválidos (codificación). Evita símbolos no soportados.", 2);
								break;
							}
							else
							{
								MostrarMensajeTemporal("❌ Error de BD: " + ex.Message, 2);
								break;
							}
						}
						catch (Exception ex)
						{
							MostrarMensajeTemporal("❌ Error inesperado: " + ex.Message, 2);
							break;
						}
					}
				}

				// limpiar input y refrescar gráfico/labels
				txtCodigo.Text = "";

				// The chart is redrawn from the whole in-memory list, including defects whose save
				// failed. Outside the inspection modes there is no chart manager (QA NG close).
				defectoManager?.GraficarDefectos(chart1, registrosDefectos.Select(x => (object)x).ToList(), null, null, labelNG: label3);
				UpdateOperatorModelInfoPanel();

				// limpiar caja
				txtCodigo.Clear();
			}
			txtCodigo.Focus();
		}
		/// <summary>
		/// Prefers the last scanned piece code. Otherwise it takes the most recent temporary record
		/// with a non-blank Parametro. With neither, it returns null.
		/// </summary>
		private string ObtenerSerialEtiquetaParaPintura()
		{
			// Si aún está disponible el último código escaneado, se usa directo.
			if (!string.IsNullOrWhiteSpace(_ultimoCodPiezaEscaneado))
				return _ultimoCodPiezaEscaneado.Trim();

			// Fallback: último registro temporal con Parametro renderizado (cod_pieza).
			if (registrosTemporales != null)
			{
				var reg = registrosTemporales.LastOrDefault(r => !string.IsNullOrWhiteSpace(r.Parametro));
				if (reg != null)
					return reg.Parametro.Trim();
			}

			return null;
		}
		private void ActualizarBlockerToolStrip()
		{
			if (_toolStripBlocker == null) return;
			_toolStripBlocker.Visible = false; // El bloqueador nunca se muestra
		}
		/// <summary>
		/// The close is logged first, whatever happens next. Once _allowClose is set, closing
		/// proceeds. A user close first tries ResetearPrograma and is cancelled if that fails.
		/// Other close reasons are not intercepted.
		/// </summary>
		private void MenuOperador_FormClosing(object sender, FormClosingEventArgs e)
		{
			ForceClearReadQrM28M20OnClose();
			BelreVex.Services.SystemEventLogService.Info(
				"NAVEGACION",
				"MenuOperador",
				"FORM_CLOSING",
				"MenuOperador cerrando. Reason=" + e.CloseReason.ToString() + "; AllowClose=" + _allowClose.ToString(),
				Program.WO,
				Program.modelo,
				Program.snp > 0 ? (int?)Program.snp : null,
				Program.operationSerial,
				null,
				null);
			if (_allowClose) return;
			if (e.CloseReason == CloseReason.UserClosing)
			{
				bool restartOk = ResetearPrograma();
				if (!restartOk)
				{
					e.Cancel = true;
					return;
				}
				_allowClose = true;
			}
		}
		private void btnCancelar_Click(object sender, EventArgs e)
		{
			this.Close();
		}
		private void MenuOperador_Load(object sender, EventArgs e)
		{
			BelreVex.UI.ZenlanixFillBar.Attach(panelProgreso);
			ExpandWorkOrderProgressPanel();
			// Forzar actualización de etiquetas al cargar el formulario
			lblContador.Text = "Contador: " + con.ToString();
			labelSNP.Text = "SNP: " + Program.snp.ToString();
			PrepareSingleInputUi();
			// A transparent panel is placed over the footer's bounds, and clicks on it send focus
			// back to the scanner box. ActualizarBlockerToolStrip keeps it hidden.
			_toolStripBlocker = new Panel {
				Bounds = tlstrpFooter.Bounds,
				BackColor = Color.Transparent,
				Cursor = Cursors.No,
				Visible = false,
				Tag = "FS_NO_THEME"
			};
			// Clic sobre el área bloqueada devuelve el foco a txtCodigo
			_toolStripBlocker.MouseDown += (s, e2) => {
				if (txtCodigo.CanFocus)
					txtCodigo.Select();
			};
			this.Controls.Add(_toolStripBlocker);
			_toolStripBlocker.BringToFront();
			// Actualizar blocker cuando txtModelo.Enabled cambia
			txtModelo.EnabledChanged += (s, e2) => ActualizarBlockerToolStrip();
			// Clic en toolstrip (botones de navegación y menú) → al salir se devuelve el foco al scanner
			tlstrpFooter.MouseDown += (s, e2) => { _toolStripActive = true; };
			tlstrpFooter.Leave += (s, e2) => {
				if (!_toolStripActive) return;
				_toolStripActive = false;
				// BeginInvoke defers the refocus until the Leave event has finished, so the focus
				// change made by the toolstrip does not override it. It only fires after a
				// toolstrip click set _toolStripActive.
				BeginInvoke((System.Action)(() => {
					if (IsDisposed) return;
					if (IsMultiPartMode && _multiPartStarted && txtCodigo != null && txtCodigo.CanFocus)
						txtCodigo.Select();
					else if (!IsMultiPartMode && txtCodigo != null && txtCodigo.CanFocus)
						txtCodigo.Select();
				}));
			};
			txtCodigo.Leave += (leaveS, leaveE) => {
				if (!IsMultiPartMode || !_multiPartStarted)
					return;

				// A one-shot 80 ms timer stops and disposes itself on its first tick, then
				// refocuses the scanner box if a multi-part run is still active.
				System.Windows.Forms.Timer focusReturnTimer = new System.Windows.Forms.Timer { Interval = 80 };
				focusReturnTimer.Tick += (tickS, tickE) => {
					System.Windows.Forms.Timer t = (System.Windows.Forms.Timer)tickS;
					t.Stop();
					t.Dispose();

					if (!IsDisposed && IsMultiPartMode && _multiPartStarted && txtCodigo != null && txtCodigo.CanFocus)
					{
						// Devolver el foco al campo del scanner.
						txtCodigo.Select();
					}
				};
				focusReturnTimer.Start();
			};
			SetupMultiPartMode();
			int referenceWidth = 1920;
			int referenceHeight = 1080;
			int currentWidth = Screen.PrimaryScreen.Bounds.Width;
			int currentHeight = Screen.PrimaryScreen.Bounds.Height;
			// The scale factors are relative to a 1920×1080 reference. For example, a 1366-wide
			// screen gives scaleX ≈ 0.711.
			this.scaleX = ((float)currentWidth / (float)referenceWidth);
			this.scaleY = ((float)currentHeight / (float)referenceHeight);
			if (Program.windowsize == "SI") {
				BelreVex.UI.ZenlanixFormScaler.ScaleToScreenFraction(this, currentWidth, currentHeight, 0.5f, true);
				ExpandWindowSizeHeight(currentHeight);
				AlignSingleInputLayoutAfterScale();
				CompactWindowSizeOperatorInputs();
				ExpandWindowSizeJphPanelHeight();
				FixListViewScaling(listHistorial);
			}
			// This runs last so that the top band is placed against the progress panel's final
			// size after any window-mode scaling.
			AlignTopBandBelowProgress();
		}
		/// <summary>
		/// Ensures the progress panel is at least 46 px tall. It then finds the highest control
		/// lying 20 px or more below the panel's top and over 10 px above the footer, and pushes
		/// that band down so it starts 8 px under the panel. Example: panel top 10, bottom 56,
		/// nearest control at 50 gives extra = 64-50 = 14.
		/// </summary>
		private void ExpandWorkOrderProgressPanel()
		{
			if (panelProgreso == null || panelProgreso.IsDisposed) return;
			if (panelProgreso.Height < 46) panelProgreso.Height = 46;

			int nextTop = int.MaxValue;
			foreach (Control control in Controls)
			{
				if (control == null || ReferenceEquals(control, panelProgreso) || ReferenceEquals(control, labelSNP) || ReferenceEquals(control, tlstrpFooter)) continue;
				bool belowProgress = control.Top >= panelProgreso.Top + 20;
				bool aboveFooter = tlstrpFooter == null || control.Top < tlstrpFooter.Top - 10;
				if (belowProgress && aboveFooter) nextTop = Math.Min(nextTop, control.Top);
			}
			if (nextTop == int.MaxValue) return;

			int desiredTop = panelProgreso.Bottom + 8;
			int extra = desiredTop - nextTop;
			if (extra <= 0) return;
			foreach (Control control in Controls)
			{
				if (control == null || ReferenceEquals(control, panelProgreso) || ReferenceEquals(control, labelSNP) || ReferenceEquals(control, tlstrpFooter)) continue;
				bool inTopBand = control.Top >= nextTop && (tlstrpFooter == null || control.Top < tlstrpFooter.Top - 10);
				if (inTopBand) control.Top += extra;
			}
		}
		/// <summary>
		/// Moves a fixed set of controls together so the highest one sits 8 px below the progress
		/// panel. The shift can be negative, which moves them up. Example: panel bottom 56 and
		/// highest top 90 gives a shift of -26.
		/// </summary>
		private void AlignTopBandBelowProgress()
		{
			if (panelProgreso == null || panelProgreso.IsDisposed) return;
			Control[] controls = new Control[] { label5, label8, labelSNP, lblContador, label10, label3, label15, label16, label17, label18, label22, ensamble_ins, comboBox1, picModelo, panelinfo };
			int firstTop = int.MaxValue;
			foreach (Control control in controls)
			{
				if (control == null || control.IsDisposed) continue;
				firstTop = Math.Min(firstTop, control.Top);
			}
			if (firstTop == int.MaxValue) return;
			int desiredTop = panelProgreso.Bottom + 8;
			int shift = desiredTop - firstTop;
			if (shift == 0) return;
			foreach (Control control in controls)
			{
				if (control == null || control.IsDisposed) continue;
				control.Top += shift;
			}
		}
		// Estira la ventana verticalmente dentro del área de trabajo de la pantalla.
		private void ExpandWindowSizeHeight(int screenHeight)
		{
			Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
			// The extra height is a sixth of the screen, clamped to 90..180 px: 1080 gives 180,
			// and 768 gives 128. The result is capped at the working-area height minus 20.
			int extraHeight = Math.Max(90, Math.Min(180, screenHeight / 6));
			int newHeight = Math.Min(workingArea.Height - 20, this.Height + extraHeight);
			if (newHeight <= this.Height) return;
			int bottom = this.Bottom;
			this.Height = newHeight;
			// Keeps the bottom edge where it was by moving the top up, but never above 10 px below
			// the working area's top.
			this.Top = Math.Max(workingArea.Top + 10, bottom - this.Height);
			PositionFooterMenuButton();
		}
		/// <summary>
		/// Applies only in window-size mode. It narrows the three combos, puts comboBox1 6 px to
		/// the right of ensamble_ins on the same row, and clamps the scanner box font to 11..13 pt.
		/// The box is made 2 px shorter, but not below 26 px, and the single-input layout is
		/// realigned afterwards.
		/// </summary>
		private void CompactWindowSizeOperatorInputs()
		{
			if (!string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase)) return;
			CompactComboForWindowSize(ensamble_ins, 86);
			CompactComboForWindowSize(comboBox1, 62);
			CompactComboForWindowSize(snp_ele, 116);
			if (ensamble_ins != null && comboBox1 != null) {
				comboBox1.Left = ensamble_ins.Right + 6;
				comboBox1.Top = ensamble_ins.Top;
			}
			if (txtCodigo != null) {
				float fieldFontSize = Math.Max(11f, Math.Min(13f, txtCodigo.Font.Size));
				txtCodigo.Font = new Font(txtCodigo.Font.FontFamily, fieldFontSize, txtCodigo.Font.Style, GraphicsUnit.Point);
				txtCodigo.Height = Math.Max(26, txtCodigo.Height - 2);
			}
			AlignSingleInputLayoutAfterScale();
		}
	}
}
