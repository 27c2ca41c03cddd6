-- Tables only the label printing code uses (loaded after trazabilidad.sql by stubs/services.sh).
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
