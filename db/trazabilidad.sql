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
