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

-- GP12 (MenuOperadorPintura): the model row gives the process (MANUAL shows the painter list),
-- the pack size SNP that draws the box grid and the preventive-mail switch `correo` (1 = send);
-- painters are filtered by Tipo (PINTADO / PULIDO). Only that form reads these columns.
ALTER TABLE ModeloPaint ADD COLUMN IF NOT EXISTS Proceso VARCHAR(40) NULL;
ALTER TABLE ModeloPaint ADD COLUMN IF NOT EXISTS SNP INT NULL;
ALTER TABLE ModeloPaint ADD COLUMN IF NOT EXISTS correo INT NULL;
ALTER TABLE Pintores ADD COLUMN IF NOT EXISTS Tipo VARCHAR(40) NULL;
