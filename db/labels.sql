-- Tables only the label printing code uses (loaded after trazabilidad.sql by stubs/services.sh).
-- OLS reprint (OlsReprintService also creates these three when absent).
CREATE TABLE IF NOT EXISTS list_workorders (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  work_order VARCHAR(80) NOT NULL,
  number_part VARCHAR(120) NULL,
  description VARCHAR(255) NULL,
  snp INT NULL DEFAULT 0,
  planned INT NULL DEFAULT 0,
  balance INT NULL DEFAULT 0,
  ok_total INT NULL DEFAULT 0,
  reject_total INT NULL DEFAULT 0,
  created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated DATETIME NULL DEFAULT NULL,
  UNIQUE KEY ux_list_workorders_work_order (work_order)
);

CREATE TABLE IF NOT EXISTS work_order_trazability (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  work_order_id INT NOT NULL,
  work_order VARCHAR(80) NOT NULL,
  number_part VARCHAR(120) NULL,
  ok_qty INT NULL DEFAULT 0,
  reject_qty INT NULL DEFAULT 0,
  batch VARCHAR(120) NOT NULL,
  label_batch VARCHAR(160) NULL,
  snp INT NULL DEFAULT 0,
  box INT NULL DEFAULT 0,
  type_label VARCHAR(80) NULL,
  scanned TINYINT(1) NULL DEFAULT 0,
  printed_by VARCHAR(120) NULL,
  reprint_serial VARCHAR(20) NOT NULL DEFAULT 'R000',
  reprint_count INT NOT NULL DEFAULT 0,
  last_reprint_at DATETIME NULL DEFAULT NULL,
  created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated DATETIME NULL DEFAULT NULL,
  KEY idx_work_order_trazability_work_order_id (work_order_id),
  KEY idx_work_order_trazability_work_order_batch (work_order, batch)
);

CREATE TABLE IF NOT EXISTS reprint_logs (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  trazability_id INT NULL,
  work_order VARCHAR(80) NOT NULL,
  batch VARCHAR(120) NOT NULL,
  reprint_serial VARCHAR(20) NOT NULL,
  userPrinted VARCHAR(120) NULL,
  reprint_by VARCHAR(120) NULL,
  reason VARCHAR(255) NULL,
  printer_ip VARCHAR(120) NULL,
  created DATETIME NULL DEFAULT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY idx_reprint_logs_trazability_id (trazability_id),
  KEY idx_reprint_logs_work_order_batch (work_order, batch)
);

-- Release/box labels reprinted with a supervisor's authorization (Reprint.InsertReimpresion).
CREATE TABLE IF NOT EXISTS Reimpresiones (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  numero_parte VARCHAR(120) NULL,
  ran VARCHAR(120) NULL,
  serial_number VARCHAR(160) NULL,
  fecha DATE NULL,
  hora TIME NULL,
  estacion VARCHAR(120) NULL,
  nomina VARCHAR(60) NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- Individual label print log (ImpresionEtiquetaLogService).
CREATE TABLE IF NOT EXISTS LogImpresionEtiquetasSingle (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  fecha_hora DATETIME NOT NULL,
  fecha DATE NOT NULL,
  hora TIME NOT NULL,
  evento VARCHAR(80) NULL,
  resultado VARCHAR(60) NULL,
  mensaje VARCHAR(500) NULL,
  origen_form VARCHAR(80) NULL,
  origen_accion VARCHAR(80) NULL,
  seleccion_origen VARCHAR(80) NULL,
  es_excepcion TINYINT(1) NOT NULL DEFAULT 0,
  motivo_excepcion VARCHAR(255) NULL,
  nomina_operador VARCHAR(60) NULL,
  nombre_operador VARCHAR(120) NULL,
  nomina_autorizador VARCHAR(60) NULL,
  nombre_autorizador VARCHAR(120) NULL,
  nivel_autorizador VARCHAR(60) NULL,
  modelo VARCHAR(120) NULL,
  modelo_cliente VARCHAR(120) NULL,
  area VARCHAR(80) NULL,
  estacion VARCHAR(120) NULL,
  work_order VARCHAR(80) NULL,
  ran VARCHAR(120) NULL,
  snp INT NULL,
  qr_generado VARCHAR(500) NULL,
  contador VARCHAR(60) NULL,
  id_origen VARCHAR(120) NULL,
  lote_impresion VARCHAR(80) NULL,
  copia_numero INT NULL,
  copias_solicitadas INT NULL,
  impresora VARCHAR(120) NULL,
  nombre_equipo VARCHAR(120) NULL,
  usuario_windows VARCHAR(120) NULL,
  ip_address VARCHAR(60) NULL,
  mac_address VARCHAR(60) NULL,
  KEY idx_log_impresion_single_fecha (fecha)
);
