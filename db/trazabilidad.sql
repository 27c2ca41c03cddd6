-- Schema of the shared MySQL database `trazabilidad`: the tables and columns the program's
-- queries use. Loaded by stubs/services.sh into the local MariaDB.
CREATE TABLE IF NOT EXISTS roi_numero_parte (
  id INT AUTO_INCREMENT PRIMARY KEY,
  numero_parte VARCHAR(100) NOT NULL,
  roi_x INT NOT NULL, roi_y INT NOT NULL, roi_width INT NOT NULL, roi_height INT NOT NULL,
  frame_width INT NOT NULL DEFAULT 0, frame_height INT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS roi_sub_numero_parte (
  id INT AUTO_INCREMENT PRIMARY KEY,
  numero_parte VARCHAR(100) NOT NULL,
  nombre VARCHAR(100) NOT NULL,
  sub_x INT NOT NULL, sub_y INT NOT NULL, sub_w INT NOT NULL, sub_h INT NOT NULL,
  frame_width INT NOT NULL DEFAULT 0, frame_height INT NOT NULL DEFAULT 0
);

-- Users and painters (ConsultaUsuarios, Login sync, TurnosGP12).
CREATE TABLE IF NOT EXISTS Usuarios (
  Nomina VARCHAR(50) NOT NULL PRIMARY KEY,
  Nombre VARCHAR(150) NOT NULL,
  TipoUsuario VARCHAR(50) NOT NULL
);
CREATE TABLE IF NOT EXISTS Pintores (
  id INT AUTO_INCREMENT PRIMARY KEY,
  Nombre VARCHAR(150) NOT NULL
);
CREATE TABLE IF NOT EXISTS Correos (
  id INT AUTO_INCREMENT PRIMARY KEY,
  email VARCHAR(255) NOT NULL,
  activo TINYINT NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS Lineas (
  id INT AUTO_INCREMENT PRIMARY KEY,
  Linea VARCHAR(100) NOT NULL
);

-- Models (ConsultaModelo*, synced into the station's SQLite ModeloEstacion).
CREATE TABLE IF NOT EXISTS Modelo (
  id INT AUTO_INCREMENT PRIMARY KEY,
  NombreModelo VARCHAR(120) NOT NULL,
  Imagen LONGBLOB NULL,
  snp INT NOT NULL DEFAULT 0,
  Area VARCHAR(80) NULL,
  modeloCliente VARCHAR(120) NULL,
  descripcion VARCHAR(255) NULL,
  dimx DECIMAL(10,2) NULL,
  dimy DECIMAL(10,2) NULL,
  descripcionlabel VARCHAR(255) NULL,
  led VARCHAR(50) NULL,
  color VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS ModeloPaint (
  id INT AUTO_INCREMENT PRIMARY KEY,
  NombreModelo VARCHAR(120) NOT NULL,
  Imagen LONGBLOB NULL,
  Linea VARCHAR(100) NULL,
  numpart VARCHAR(120) NULL,
  numpartens VARCHAR(120) NULL,
  numpartiny VARCHAR(120) NULL,
  TRES_Z LONGBLOB NULL,
  hoi LONGBLOB NULL,
  hoe LONGBLOB NULL,
  Costo DECIMAL(12,4) NULL,
  JPH INT NULL
);
CREATE TABLE IF NOT EXISTS modeloQA (
  id INT AUTO_INCREMENT PRIMARY KEY,
  numpart VARCHAR(120) NOT NULL,
  Descripcion VARCHAR(255) NULL
);
CREATE TABLE IF NOT EXISTS ModelosL21C (
  id INT AUTO_INCREMENT PRIMARY KEY,
  numpart VARCHAR(120) NOT NULL,
  descripcion VARCHAR(255) NULL
);
CREATE TABLE IF NOT EXISTS ModelosAlmacenPass (
  id INT AUTO_INCREMENT PRIMARY KEY,
  numpart VARCHAR(120) NOT NULL,
  descripcion VARCHAR(255) NULL,
  CLIENTE VARCHAR(120) NULL
);
CREATE TABLE IF NOT EXISTS NoPaIMG (
  id INT AUTO_INCREMENT PRIMARY KEY,
  NumParteClave VARCHAR(120) NOT NULL,
  IMG LONGBLOB NULL
);
CREATE TABLE IF NOT EXISTS datosEtiquetaModelo (
  id INT AUTO_INCREMENT PRIMARY KEY,
  NumeroParteModelo VARCHAR(120) NOT NULL,
  Texto VARCHAR(255) NULL,
  dimXDato FLOAT NOT NULL DEFAULT 0,
  dimYDato FLOAT NOT NULL DEFAULT 0,
  tamXDato FLOAT NOT NULL DEFAULT 0,
  tamYDato FLOAT NOT NULL DEFAULT 0,
  Tipo VARCHAR(10) NOT NULL,
  Font VARCHAR(50) NULL,
  FontNumber DOUBLE NULL,
  angle DOUBLE NULL
);
ALTER TABLE datosEtiquetaModelo MODIFY FontNumber DOUBLE NULL, MODIFY angle DOUBLE NULL;
CREATE TABLE IF NOT EXISTS highlandopaletiqueta (
  id INT AUTO_INCREMENT PRIMARY KEY,
  fecha VARCHAR(10) NOT NULL,
  hora VARCHAR(8) NOT NULL,
  contador INT NOT NULL,
  numparte VARCHAR(120) NOT NULL
);

-- Defect catalogues.
CREATE TABLE IF NOT EXISTS Defecto (
  id INT AUTO_INCREMENT PRIMARY KEY,
  NombreDefecto VARCHAR(150) NOT NULL,
  Area VARCHAR(80) NULL
);
CREATE TABLE IF NOT EXISTS DefectoPaint (
  id INT AUTO_INCREMENT PRIMARY KEY,
  NombreDefecto VARCHAR(150) NOT NULL
);
CREATE TABLE IF NOT EXISTS DefectoQA (
  id INT AUTO_INCREMENT PRIMARY KEY,
  NombreDefecto VARCHAR(150) NOT NULL
);

-- Production per piece (operator forms, SincronizadorRegistros). Fecha/Hora are written as
-- 'yyyy-MM-dd' / 'HH:mm:ss' text and read back with GetString.
CREATE TABLE IF NOT EXISTS Reporte (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  CodigoQR VARCHAR(255) NULL,
  Fecha VARCHAR(10) NOT NULL,
  Hora VARCHAR(8) NOT NULL,
  WorkOrder VARCHAR(80) NULL,
  NoLugarEnCaja INT NOT NULL DEFAULT 0,
  Area VARCHAR(80) NULL,
  numestacion VARCHAR(50) NULL,
  numidpart VARCHAR(120) NULL,
  nomina_operador VARCHAR(50) NULL,
  nomina_calidad VARCHAR(50) NULL,
  -- Paint statistics (Reporte_esta): line, piece, painter and OK/NG counts per row; its defects
  -- are in Reporte_Defecto under reporte_id.
  Linea VARCHAR(100) NULL,
  CodPieza VARCHAR(120) NULL,
  FechaPintado DATE NULL,
  NombrePintor VARCHAR(150) NULL,
  OK INT NULL DEFAULT 0,
  NG INT NULL DEFAULT 0,
  reporte_id INT NULL,
  KEY idx_reporte_wo (WorkOrder, numestacion)
);
CREATE TABLE IF NOT EXISTS Reporte_Defecto (
  id INT AUTO_INCREMENT PRIMARY KEY,
  reporte_id INT NOT NULL,
  TipoDefecto VARCHAR(150) NULL,
  CantidadDefecto INT NULL
);
CREATE TABLE IF NOT EXISTS Registro_Defecto (
  id INT AUTO_INCREMENT PRIMARY KEY,
  NoParte VARCHAR(120) NULL,
  TipoDefecto VARCHAR(150) NULL,
  CantidadDefecto INT NOT NULL DEFAULT 0,
  Fecha VARCHAR(10) NOT NULL,
  Hora VARCHAR(8) NOT NULL,
  numestacion VARCHAR(50) NULL,
  nomina_operador VARCHAR(50) NULL,
  nomina_calidad VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS CajaLog (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  Evento VARCHAR(40) NOT NULL,
  Fecha DATE NOT NULL,
  Hora TIME NOT NULL,
  FechaHora DATETIME NOT NULL,
  NominaOperador VARCHAR(50) NULL,
  NombreOperador VARCHAR(150) NULL,
  Estacion VARCHAR(80) NULL,
  Area VARCHAR(80) NULL,
  NumeroParte VARCHAR(120) NULL,
  WorkOrder VARCHAR(80) NULL,
  Ran VARCHAR(120) NULL,
  Snp INT NOT NULL DEFAULT 0,
  CantidadCaja INT NOT NULL DEFAULT 0,
  NoLugarEnCaja INT NOT NULL DEFAULT 0,
  TipoEtiqueta VARCHAR(40) NULL,
  EtiquetaValor VARCHAR(255) NULL,
  SerialInterno VARCHAR(120) NULL,
  SerialJaldavan VARCHAR(120) NULL,
  Resultado VARCHAR(30) NOT NULL,
  Mensaje VARCHAR(255) NULL
);

-- Paint inspection (GP12).
CREATE TABLE IF NOT EXISTS ReportePaint (
  id INT AUTO_INCREMENT PRIMARY KEY,
  CodPieza VARCHAR(120) NULL,
  Fecha VARCHAR(10) NOT NULL,
  Hora VARCHAR(8) NOT NULL,
  NG INT NOT NULL DEFAULT 0,
  OK INT NOT NULL DEFAULT 0,
  Linea VARCHAR(100) NULL,
  Total INT NOT NULL DEFAULT 0,
  nomina VARCHAR(50) NULL,
  fechapintado DATE NULL,
  NombrePintor VARCHAR(150) NULL
);
CREATE TABLE IF NOT EXISTS Reporte_DefectoPaint (
  id INT AUTO_INCREMENT PRIMARY KEY,
  reporte_id INT NOT NULL,
  TipoDefecto VARCHAR(150) NOT NULL,
  CantidadDefecto INT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS ReportePaintTR (
  id INT AUTO_INCREMENT PRIMARY KEY,
  NumParte VARCHAR(120) NULL,
  CodPieza VARCHAR(120) NULL,
  Fecha DATE NOT NULL,
  Hora TIME NOT NULL,
  Tipo VARCHAR(150) NULL,
  Linea VARCHAR(100) NULL,
  nomina VARCHAR(50) NULL,
  FechaPintado DATE NULL,
  NombrePintor VARCHAR(150) NULL,
  nomina_operador VARCHAR(50) NULL,
  nomina_calidad VARCHAR(50) NULL,
  numidpart VARCHAR(120) NULL
);

-- QA and repack stations.
CREATE TABLE IF NOT EXISTS reporteQA (
  id INT AUTO_INCREMENT PRIMARY KEY,
  Descripcion VARCHAR(255) NULL,
  numpart VARCHAR(120) NULL,
  fecha VARCHAR(10) NOT NULL,
  hora VARCHAR(8) NOT NULL,
  operador VARCHAR(150) NULL,
  TotalOK INT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS reporteQA_Defectos (
  id INT AUTO_INCREMENT PRIMARY KEY,
  reporte_id INT NOT NULL,
  TipoDefecto VARCHAR(150) NOT NULL,
  CantidadDefecto INT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Traspaleo (
  id INT AUTO_INCREMENT PRIMARY KEY,
  Descripcion VARCHAR(255) NULL,
  numpart VARCHAR(120) NULL,
  fecha VARCHAR(10) NOT NULL,
  hora VARCHAR(8) NOT NULL,
  operador VARCHAR(150) NULL,
  TotalOK INT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Traspaleos (
  id INT AUTO_INCREMENT PRIMARY KEY,
  numero_parte VARCHAR(120) NULL,
  descripcion VARCHAR(255) NULL,
  cantidad INT NULL,
  snppallet INT NULL,
  ran VARCHAR(120) NULL,
  usuario VARCHAR(150) NULL,
  fecha DATE NULL,
  hora TIME NULL,
  estacion VARCHAR(50) NULL,
  serial_number VARCHAR(120) NULL,
  serial_individual VARCHAR(120) NULL,
  qr_code VARCHAR(512) NULL,
  boxchinasn VARCHAR(120) NULL,
  fechastr VARCHAR(20) NULL,
  MASTER VARCHAR(5) NULL
);

-- Box release to the customer (OLS) and reprints.
CREATE TABLE IF NOT EXISTS report_realease (
  id INT AUTO_INCREMENT PRIMARY KEY,
  work_order VARCHAR(80) NULL,
  number_part VARCHAR(120) NULL,
  description VARCHAR(255) NULL,
  sn VARCHAR(120) NULL,
  po VARCHAR(120) NULL,
  po_line VARCHAR(50) NULL,
  snp INT NULL,
  snp_pallet INT NULL,
  id_piece_snp INT NULL,
  box INT NULL,
  quantity_realease INT NULL,
  lote_zenlanix VARCHAR(120) NULL,
  serial_number VARCHAR(120) NULL,
  qr_code VARCHAR(512) NULL,
  operator VARCHAR(150) NULL,
  shipping_date VARCHAR(30) NULL,
  customer VARCHAR(120) NULL,
  created DATETIME NULL,
  updated DATETIME NULL,
  KEY idx_report_realease_wo (work_order, number_part)
);

-- Traceability stamps, sliding lots, label recovery, mould changes, ribbon changes.
CREATE TABLE IF NOT EXISTS ProduccionZenlanix (
  id INT AUTO_INCREMENT PRIMARY KEY,
  NUMBERPART VARCHAR(120) NOT NULL,
  SERIALPART VARCHAR(120) NOT NULL,
  BOX VARCHAR(120) NULL,
  WORKORDERINY VARCHAR(80) NULL,
  LOTEINY VARCHAR(120) NULL,
  created DATETIME NULL,
  UPDATECARGA DATETIME NULL,
  UPDATEPIN DATETIME NULL,
  UPDATEENS DATETIME NULL
);
CREATE TABLE IF NOT EXISTS SlidingTraza (
  id INT AUTO_INCREMENT PRIMARY KEY,
  OpcionSeleccionada VARCHAR(120) NULL,
  Lote VARCHAR(120) NULL,
  Linea VARCHAR(100) NULL,
  FechaCompleta DATE NULL,
  Hora TIME NULL
);
CREATE TABLE IF NOT EXISTS Recuperacion (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  Fecha DATE NULL,
  Hora TIME NULL,
  NombreOperador VARCHAR(150) NULL,
  EtiquetaSup VARCHAR(512) NULL,
  InfoQR VARCHAR(512) NULL,
  EtiquetaInf VARCHAR(512) NULL,
  TipoOperacion VARCHAR(80) NULL
);
CREATE TABLE IF NOT EXISTS registroCambiosMolde (
  id INT AUTO_INCREMENT PRIMARY KEY,
  Fecha DATE NOT NULL,
  Turno VARCHAR(20) NULL,
  Planta VARCHAR(50) NULL,
  Maquina VARCHAR(80) NULL,
  Producto VARCHAR(120) NULL,
  Nmolde VARCHAR(80) NULL,
  ResinaInfo VARCHAR(255) NULL,
  HoraCambio TIME NULL,
  TiempoEjecucion INT NULL,
  MoldeCheck VARCHAR(20) NOT NULL DEFAULT '',
  ResinaCheck VARCHAR(20) NOT NULL DEFAULT '',
  ChuckCheck VARCHAR(20) NOT NULL DEFAULT '',
  MangueraCheck VARCHAR(20) NOT NULL DEFAULT '',
  FinalCheck VARCHAR(20) NOT NULL DEFAULT '',
  HoraInicio DATETIME NULL,
  HoraTermino DATETIME NULL,
  Comentarios TEXT NULL,
  Cancelado TINYINT NOT NULL DEFAULT 0,
  Vencido TINYINT NOT NULL DEFAULT 0,
  Realizado TINYINT NOT NULL DEFAULT 0,
  BloqueoConfirmacion TINYINT NOT NULL DEFAULT 0,
  BloqueoAt DATETIME NULL,
  RecuadroConfirmacion TINYINT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS ZebraRibbonCambios (
  id INT AUTO_INCREMENT PRIMARY KEY,
  ribbon_codigo VARCHAR(120) NULL,
  usuario_nombre VARCHAR(150) NULL,
  usuario_nomina VARCHAR(50) NULL,
  fecha VARCHAR(10) NOT NULL,
  hora VARCHAR(8) NOT NULL,
  fecha_hora VARCHAR(19) NOT NULL,
  impresora VARCHAR(150) NULL,
  estacion VARCHAR(50) NULL,
  modelo VARCHAR(120) NULL,
  modo VARCHAR(50) NULL,
  area VARCHAR(80) NULL,
  evento VARCHAR(80) NOT NULL,
  detalle VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS Area (
  id INT AUTO_INCREMENT PRIMARY KEY,
  AreaP VARCHAR(80) NOT NULL
);
