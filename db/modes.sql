-- Tables read or written only by the operator screens of the other modes (modes helper).
-- LinePaint: state of each paint-line batch, fed from the station's SQLite LinePaintPendienteSync
-- queue by MenuOperadorLineasPintura.
CREATE TABLE IF NOT EXISTS LinePaintLote (
  lote_guid VARCHAR(64) NOT NULL PRIMARY KEY,
  estado VARCHAR(40) NOT NULL,
  cantidad_ok INT NOT NULL DEFAULT 0,
  supervisor_nomina VARCHAR(50) NULL,
  supervisor_nombre VARCHAR(150) NULL,
  motivo VARCHAR(255) NOT NULL,
  estacion VARCHAR(50) NULL,
  linea VARCHAR(100) NULL,
  actualizado_en DATETIME NOT NULL
);
