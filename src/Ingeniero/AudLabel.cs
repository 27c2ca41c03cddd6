/*
 * Provides a window for composing and printing audit labels in three formats. One is an ELVIRO box
 * label drawn by an editable canvas, and two are Zenlanix formats that LabelPrinter renders to an
 * image. Every edit in the field panel goes through ApplyFields, which rebuilds the derived QR,
 * copies all field values to the canvas and redraws whichever preview is visible. In the Zenlanix
 * formats, a part number typed or picked from a MySQL model catalog is looked up over ODBC on a
 * worker thread to fill description, SNP and quantity, and a version counter discards stale
 * answers. A set of flags keeps field writes from looping through each other's change handlers,
 * and labels can also be imported from a '+'-separated text file and printed singly or in bulk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreVex.Ingeniero
{
    /// <summary>
    /// Form that owns every control, the shared fields dictionary and the state flags below; all
    /// work runs on the UI thread except the item query inside FindSapItem.
    /// </summary>
    public sealed class AudLabel : Form
    {
        /// <summary>
        /// Printer name that LoadPrinters preselects first when it is installed, compared without
        /// regard to case.
        /// </summary>
        private const string PrinterWo = "PRINTERWO";
        /// <summary>
        /// Editor inputs keyed by the text shown on their label, such as "Work Order" or "FSMX
        /// Number". The same strings are used by ValueOf, the bounds table and the canvas data, so
        /// renaming a field means renaming it everywhere. BuildFields clears and refills it.
        /// </summary>
        private readonly Dictionary<string, Control> fields = new Dictionary<string, Control>();
        /// <summary>
        /// Only one of this canvas and zenlanixPreview is visible at a time; ApplyFields swaps them
        /// by format.
        /// </summary>
        private readonly ElviroLabelCanvas preview;
        private readonly PictureBox zenlanixPreview;
        private readonly ComboBox cboPrinters, cboLabelType;
        private Panel editor;
        /// <summary>
        /// Field whose editor last got focus; it survives a format change, and a name the new
        /// format lacks simply gets no highlight.
        /// </summary>
        private string focusedField;
        /// <summary>
        /// Model catalog read from MySQL once and reused on every editor rebuild; while it is
        /// empty, the next rebuild queries again.
        /// </summary>
        private readonly List<AuditModelItem> modelItems = new List<AuditModelItem>();
        /// <summary>
        /// Labels from the last import; they are replaced only when a new file yields at least one
        /// valid line.
        /// </summary>
        private readonly List<ImportedAuditLabel> importedLabels = new List<ImportedAuditLabel>();
        private readonly ComboBox cboImportedPartNumbers;
        /// <summary>
        /// Set while code writes the part number combo or the radios, so their change handlers
        /// neither restart matching nor start another lookup.
        /// </summary>
        private bool applyingModelSelection;
        /// <summary>
        /// Catalog entry matched to the current part number text, or null when nothing matched; the
        /// lookup reads its two numbers.
        /// </summary>
        private AuditModelItem selectedModel;
        /// <summary>
        /// Both radios are null in the ELVIRO format, so every use checks for null.
        /// </summary>
        private RadioButton internalPartNumber;
        private RadioButton clientPartNumber;
        private AuditLabelType selectedLabelType = AuditLabelType.Elviro;
        /// <summary>
        /// Incremented when each lookup starts and by ApplyImportedLabel; a finished lookup applies
        /// its result only if the counter still holds its own value, so only the newest request
        /// wins.
        /// </summary>
        private int sapLookupVersion;
        /// <summary>
        /// Stops the copy from SNP into Quantity from immediately copying back.
        /// </summary>
        private bool synchronizingSnpQuantity;
        /// <summary>
        /// Set while ApplyFields writes the generated QR, so the nested ApplyFields raised by that
        /// write skips regeneration.
        /// </summary>
        private bool updatingDerivedQr;
        /// <summary>
        /// Makes ApplyQuickLoad ignore calls that arrive while it is already filling fields.
        /// </summary>
        private bool applyingQuickLoad;
        /// <summary>
        /// While an imported label is copied in, ApplyFields and the catalog lookup both stand
        /// down, leaving a single render at the end.
        /// </summary>
        private bool applyingImportedLabel;
        /// <summary>
        /// QR text taken verbatim from a quick-load string or an imported label; in the Normal
        /// format it replaces the QR BuildAuditQr would assemble. BuildFields resets it.
        /// </summary>
        private string quickLoadQrBase;
        /// <summary>
        /// Part number to print, kept apart from the combo text so a picked entry yields its bare
        /// model name; ValueOf returns it for "Part Number" when it is not blank.
        /// </summary>
        private string auditPartNumber;

        /// <summary>
        /// Builds header, footer and body in code; the body is anchored and placed by layoutBody
        /// rather than docked.
        /// </summary>
        public AudLabel()
        {
            Text = "AudLabel - ELVIRO caja";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1450, 820); Size = new Size(1580, 900);
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(11, 35, 64);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(13, 27, 42) };
            header.Controls.Add(new Label { Dock = DockStyle.Left, Width = 420, Text = "Auditoría de etiquetas", Font = new Font("Segoe UI", 16F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(18, 0, 0, 0), ForeColor = Color.White });
            cboLabelType = new ComboBox { Dock = DockStyle.Right, Width = 235, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Bold), BackColor = Color.White, ForeColor = Color.FromArgb(13, 27, 42) };
            cboLabelType.Items.AddRange(new object[] { "ELVIRO Caja", "Zenlanix Normal", "Zenlanix NewBackflush" });
            // The index is set before the handler is attached, so construction does not rebuild
            // here; BuildFields at the end builds the default ELVIRO fields.
            cboLabelType.SelectedIndex = 0;
            // The cast relies on the three combo items being in the same order as the
            // AuditLabelType members: index 0 is Elviro, 1 is ZenlanixNormal and 2 is
            // ZenlanixNewBackflush. Reordering either one changes which format is built.
            cboLabelType.SelectedIndexChanged += (s, e) => ChangeLabelType((AuditLabelType)cboLabelType.SelectedIndex);
            header.Controls.Add(cboLabelType);
            Controls.Add(header);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 68, Padding = new Padding(14), BackColor = Color.FromArgb(18, 49, 82) };
            cboPrinters = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330, Dock = DockStyle.Left };
            var lbl = new Label { Text = "Impresora:", Width = 78, Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft };
            var close = CreateButton("Cerrar", Color.FromArgb(18, 49, 82), Color.White); close.Dock = DockStyle.Right; close.Width = 105; close.Click += (s, e) => Close();
            var print = CreateButton("Imprimir etiqueta", Color.FromArgb(0, 190, 220), Color.FromArgb(11, 35, 64)); print.Dock = DockStyle.Right; print.Width = 155; print.Click += Print_Click;
            var savePreview = CreateButton("Guardar preview", Color.FromArgb(31, 79, 121), Color.White); savePreview.Dock = DockStyle.Right; savePreview.Width = 135; savePreview.Click += SavePreview_Click;
            var copyPreview = CreateButton("Copiar preview", Color.FromArgb(31, 79, 121), Color.White); copyPreview.Dock = DockStyle.Right; copyPreview.Width = 130; copyPreview.Click += CopyPreview_Click;
            var printAllImported = CreateButton("Imprimir todas", Color.FromArgb(0, 125, 145), Color.White); printAllImported.Dock = DockStyle.Right; printAllImported.Width = 120; printAllImported.Click += PrintAllImported_Click;
            var printImportedPart = CreateButton("Imprimir por parte", Color.FromArgb(0, 125, 145), Color.White); printImportedPart.Dock = DockStyle.Right; printImportedPart.Width = 145; printImportedPart.Click += PrintImportedPart_Click;
            var importFile = CreateButton("Importar TXT", Color.FromArgb(0, 190, 220), Color.FromArgb(11, 35, 64)); importFile.Dock = DockStyle.Right; importFile.Width = 115; importFile.Click += ImportFile_Click;
            // Disabled until an import fills it with the distinct part numbers of the file.
            cboImportedPartNumbers = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 175, Dock = DockStyle.Right, Enabled = false };
            cboImportedPartNumbers.SelectedIndexChanged += ImportedPartNumber_SelectedIndexChanged;
            footer.Controls.Add(close); footer.Controls.Add(print); footer.Controls.Add(savePreview); footer.Controls.Add(copyPreview); footer.Controls.Add(printAllImported); footer.Controls.Add(printImportedPart); footer.Controls.Add(cboImportedPartNumbers); footer.Controls.Add(importFile); footer.Controls.Add(cboPrinters); footer.Controls.Add(lbl);
            Controls.Add(footer);

            var body = new SplitContainer
            {
                FixedPanel = FixedPanel.None,
                BackColor = Color.FromArgb(11, 35, 64),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            body.Panel1.Padding = new Padding(14); body.Panel2.Padding = new Padding(14);
            Controls.Add(body);
            editor = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(18, 49, 82), Padding = new Padding(12) };
            body.Panel1.Controls.Add(editor);
            preview = new ElviroLabelCanvas { Dock = DockStyle.Fill, BackColor = Color.DimGray, Padding = new Padding(8) };
            preview.SelectedElementChanged += Preview_SelectedElementChanged;
            body.Panel2.Controls.Add(preview);
            zenlanixPreview = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.DimGray, SizeMode = PictureBoxSizeMode.Zoom, Visible = false };
            zenlanixPreview.Paint += ZenlanixPreview_Paint;
            body.Panel2.Controls.Add(zenlanixPreview);
            // Fits the body between header and footer with minimum widths of 680 for the editor
            // and 500 for the preview, shrinking the editor minimum first. With 1576 pixels
            // available, both minimums hold and the splitter goes to max(680, 788) = 788. With
            // 1000 available, the editor minimum drops to 500 and the splitter lands at 500. It
            // moves only when both minimums fit.
            Action layoutBody = () =>
            {
                body.Bounds = new Rectangle(0, header.Height, ClientSize.Width, Math.Max(0, ClientSize.Height - header.Height - footer.Height));
                int available = Math.Max(0, body.Width - body.SplitterWidth);
                int panel1Min = Math.Min(680, Math.Max(0, available - 500));
                int panel2Min = Math.Min(500, Math.Max(0, available - panel1Min));
                body.Panel1MinSize = panel1Min;
                body.Panel2MinSize = panel2Min;
                if (available >= panel1Min + panel2Min)
                {
                    int desiredPreviewWidth = Math.Max(panel1Min, available / 2);
                    body.SplitterDistance = Math.Min(desiredPreviewWidth, available - panel2Min);
                }
            };
            layoutBody();
            // Runs again on every resize, so maximizing or restoring refits the panels.
            Resize += (s, e) => layoutBody();

            // Fields are built now; printers are listed on Load.
            BuildFields(); Load += (s, e) => LoadPrinters();
        }

        /// <summary>
        /// Runs when an element is picked on the ELVIRO canvas: it focuses the matching editor box
        /// and selects its text. The canvas reports both FSMX boxes as "FSMX", which maps to FSMX
        /// Number; unknown names are ignored. Focusing raises Enter, which selects the same element
        /// again through FocusPreviewField.
        /// </summary>
        private void Preview_SelectedElementChanged(string element)
        {
            string field = element == "FSMX" ? "FSMX Number" : element;
            Control control;
            if (fields.TryGetValue(field, out control))
            {
                control.Focus();
                TextBox textBox = control as TextBox;
                if (textBox != null) textBox.SelectAll();
            }
        }

        /// <summary>
        /// Draws a translucent highlight over the focused field on the Zenlanix picture; the
        /// PictureBox raises Paint after drawing its image, so the box lies on top.
        /// </summary>
        private void ZenlanixPreview_Paint(object sender, PaintEventArgs e)
        {
            if (selectedLabelType == AuditLabelType.Elviro || string.IsNullOrWhiteSpace(focusedField) || zenlanixPreview.Image == null) return;
            // Bounds depend on the current Zenlanix format, so a field may have none.
            RectangleF source = GetZenlanixFieldBounds(focusedField);
            if (source.Width <= 0) return;

            // Matches Zoom mode by treating the label as 1600 by 1600, scaled to fit and centered.
            // For an 800 by 600 client area the scale is min(0.5, 0.375) = 0.375, offsetX is 100
            // and offsetY is 0, so the Normal QR box (1120, 1080, 400, 400) is outlined at (520,
            // 405, 150, 150).
            float scale = Math.Min(zenlanixPreview.ClientSize.Width / 1600f, zenlanixPreview.ClientSize.Height / 1600f);
            float offsetX = (zenlanixPreview.ClientSize.Width - 1600f * scale) / 2f;
            float offsetY = (zenlanixPreview.ClientSize.Height - 1600f * scale) / 2f;
            using (Pen selectionPen = new Pen(Color.FromArgb(0, 190, 220), 3F))
            using (SolidBrush selectionFill = new SolidBrush(Color.FromArgb(45, 0, 190, 220)))
            {
                RectangleF target = new RectangleF(offsetX + source.X * scale, offsetY + source.Y * scale, source.Width * scale, source.Height * scale);
                e.Graphics.FillRectangle(selectionFill, target);
                e.Graphics.DrawRectangle(selectionPen, target.X, target.Y, target.Width, target.Height);
            }
        }

        /// <summary>
        /// Field areas in the 1600-pixel space of the generated label: one table for Normal and the
        /// second for any other Zenlanix format. Date and Hour exist only in Normal, Serial only in
        /// the second; other names return RectangleF.Empty, whose zero width stops the highlight.
        /// </summary>
        private RectangleF GetZenlanixFieldBounds(string field)
        {
            if (selectedLabelType == AuditLabelType.ZenlanixNormal)
            {
                switch (field)
                {
                    case "Work Order": return new RectangleF(25, 50, 1000, 280);
                    case "Description": return new RectangleF(25, 370, 1500, 210);
                    case "Part Number": return new RectangleF(25, 600, 1100, 280);
                    case "Quantity": return new RectangleF(25, 910, 620, 90);
                    case "SNP": return new RectangleF(700, 910, 620, 90);
                    case "Date": return new RectangleF(25, 1010, 640, 80);
                    case "Hour": return new RectangleF(25, 1100, 640, 80);
                    case "Lot": return new RectangleF(25, 1200, 1050, 120);
                    case "Operator": return new RectangleF(700, 1010, 800, 150);
                    case "QR": return new RectangleF(1120, 1080, 400, 400);
                    default: return RectangleF.Empty;
                }
            }
            switch (field)
            {
                case "Work Order": return new RectangleF(25, 35, 775, 185);
                case "Part Number": return new RectangleF(800, 35, 775, 185);
                case "Description": return new RectangleF(25, 245, 1550, 205);
                case "Quantity": return new RectangleF(25, 485, 775, 150);
                case "SNP": return new RectangleF(800, 485, 775, 150);
                case "Lot": return new RectangleF(25, 670, 775, 150);
                case "Serial": return new RectangleF(800, 855, 775, 120);
                case "Operator": return new RectangleF(25, 1388, 775, 125);
                case "QR": return new RectangleF(970, 1130, 430, 430);
                default: return RectangleF.Empty;
            }
        }

        /// <summary>
        /// Flat button in the form's palette; each caller sets dock, width and click handler.
        /// </summary>
        private Button CreateButton(string text, Color backColor, Color foreColor)
        {
            Button button = new Button
            {
                Text = text,
                BackColor = backColor,
                ForeColor = foreColor,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(0, 190, 220);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(40, 82, 120);
            return button;
        }

        /// <summary>
        /// Switching format rebuilds the editor from scratch, so typed values give way to that
        /// format's defaults.
        /// </summary>
        private void ChangeLabelType(AuditLabelType type)
        {
            selectedLabelType = type;
            BuildFields();
        }

        /// <summary>
        /// Clears the state tied to the old controls (model match, radios, quick-load QR), adds the
        /// current format's fields in display order and renders once at the end.
        /// </summary>
        private void BuildFields()
        {
            fields.Clear(); editor.Controls.Clear();
            selectedModel = null;
            auditPartNumber = null;
            internalPartNumber = null;
            clientPartNumber = null;
            applyingQuickLoad = false;
            quickLoadQrBase = null;
            bool elviro = selectedLabelType == AuditLabelType.Elviro;
            editor.Controls.Add(new Label { Text = elviro ? "Datos de auditoría ELVIRO" : "Datos de auditoría Zenlanix", Dock = DockStyle.Top, Height = 31, Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = Color.White });
            editor.Controls.Add(new Label { Text = elviro ? "Clic para editar; arrastra los datos dentro del preview." : "Los campos actualizan el formato real de producción.", Dock = DockStyle.Top, Height = 34, ForeColor = Color.FromArgb(146, 210, 230) });
            if (elviro)
            {
                AddField(editor, "Receiver", "ELVIRO Receiving\r\n100 Sample Street\r\nSample City, TX USA", multiline: true);
                AddField(editor, "Dock-Gate", "");
                AddField(editor, "Advice Note No (N)", "XXXXXXXXXXXX");
                AddField(editor, "Part No (P)", "1875176-00-F");
                AddField(editor, "Quantity (Q)", "96");
                AddField(editor, "Description", "EVEREST, DEMIST SLITTER ASY, DRIVER, IP", multiline: true);
                AddField(editor, "Supplier Part No (30)", "1875176-00-F");
                AddField(editor, "Supplier (V)", "47605973");
                AddField(editor, "Date", "D2026-07-21");
                AddField(editor, "Engr. change", "");
                AddField(editor, "FSMX Number", "125086402");
                AddField(editor, "FSMX Serial", "001");
                AddField(editor, "Serial No (S)", "18751760721001");
                AddField(editor, "Batch No (H)", "20260721");
            }
            else
            {
                AddField(editor, "Work Order", "WO00070499-8");
                AddModelField(editor, "Part Number", "684A27LF0A");
                AddPartNumberChoice(editor);
                AddField(editor, "Description", "ZENLANIX AUDIT LABEL", multiline: true);
                AddField(editor, "Lot", "HOCURHL262501");
                AddField(editor, "SNP", "336");
                AddField(editor, "Quantity", "336");
                AddField(editor, "Operator", "AUDIT");
                AddField(editor, "Serial", "WO00070499-8");
                // Only Normal gets Date and Hour, set to the current time, and the quick-load box.
                if (selectedLabelType == AuditLabelType.ZenlanixNormal)
                {
                    AddField(editor, "Date", DateTime.Now.ToString("yyyy-MM-dd"));
                    AddField(editor, "Hour", DateTime.Now.ToString("HH:mm:ss"));
                    AddQuickLoadField(editor);
                }
                // QR is read-only because ApplyFields regenerates it from the other fields.
                AddField(editor, "QR", "", multiline: true, readOnly: true);
            }
            // Initial values are set before the handlers attach, so building does not render once
            // per field.
            ApplyFields();
        }
        /// <summary>
        /// Adds a labelled TextBox below the lowest control tagged "audit-field". The heading
        /// labels carry no tag, so the first field starts at 81 + 10 = 91, with its box at 112; the
        /// multiline Receiver box ends at 166, so Dock-Gate starts at 176. A duplicate name throws
        /// from Dictionary.Add.
        /// </summary>
        private void AddField(Panel parent, string name, string value, bool multiline = false, bool readOnly = false)
        {
            int top = parent.Controls.Cast<Control>().Where(c => c.Tag as string == "audit-field").Select(c => c.Bottom).DefaultIfEmpty(81).Max() + 10;
            Label label = new Label { Text = name, Location = new Point(0, top), Size = new Size(650, 20), Tag = "audit-field", ForeColor = Color.White, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            TextBox box = new TextBox { Text = value, Location = new Point(0, top + 21), Width = 650, Multiline = multiline, Height = multiline ? 54 : 28, ReadOnly = readOnly, Tag = "audit-field", Font = new Font("Segoe UI", 10F), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            box.TextChanged += (s, e) => ApplyFields();
            // SNP and Quantity mirror each other in the Zenlanix formats, so editing one copies
            // its text into the other.
            if (name == "SNP" || name == "Quantity") box.TextChanged += (s, e) => SynchronizeSnpAndQuantity(name, box.Text);
            // Entering the box records the field and highlights it on the preview.
            box.Enter += (s, e) => FocusPreviewField(name);
            fields.Add(name, box);
            parent.Controls.Add(label); parent.Controls.Add(box);
        }

        /// <summary>
        /// Normal-only box for one string of five '+'-separated parts; registered as "Quick Load",
        /// so it also reaches the canvas data, but it has no highlight or SNP link.
        /// </summary>
        private void AddQuickLoadField(Panel parent)
        {
            int top = parent.Controls.Cast<Control>().Where(c => c.Tag as string == "audit-field").Select(c => c.Bottom).DefaultIfEmpty(81).Max() + 10;
            Label label = new Label { Text = "Carga rápida: QR_BASE+FECHA+HORA+DESCRIPCIÓN+OPERADOR", Location = new Point(0, top), Size = new Size(650, 20), Tag = "audit-field", ForeColor = Color.FromArgb(146, 210, 230), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            TextBox box = new TextBox { Location = new Point(0, top + 21), Width = 650, Height = 28, Tag = "audit-field", Font = new Font("Segoe UI", 10F), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            box.TextChanged += (s, e) => ApplyQuickLoad(box.Text);
            fields.Add("Quick Load", box);
            parent.Controls.Add(label); parent.Controls.Add(box);
        }

        /// <summary>
        /// Splits at most five ways, so the last part keeps any further '+': "A+B+C+D+E+F" gives QR
        /// base "A" and operator "E+F". Fewer than five parts do nothing, and each keystroke after
        /// the fourth '+' applies again.
        /// </summary>
        private void ApplyQuickLoad(string input)
        {
            if (applyingQuickLoad || selectedLabelType != AuditLabelType.ZenlanixNormal) return;
            string[] parts = (input ?? string.Empty).Split(new[] { '+' }, 5);
            if (parts.Length < 5) return;
            applyingQuickLoad = true;
            try
            {
                quickLoadQrBase = parts[0].Trim();
                SetFieldValue("Date", parts[1]);
                SetFieldValue("Hour", parts[2]);
                SetFieldValue("Description", parts[3]);
                SetFieldValue("Operator", parts[4]);
            }
            finally { applyingQuickLoad = false; }
            // Each SetFieldValue already rendered through its box's handler; this final render
            // picks up the QR base, which has no box.
            ApplyFields();
        }

        /// <summary>
        /// Writes trimmed text, with null treated as empty; names missing from the current format
        /// are skipped, so callers need not check the format.
        /// </summary>
        private void SetFieldValue(string field, string value)
        {
            Control control;
            if (fields.TryGetValue(field, out control)) control.Text = (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Copies SNP into Quantity or Quantity into SNP. Writing the target raises its TextChanged
        /// and calls back here; the flag and the equal-text check stop that second copy. It does
        /// nothing in the ELVIRO format.
        /// </summary>
        private void SynchronizeSnpAndQuantity(string sourceField, string value)
        {
            if (synchronizingSnpQuantity || selectedLabelType == AuditLabelType.Elviro) return;
            string targetField = sourceField == "SNP" ? "Quantity" : "SNP";
            Control target;
            if (!fields.TryGetValue(targetField, out target) || string.Equals(target.Text, value, StringComparison.Ordinal)) return;
            synchronizingSnpQuantity = true;
            try { target.Text = value ?? string.Empty; }
            finally { synchronizingSnpQuantity = false; }
        }

        /// <summary>
        /// Part Number as an editable combo listing the catalog, with autocomplete from its items;
        /// both picking and typing lead to ApplySelectedModel.
        /// </summary>
        private void AddModelField(Panel parent, string name, string value)
        {
            int top = parent.Controls.Cast<Control>().Where(c => c.Tag as string == "audit-field").Select(c => c.Bottom).DefaultIfEmpty(81).Max() + 10;
            Label label = new Label { Text = name, Location = new Point(0, top), Size = new Size(650, 20), Tag = "audit-field", ForeColor = Color.White, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            ComboBox combo = new ComboBox { Location = new Point(0, top + 21), Width = 650, Height = 28, Tag = "audit-field", Font = new Font("Segoe UI", 10F), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems, DropDownWidth = 760 };
            LoadModels(combo);
            combo.Text = value;
            // On a pick, the entry is deselected and the text replaced by the bare model name, so
            // the box shows "A1" rather than the long display text. These writes raise
            // SelectedIndexChanged and TextChanged again; the flag makes those nested calls skip
            // matching, and matching runs once after it clears.
            combo.SelectedIndexChanged += (s, e) =>
            {
                AuditModelItem item = combo.SelectedItem as AuditModelItem;
                if (item == null) ApplySelectedModel(combo.Text);
                else
                {
                    applyingModelSelection = true;
                    auditPartNumber = item.Modelo ?? string.Empty;
                    combo.SelectedIndex = -1;
                    combo.Text = item.Modelo ?? string.Empty;
                    applyingModelSelection = false;
                    ApplySelectedModel(item.Modelo);
                }
            };
            // Typed text becomes the audit part number unless code is writing the combo, then it
            // is matched against the catalog and rendered.
            combo.TextChanged += (s, e) => { if (!applyingModelSelection) auditPartNumber = (combo.SelectedItem as AuditModelItem)?.Modelo ?? combo.Text; ApplySelectedModel((combo.SelectedItem as AuditModelItem)?.Modelo ?? combo.Text); ApplyFields(); };
            combo.Enter += (s, e) => FocusPreviewField(name);
            fields.Add(name, combo);
            parent.Controls.Add(label); parent.Controls.Add(combo);
        }

        /// <summary>
        /// Radio pair choosing the internal or client number of the matched model. Both start
        /// disabled until ApplySelectedModel finds a match. A switch raises CheckedChanged on both
        /// buttons, and only the newly checked one starts a lookup, and only when code is not
        /// setting them.
        /// </summary>
        private void AddPartNumberChoice(Panel parent)
        {
            int top = parent.Controls.Cast<Control>().Where(c => c.Tag as string == "audit-field").Select(c => c.Bottom).DefaultIfEmpty(81).Max() + 6;
            Label label = new Label { Text = "Usar en etiqueta:", Location = new Point(0, top + 4), Size = new Size(125, 22), Tag = "audit-field", ForeColor = Color.FromArgb(146, 210, 230) };
            internalPartNumber = new RadioButton { Text = "Número interno", Checked = true, Enabled = false, Location = new Point(128, top), Size = new Size(145, 28), Tag = "audit-field", ForeColor = Color.White };
            clientPartNumber = new RadioButton { Text = "Número cliente", Enabled = false, Location = new Point(278, top), Size = new Size(160, 28), Tag = "audit-field", ForeColor = Color.White };
            internalPartNumber.CheckedChanged += async (s, e) => { if (internalPartNumber.Checked && !applyingModelSelection) await ApplySelectedPartNumberAsync(); };
            clientPartNumber.CheckedChanged += async (s, e) => { if (clientPartNumber.Checked && !applyingModelSelection) await ApplySelectedPartNumberAsync(); };
            parent.Controls.Add(label); parent.Controls.Add(internalPartNumber); parent.Controls.Add(clientPartNumber);
        }

        /// <summary>
        /// Adds the cached catalog to the combo, querying MySQL only while the cache is empty. The
        /// query skips blank model names, and null descriptions or client numbers become empty. On
        /// failure the user is told the number can be typed by hand.
        /// </summary>
        private void LoadModels(ComboBox combo)
        {
            if (modelItems.Count == 0)
            {
                try
                {
                    using (var connection = Conexion.ObtenerConexion())
                    using (var command = new MySql.Data.MySqlClient.MySqlCommand(
                        "SELECT NombreModelo, descripcion, modeloCliente FROM Modelo WHERE NombreModelo IS NOT NULL AND TRIM(NombreModelo) <> '' ORDER BY NombreModelo", connection))
                    {
                        connection.Open();
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read()) modelItems.Add(new AuditModelItem
                            {
                                Modelo = reader["NombreModelo"].ToString(),
                                Descripcion = reader["descripcion"] == DBNull.Value ? string.Empty : reader["descripcion"].ToString(),
                                ModeloCliente = reader["modeloCliente"] == DBNull.Value ? string.Empty : reader["modeloCliente"].ToString()
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    BelreVex.UI.ZenlanixDialog.ShowInformation(this, "Modelos no disponibles",
                        "No se pudo cargar el catálogo MySQL de modelos. Puedes capturar el número de parte manualmente.\n" + ex.Message);
                }
            }
            combo.DisplayMember = "DisplayText";
            combo.ValueMember = "Modelo";
            combo.Items.AddRange(modelItems.Cast<object>().ToArray());
        }

        /// <summary>
        /// Finds the catalog entry whose internal or client number equals the trimmed text,
        /// ignoring case, so typing a client number also selects its model. No match clears the
        /// selection and disables both radios. A match enables the internal radio, enables the
        /// client radio only if a client number exists, and starts a lookup unless an import is
        /// being applied; that task's result arrives later through the version check.
        /// </summary>
        private void ApplySelectedModel(string model)
        {
            if (applyingModelSelection || selectedLabelType == AuditLabelType.Elviro || string.IsNullOrWhiteSpace(model)) return;
            AuditModelItem item = modelItems.FirstOrDefault(value => string.Equals(value.Modelo, model.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(value.ModeloCliente, model.Trim(), StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                selectedModel = null;
                if (internalPartNumber != null) internalPartNumber.Enabled = false;
                if (clientPartNumber != null) clientPartNumber.Enabled = false;
                return;
            }
            selectedModel = item;
            if (internalPartNumber != null) internalPartNumber.Enabled = true;
            if (clientPartNumber != null) clientPartNumber.Enabled = !string.IsNullOrWhiteSpace(item.ModeloCliente);
            if (!applyingImportedLabel) ApplySelectedPartNumberAsync();
        }

        /// <summary>
        /// Resolves the number to print and fills Part Number, Description, SNP, Quantity and QR.
        /// With internal "A1", client "C1" and the client radio checked, "C1" is tried before "A1";
        /// with no client number, only "A1" is tried.
        /// </summary>
        private async Task ApplySelectedPartNumberAsync()
        {
            if (applyingModelSelection || selectedModel == null) return;
            string preferredPartNumber = clientPartNumber != null && clientPartNumber.Checked && !string.IsNullOrWhiteSpace(selectedModel.ModeloCliente)
                ? selectedModel.ModeloCliente
                : selectedModel.Modelo;
            string alternatePartNumber = string.Equals(preferredPartNumber, selectedModel.Modelo, StringComparison.OrdinalIgnoreCase)
                ? selectedModel.ModeloCliente
                : selectedModel.Modelo;
            // Takes a ticket before querying on a worker thread. After the await resumes on the UI
            // thread, the result is dropped if the form was disposed, the selection was cleared,
            // or a newer lookup or an import moved the counter on.
            int requestVersion = Interlocked.Increment(ref sapLookupVersion);
            SapAuditItem sapItem = await Task.Run(() => FindSapItem(preferredPartNumber, alternatePartNumber));
            if (IsDisposed || requestVersion != sapLookupVersion || selectedModel == null) return;
            // Keeps the radio and combo writes below from starting another lookup or replacing
            // auditPartNumber with combo text.
            applyingModelSelection = true;
            try
            {
                // A found item supplies the number as stored; otherwise the preferred number
                // stays. The radio is then set to match, so a hit on the alternate number flips
                // it.
                string selectedPartNumber = sapItem == null ? preferredPartNumber : sapItem.PartNumber;
                auditPartNumber = selectedPartNumber ?? string.Empty;
                bool selectedClientPart = !string.IsNullOrWhiteSpace(selectedModel.ModeloCliente)
                    && string.Equals(selectedPartNumber, selectedModel.ModeloCliente, StringComparison.OrdinalIgnoreCase);
                if (selectedClientPart && clientPartNumber != null) clientPartNumber.Checked = true;
                else if (internalPartNumber != null) internalPartNumber.Checked = true;

                Control partNumber; if (fields.TryGetValue("Part Number", out partNumber)) partNumber.Text = selectedPartNumber ?? string.Empty;
                Control description; if (fields.TryGetValue("Description", out description)) description.Text = sapItem != null && !string.IsNullOrWhiteSpace(sapItem.Description) ? sapItem.Description : (selectedModel.Descripcion ?? string.Empty);
                // A positive SNP overwrites both SNP and Quantity; zero keeps what the user
                // entered.
                if (sapItem != null && sapItem.Snp > 0)
                {
                    string sapSnp = sapItem.Snp.ToString();
                    Control snp; if (fields.TryGetValue("SNP", out snp)) snp.Text = sapSnp;
                    Control quantity; if (fields.TryGetValue("Quantity", out quantity)) quantity.Text = sapSnp;
                }
                Control qr; if (fields.TryGetValue("QR", out qr)) qr.Text = BuildAuditQr(selectedPartNumber);
            }
            finally { applyingModelSelection = false; }
            ApplyFields();
        }

        /// <summary>
        /// Queries OITM for an exact ItemCode over ODBC, trying candidates in order and returning
        /// the first row found. Blank candidates are dropped and case-insensitive duplicates
        /// merged, so equal internal and client numbers are queried once. A missing or closed
        /// connection, no row, or any exception returns null, which callers treat as not found.
        /// </summary>
        private static SapAuditItem FindSapItem(string preferredPartNumber, string alternatePartNumber)
        {
            string[] values = new[] { preferredPartNumber, alternatePartNumber }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (values.Length == 0) return null;

            try
            {
                using (System.Data.Odbc.OdbcConnection connection = HanaConnectionManager.OpenNewConnection())
                {
                    if (connection == null || connection.State != ConnectionState.Open) return null;
                    foreach (string value in values)
                    {
                        // A null U_MINIPACK becomes 0, and text that does not parse as an integer
                        // also leaves 0.
                        string sapSnpColumn = "COALESCE(\"U_MINIPACK\", 0)";
                        using (System.Data.Odbc.OdbcCommand command = new System.Data.Odbc.OdbcCommand(
                            "SELECT \"ItemCode\", \"ItemName\", " + sapSnpColumn + " AS \"SNP\" FROM \"OITM\" WHERE \"ItemCode\" = ?", connection))
                        {
                            // Each query may run up to 10 seconds, on the worker thread.
                            command.CommandTimeout = 10;
                            // ODBC parameters are positional, so "?" just marks the single
                            // placeholder.
                            command.Parameters.AddWithValue("?", value);
                            using (System.Data.Odbc.OdbcDataReader reader = command.ExecuteReader())
                            {
                                if (!reader.Read()) continue;
                                int snp = 0;
                                int.TryParse(reader["SNP"]?.ToString(), out snp);
                                return new SapAuditItem
                                {
                                    PartNumber = reader["ItemCode"].ToString(),
                                    Description = reader["ItemName"] == DBNull.Value ? string.Empty : reader["ItemName"].ToString(),
                                    Snp = snp
                                };
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Normal with a stored QR base returns that base as is. Otherwise it joins part number,
        /// Quantity, Lot and Work Order with "-*"; the defaults give
        /// "684A27LF0A-*336-*HOCURHL262501-*WO00070499-8".
        /// </summary>
        private string BuildAuditQr(string partNumber)
        {
            return selectedLabelType == AuditLabelType.ZenlanixNormal && !string.IsNullOrWhiteSpace(quickLoadQrBase)
                ? quickLoadQrBase
                : string.Join("-*", new[] { partNumber ?? string.Empty, ValueOf("Quantity"), ValueOf("Lot"), ValueOf("Work Order") });
        }

        /// <summary>
        /// The ELVIRO canvas selects the element directly, both FSMX boxes mapping to its one
        /// "FSMX" element; the Zenlanix picture is repainted so its Paint handler draws the new
        /// highlight.
        /// </summary>
        private void FocusPreviewField(string field)
        {
            focusedField = field;
            if (selectedLabelType == AuditLabelType.Elviro) preview.SelectElement(field == "FSMX Number" || field == "FSMX Serial" ? "FSMX" : field);
            else zenlanixPreview.Invalidate();
        }

        /// <summary>
        /// Central refresh after any edit. In Zenlanix formats the QR box is rewritten if it
        /// differs; that write re-enters here, where the flag skips regeneration. Then all fields
        /// go to the canvas and the matching preview is shown and redrawn.
        /// </summary>
        private void ApplyFields()
        {
            if (preview == null || applyingImportedLabel) return;
            Control qrControl;
            if (selectedLabelType != AuditLabelType.Elviro && !updatingDerivedQr && fields.TryGetValue("QR", out qrControl))
            {
                string generatedQr = BuildAuditQr(ValueOf("Part Number"));
                if (!string.Equals(qrControl.Text, generatedQr, StringComparison.Ordinal))
                {
                    updatingDerivedQr = true;
                    try { qrControl.Text = generatedQr; }
                    finally { updatingDerivedQr = false; }
                }
            }
            // The canvas gets a fresh dictionary each time, including Quick Load and QR.
            preview.Data = fields.ToDictionary(pair => pair.Key, pair => pair.Value.Text ?? string.Empty);
            // Derived as "S" + FSMX Number + FSMX Serial: the ELVIRO defaults give
            // "S125086402001", and Zenlanix formats, lacking both fields, give "S".
            preview.Data["Zenlanix RAN"] = "S" + ValueOf("FSMX Number") + ValueOf("FSMX Serial");
            bool elviro = selectedLabelType == AuditLabelType.Elviro;
            preview.Visible = elviro; zenlanixPreview.Visible = !elviro;
            if (elviro) preview.Invalidate(); else RefreshZenlanixPreview();
        }

        /// <summary>
        /// Renders the field values through LabelPrinter. Any format other than NewBackflush
        /// renders as Normal, and missing fields pass as empty. The new image is assigned before
        /// the old one is disposed, so the box never paints a disposed image.
        /// </summary>
        private void RefreshZenlanixPreview()
        {
            if (zenlanixPreview == null) return;
            Image oldImage = zenlanixPreview.Image;
            LabelPrinter.AuditZenlanixLabelType labelType = selectedLabelType == AuditLabelType.ZenlanixNewBackflush
                ? LabelPrinter.AuditZenlanixLabelType.NewBackflush
                : LabelPrinter.AuditZenlanixLabelType.Normal;
            zenlanixPreview.Image = LabelPrinter.GenerateAuditZenlanixLabel(labelType,
                ValueOf("Work Order"), ValueOf("Description"), ValueOf("Part Number"), ValueOf("Date"), ValueOf("Hour"), ValueOf("Operator"), ValueOf("Lot"),
                ValueOf("SNP"), ValueOf("Quantity"), ValueOf("Serial"), ValueOf("QR"));
            if (oldImage != null) oldImage.Dispose();
        }
        /// <summary>
        /// A missing field yields empty. "Part Number" prefers the stored audit part number, so a
        /// picked entry gives its bare model name and a lookup result outranks the combo text.
        /// </summary>
        private string ValueOf(string key) { return key == "Part Number" && !string.IsNullOrWhiteSpace(auditPartNumber) ? auditPartNumber : (fields.ContainsKey(key) ? fields[key].Text ?? string.Empty : string.Empty); }

        /// <summary>
        /// Returns a new bitmap that the caller owns and must dispose.
        /// </summary>
        private Bitmap CreatePreviewBitmap()
        {
            // A Zenlanix format copies the image on screen. Elviro is rendered at 1200 by 800,
            // the same 3:2 shape as its 6 by 4 paper.
            if (selectedLabelType != AuditLabelType.Elviro && zenlanixPreview.Image != null)
                return new Bitmap(zenlanixPreview.Image);

            Bitmap bitmap = new Bitmap(1200, 800, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                preview.RenderTo(graphics, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }
            return bitmap;
        }

        /// <summary>
        /// Saves the preview as PNG with a name built from the format, such as
        /// "AudLabel-Zenlanix-Normal.png"; cancelling does nothing, and save errors are shown
        /// rather than thrown.
        /// </summary>
        private void SavePreview_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Guardar preview de etiqueta";
                dialog.Filter = "Imagen PNG (*.png)|*.png";
                dialog.DefaultExt = "png";
                dialog.AddExtension = true;
                dialog.FileName = "AudLabel-" + cboLabelType.Text.Replace(" ", "-") + ".png";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    using (Bitmap image = CreatePreviewBitmap()) image.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
                }
                catch (Exception ex)
                {
                    BelreVex.UI.ZenlanixDialog.ShowInformation(this, "No se pudo guardar", "No se pudo guardar el preview.\n" + ex.Message);
                }
            }
        }

        private void CopyPreview_Click(object sender, EventArgs e)
        {
            try
            {
                // The clipboard gets its own copy, since the bitmap from CreatePreviewBitmap is
                // disposed when the using block ends.
                using (Bitmap image = CreatePreviewBitmap()) Clipboard.SetImage(new Bitmap(image));
            }
            catch (Exception ex)
            {
                BelreVex.UI.ZenlanixDialog.ShowInformation(this, "No se pudo copiar", "No se pudo copiar el preview al portapapeles.\n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads one label per line and replaces the imported set only if some line parses. Blank
        /// lines are skipped and not counted as invalid; a read error keeps the previous import.
        /// </summary>
        private void ImportFile_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Importar etiquetas Zenlanix";
                dialog.Filter = "Archivos de texto (*.txt)|*.txt|Todos los archivos (*.*)|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                int invalidLines = 0;
                List<ImportedAuditLabel> imported = new List<ImportedAuditLabel>();
                try
                {
                    foreach (string line in File.ReadAllLines(dialog.FileName))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        ImportedAuditLabel label;
                        if (TryParseImportedLabel(line, out label)) imported.Add(label);
                        else invalidLines++;
                    }
                }
                catch (Exception ex)
                {
                    BelreVex.UI.ZenlanixDialog.ShowInformation(this, "No se pudo importar", "No se pudo leer el archivo.\n" + ex.Message);
                    return;
                }

                if (imported.Count == 0)
                {
                    BelreVex.UI.ZenlanixDialog.ShowInformation(this, "Archivo sin etiquetas", "No se encontraron líneas con la estructura esperada.");
                    return;
                }

                importedLabels.Clear();
                importedLabels.AddRange(imported);
                // Index 1 is ZenlanixNormal. If the format changes, the editor is rebuilt, which
                // is needed because ApplyImportedLabel ignores every other format. If it is
                // already selected, the editor is not rebuilt.
                if (cboLabelType.SelectedIndex != 1) cboLabelType.SelectedIndex = 1;
                cboImportedPartNumbers.BeginUpdate();
                cboImportedPartNumbers.Items.Clear();
                // Part numbers are merged ignoring case, keeping the first spelling, and sorted.
                // Setting index 0 raises the selection handler, which loads that part's first
                // label into the editor.
                foreach (string partNumber in importedLabels.Select(item => item.PartNumber).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value))
                    cboImportedPartNumbers.Items.Add(partNumber);
                cboImportedPartNumbers.EndUpdate();
                cboImportedPartNumbers.Enabled = cboImportedPartNumbers.Items.Count > 0;
                if (cboImportedPartNumbers.Items.Count > 0) cboImportedPartNumbers.SelectedIndex = 0;

                // Counts labels against distinct part numbers: lines with parts "A", "a" and "B"
                // report 3 labels of 2 part numbers.
                string message = "Se importaron " + imported.Count + " etiquetas de " + cboImportedPartNumbers.Items.Count + " números de parte.";
                if (invalidLines > 0) message += "\nLíneas ignoradas por formato inválido: " + invalidLines + ".";
                BelreVex.UI.ZenlanixDialog.ShowInformation(this, "Importación terminada", message);
            }
        }

        /// <summary>
        /// Parses "QR+date+hour+description+operator", where the QR holds part number, SNP,
        /// quantity, lot and work order separated by "-*". "P-*336-*300-*L1-*W1+D+H+X+OP" gives
        /// part P, SNP 336, quantity 300, lot L1 and work order W1, and keeps the whole first
        /// component as QR. Anything after the fifth component or fifth QR part is ignored, so a
        /// description cannot hold '+'.
        /// </summary>
        private static bool TryParseImportedLabel(string line, out ImportedAuditLabel label)
        {
            label = null;
            string[] components = (line ?? string.Empty).Trim().Split(new[] { '+' }, StringSplitOptions.None);
            if (components.Length < 5) return false;
            string qr = components[0].Trim();
            string[] qrParts = qr.Split(new[] { "-*" }, StringSplitOptions.None);
            if (qrParts.Length < 5 || string.IsNullOrWhiteSpace(qrParts[0])) return false;
            label = new ImportedAuditLabel
            {
                Qr = qr,
                PartNumber = qrParts[0].Trim(),
                Snp = qrParts[1].Trim(),
                Quantity = qrParts[2].Trim(),
                Lot = qrParts[3].Trim(),
                WorkOrder = qrParts[4].Trim(),
                Date = components[1].Trim(),
                Hour = components[2].Trim(),
                Description = components[3].Trim(),
                Operator = components[4].Trim()
            };
            return true;
        }

        /// <summary>
        /// Loads the first imported label of the chosen part number, ignoring case; other labels of
        /// that part are reached only by printing.
        /// </summary>
        private void ImportedPartNumber_SelectedIndexChanged(object sender, EventArgs e)
        {
            string partNumber = cboImportedPartNumbers.SelectedItem as string;
            ImportedAuditLabel label = importedLabels.FirstOrDefault(item => string.Equals(item.PartNumber, partNumber, StringComparison.OrdinalIgnoreCase));
            if (label != null) ApplyImportedLabel(label);
        }

        /// <summary>
        /// Fills the Normal editor from an imported label; other formats are left unchanged.
        /// Bumping the counter discards any running lookup. The flag keeps rendering and lookups
        /// quiet until one render at the end. The stored QR base keeps the label's exact QR.
        /// </summary>
        private void ApplyImportedLabel(ImportedAuditLabel label)
        {
            if (label == null || selectedLabelType != AuditLabelType.ZenlanixNormal) return;
            applyingImportedLabel = true;
            Interlocked.Increment(ref sapLookupVersion);
            try
            {
                quickLoadQrBase = label.Qr;
                auditPartNumber = label.PartNumber;
                SetFieldValue("Work Order", label.WorkOrder);
                SetFieldValue("Part Number", label.PartNumber);
                SetFieldValue("Description", label.Description);
                SetFieldValue("Lot", label.Lot);
                // SNP and Quantity mirror each other, so after these two writes both boxes hold
                // the label's Quantity.
                SetFieldValue("SNP", label.Snp);
                SetFieldValue("Quantity", label.Quantity);
                SetFieldValue("Operator", label.Operator);
                // Serial takes the work order, as in bulk printing.
                SetFieldValue("Serial", label.WorkOrder);
                SetFieldValue("Date", label.Date);
                SetFieldValue("Hour", label.Hour);
            }
            finally { applyingImportedLabel = false; }
            ApplyFields();
        }

        /// <summary>
        /// Prints every imported label of the chosen part; without a selection the user is asked to
        /// import and pick one.
        /// </summary>
        private void PrintImportedPart_Click(object sender, EventArgs e)
        {
            string partNumber = cboImportedPartNumbers.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(partNumber))
            {
                BelreVex.UI.ZenlanixDialog.ShowInformation(this, "Importación requerida", "Importa un archivo y selecciona un número de parte.");
                return;
            }
            PrintImportedLabels(importedLabels.Where(item => string.Equals(item.PartNumber, partNumber, StringComparison.OrdinalIgnoreCase)).ToList(), "número de parte " + partNumber);
        }

        private void PrintAllImported_Click(object sender, EventArgs e)
        {
            // ToList gives the page handler its own fixed list to index.
            PrintImportedLabels(importedLabels.ToList(), "archivo importado");
        }

        /// <summary>
        /// Prints each label as its own 400 by 400 page in hundredths of an inch (4 by 4), always
        /// in the Normal layout, with the work order as serial. The handler draws labels[index],
        /// advances and requests another page while labels remain. StandardPrintController sends
        /// the job without a progress dialog.
        /// </summary>
        private void PrintImportedLabels(IList<ImportedAuditLabel> labels, string scope)
        {
            if (labels == null || labels.Count == 0)
            {
                BelreVex.UI.ZenlanixDialog.ShowInformation(this, "Importación requerida", "No hay etiquetas importadas para imprimir.");
                return;
            }
            string printerName = cboPrinters.SelectedItem as string;
            var printerSettings = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
            if (string.IsNullOrWhiteSpace(printerName) || !printerSettings.IsValid)
            {
                BelreVex.UI.ZenlanixDialog.ShowInformation(this, "Impresora no disponible", "Selecciona una impresora instalada antes de continuar.");
                return;
            }

            try
            {
                int index = 0;
                using (var printDocument = new System.Drawing.Printing.PrintDocument())
                {
                    printDocument.PrinterSettings.PrinterName = printerName;
                    printDocument.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("Zenlanix 4x4", 400, 400);
                    printDocument.DefaultPageSettings.Landscape = false;
                    printDocument.OriginAtMargins = false;
                    printDocument.PrintController = new System.Drawing.Printing.StandardPrintController();
                    printDocument.PrintPage += (s, args) =>
                    {
                        ImportedAuditLabel label = labels[index];
                        using (Bitmap image = LabelPrinter.GenerateAuditZenlanixLabel(LabelPrinter.AuditZenlanixLabelType.Normal,
                            label.WorkOrder, label.Description, label.PartNumber, label.Date, label.Hour, label.Operator,
                            label.Lot, label.Snp, label.Quantity, label.WorkOrder, label.Qr))
                            args.Graphics.DrawImage(image, args.PageBounds);
                        index++;
                        args.HasMorePages = index < labels.Count;
                    };
                    printDocument.Print();
                }
                // Reached only when Print returns without throwing.
                BelreVex.UI.ZenlanixDialog.ShowInformation(this, "Etiquetas enviadas", "Se enviaron " + labels.Count + " etiquetas del " + scope + " a " + printerName + ".");
            }
            catch (Exception ex)
            {
                BelreVex.UI.ZenlanixDialog.ShowInformation(this, "No se pudo imprimir", "Falló la impresión del archivo importado.\n" + ex.Message);
            }
        }

        /// <summary>
        /// Preselects PRINTERWO, then the system default, then the first installed printer; with
        /// none, the combo stays empty and the print actions report it.
        /// </summary>
        private void LoadPrinters()
        {
            string defaultPrinter = new System.Drawing.Printing.PrinterSettings().PrinterName;
            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters) cboPrinters.Items.Add(printer);
            if (cboPrinters.Items.Count == 0) return;
            string preferredPrinter = cboPrinters.Items.Cast<string>().FirstOrDefault(printer => string.Equals(printer, PrinterWo, StringComparison.OrdinalIgnoreCase));
            cboPrinters.SelectedItem = preferredPrinter
                ?? cboPrinters.Items.Cast<string>().FirstOrDefault(printer => string.Equals(printer, defaultPrinter, StringComparison.OrdinalIgnoreCase))
                ?? cboPrinters.Items[0];
        }

        /// <summary>
        /// Prints the label on screen once: ELVIRO on 600 by 400 hundredths of an inch (6 by 4),
        /// Zenlanix on 400 by 400. The printer must pass IsValid, and print errors are shown to the
        /// user.
        /// </summary>
        private void Print_Click(object sender, EventArgs e)
        {
            string printerName = cboPrinters.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(printerName))
            {
                BelreVex.UI.ZenlanixDialog.ShowInformation(this, "Impresora requerida", "No hay una impresora instalada para enviar la etiqueta.");
                return;
            }
            var printerSettings = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
            if (!printerSettings.IsValid) { BelreVex.UI.ZenlanixDialog.ShowInformation(this, "Impresora no disponible", "La impresora seleccionada no está disponible."); return; }
            try
            {
                using (System.Drawing.Printing.PrintDocument document = new System.Drawing.Printing.PrintDocument())
                {
                    document.PrinterSettings.PrinterName = printerName;
                    bool elviro = selectedLabelType == AuditLabelType.Elviro;
                    document.DefaultPageSettings.PaperSize = elviro
                        ? new System.Drawing.Printing.PaperSize("ELVIRO 6x4", 600, 400)
                        : new System.Drawing.Printing.PaperSize("Zenlanix 4x4", 400, 400);
                    document.DefaultPageSettings.Landscape = false;
                    document.OriginAtMargins = false;
                    document.PrintController = new System.Drawing.Printing.StandardPrintController();
                    document.PrintPage += (s, args) =>
                    {
                        // ELVIRO is drawn on a bitmap first (as Guardar preview does): Mono's
                        // printer Graphics sizes point fonts wrongly, which blanks the values.
                        // In a Zenlanix format with no image yet, the page is sent with nothing
                        // drawn on it.
                        if (elviro)
                        {
                            using (Bitmap image = CreatePreviewBitmap()) args.Graphics.DrawImage(image, args.PageBounds);
                        }
                        else if (zenlanixPreview.Image != null) args.Graphics.DrawImage(zenlanixPreview.Image, args.PageBounds);
                    };
                    document.Print();
                }
            }
            catch (Exception ex) { BelreVex.UI.ZenlanixDialog.ShowInformation(this, "No se pudo imprimir", "No se pudo enviar la etiqueta a " + printerName + ".\n" + ex.Message); }
        }

        /// <summary>
        /// Catalog row shown in the Part Number list.
        /// </summary>
        private sealed class AuditModelItem
        {
            public string Modelo { get; set; }
            public string Descripcion { get; set; }
            public string ModeloCliente { get; set; }
            /// <summary>
            /// Builds the list text from the non-empty parts, e.g. "A1  |  Cliente: C1  |  D".
            /// </summary>
            public string DisplayText
            {
                get
                {
                    string value = Modelo ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(ModeloCliente)) value += "  |  Cliente: " + ModeloCliente;
                    if (!string.IsNullOrWhiteSpace(Descripcion)) value += "  |  " + Descripcion;
                    return value;
                }
            }

            public override string ToString() { return DisplayText; }
        }

        /// <summary>
        /// Result of one item lookup; Snp is 0 when unset or unparsable.
        /// </summary>
        private sealed class SapAuditItem
        {
            public string PartNumber { get; set; }
            public string Description { get; set; }
            public int Snp { get; set; }
        }

        /// <summary>
        /// One parsed import line; Qr is the whole first component, whose parts and the later
        /// components fill the other values.
        /// </summary>
        private sealed class ImportedAuditLabel
        {
            public string Qr { get; set; }
            public string PartNumber { get; set; }
            public string Snp { get; set; }
            public string Quantity { get; set; }
            public string Lot { get; set; }
            public string WorkOrder { get; set; }
            public string Date { get; set; }
            public string Hour { get; set; }
            public string Description { get; set; }
            public string Operator { get; set; }
        }

        /// <summary>
        /// Elviro drives the editable canvas; the other two share the LabelPrinter picture and the
        /// lookup path.
        /// </summary>
        private enum AuditLabelType
        {
            Elviro,
            ZenlanixNormal,
            ZenlanixNewBackflush
        }
    }
}
