/*
 * Static helpers run parameterized MySQL statements against the ModeloPaint, NoPaIMG, ModelosL21C,
 * ModelosAlmacenPass, Lineas and DefectoQA tables, returning booleans, a list of Mod, or
 * DataTables. Each method is self-contained: it gets a connection from Conexion.ObtenerConexion,
 * opens it, runs one statement and lets a using block dispose the connection. No state is shared
 * between calls, so they can run in any order. Write methods report success as "at least one row
 * affected", while database errors come out as exceptions from the MySQL client rather than as
 * false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Modelos;
using MySql.Data.MySqlClient;

namespace BelreVex
{
	public class ConsultaModeloL21C : Conexion
	{
		/// <summary>
		/// Counts the ModeloPaint rows whose NombreModelo equals the argument and converts the
		/// COUNT(*) scalar with Convert.ToInt32. Any count of one or more, such as two rows sharing
		/// a name, yields true.
		/// </summary>
		public static bool Existe(string modelo)
		{
			string sqls = "Select COUNT(*) from ModeloPaint where NombreModelo=@id";
			MySqlConnection conn = Conexion.ObtenerConexion();
			using (conn)
			{
				conn.Open();
				MySqlCommand cmd = new MySqlCommand(sqls, conn);
				cmd.Parameters.AddWithValue("@id", modelo);
				int total = Convert.ToInt32(cmd.ExecuteScalar());


				if (total == 0)
				{
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Same count pattern on NoPaIMG keyed by NumParteClave, with the comparison folded into a
		/// single return.
		/// </summary>
		public static bool ExisteNum(string numParteClave)
		{
			string sqls = "SELECT COUNT(*) FROM NoPaIMG WHERE NumParteClave = @numParteClave";
			MySqlConnection conn = Conexion.ObtenerConexion();
			using (conn)
			{
				conn.Open();
				MySqlCommand cmd = new MySqlCommand(sqls, conn);
				cmd.Parameters.AddWithValue("@numParteClave", numParteClave);

				int total = Convert.ToInt32(cmd.ExecuteScalar());

				return total > 0; // true si existe
			}
		}
		/// <summary>
		/// Inserts a ModeloPaint row with only name, image and line set; columns not listed, such
		/// as numpart or Costo, get whatever the table supplies for an INSERT that omits them.
		/// </summary>
		public static bool Alta(string Modelo, byte[] imagen, string linea)
		{
			string sqls = "INSERT INTO ModeloPaint (NombreModelo, Imagen, Linea) VALUES (@nombre, @imagen, @linea)";
			MySqlConnection conn = Conexion.ObtenerConexion();
			using ( conn)
			{
				conn.Open();
				MySqlCommand cmd = new MySqlCommand(sqls, conn);
				cmd.Parameters.AddWithValue("@nombre", Modelo);
				
				// A null or zero-length array is written as SQL NULL, so new byte[0] stores NULL
				// rather than an empty blob; the explicit LongBlob type goes with that NULL value.
				if (imagen == null || imagen.Length == 0)
				{
					cmd.Parameters.Add("@imagen", MySqlDbType.LongBlob).Value = DBNull.Value;
				}
				else
				{
					cmd.Parameters.AddWithValue("@imagen", imagen);
				}
				
				cmd.Parameters.AddWithValue("@linea", linea);


				// ExecuteNonQuery returns the affected-row count; a one-row INSERT reports 1, so
				// true is the normal result.
				int Filasafectadas = cmd.ExecuteNonQuery();
				if (Filasafectadas == 0)
				{ return false; }
				else
					return true;
			}
		}
		/// <summary>
		/// Each Mod read here carries only NombreModelo (ModeloPaint has no NumEtiquetas), and the
		/// list is empty when no row matches.
		/// </summary>
		public static List<Mod> buscar(string Modelo)
		{
			List<Mod> mod = new List<Mod>();
			string sqls = "Select NombreModelo from ModeloPaint where NombreModelo=@id";
			MySqlConnection conn = Conexion.ObtenerConexion();
			using (conn)
			{
				conn.Open();
				MySqlCommand cmd = new MySqlCommand(sqls, conn);
				cmd.Parameters.AddWithValue("@id", Modelo);
				MySqlDataReader dataReader = cmd.ExecuteReader();

				while (dataReader.Read())
				{
					Mod mode = new Mod();
					mode.NomModelo = dataReader["NombreModelo"].ToString();

					mod.Add(mode);
				}

				// The reader is closed before the connection, and the using block still disposes
				// the connection after the explicit Close.
				dataReader.Close();

				conn.Close();
				return mod;
			}


		}
		/// <summary>
		/// Modelo2 is the name currently stored and selects the rows to change, while Modelo,
		/// imagen and linea overwrite them, so renaming "A" to "B" is Modificar("A", "B", img,
		/// linea). The image follows the same null-or-empty rule as Alta, so calling without an
		/// image clears the stored one instead of keeping it.
		/// </summary>
		public static bool Modificar(string Modelo2, string Modelo,byte[] imagen, string linea)
		{
			string sqls = "Update ModeloPaint set NombreModelo=@nombre, imagen=@imagen, Linea=@linea where NombreModelo = @nombre2";
			MySqlConnection conn = Conexion.ObtenerConexion();
			using (conn)
			{
				conn.Open();
				MySqlCommand cmd = new MySqlCommand(sqls, conn);
				cmd.Parameters.AddWithValue("@nombre", Modelo);
				cmd.Parameters.AddWithValue("@nombre2", Modelo2);
				if (imagen == null || imagen.Length == 0)
				{
					cmd.Parameters.Add("@imagen", MySqlDbType.LongBlob).Value = DBNull.Value;
				}
				else
				{
					cmd.Parameters.AddWithValue("@imagen", imagen);
				}
				cmd.Parameters.AddWithValue("@linea", linea);

				int Filasafectadas = cmd.ExecuteNonQuery();
				if (Filasafectadas == 0)
				{ return false; }
				else
					return true;
			}
		}
		/// <summary>
		/// Deletes every ModeloPaint row with that name; false means none matched.
		/// </summary>
		public static bool Baja(string Modelo)
		{
			string sqls = "delete from ModeloPaint where NombreModelo = @nombre";
			MySqlConnection conn = Conexion.ObtenerConexion();
			using (conn)
			{
				conn.Open();
				MySqlCommand cmd = new MySqlCommand(sqls, conn);
				cmd.Parameters.AddWithValue("@nombre", Modelo);

				int Filasafectadas = cmd.ExecuteNonQuery();
				if (Filasafectadas == 0)
				{ return false; }
				else
					return true;
			}
		}
		/// <summary>
		/// Here both the connection and the command are disposed by using blocks; the result is
		/// true when any NoPaIMG row was removed.
		/// </summary>
		public static bool BajaNum(string numParteClave)
		{
			string sqls = "DELETE FROM NoPaIMG WHERE NumParteClave = @numParteClave";

			using (MySqlConnection conn = Conexion.ObtenerConexion())
			{
				conn.Open();

				using (MySqlCommand cmd = new MySqlCommand(sqls, conn))
				{
					cmd.Parameters.AddWithValue("@numParteClave", numParteClave);

					int filasAfectadas = cmd.ExecuteNonQuery(); // ✅ Para DELETE se usa ExecuteNonQuery
					return filasAfectadas > 0;
				}
			}
		}
		public static bool AltaNum(string numParteClave, byte[] imagen)
		{
			string sqls = @"INSERT INTO NoPaIMG (NumParteClave, IMG) 
                VALUES (@numParteClave, @img)";

			using (MySqlConnection conn = Conexion.ObtenerConexion())
			{
				conn.Open();

				using (MySqlCommand cmd = new MySqlCommand(sqls, conn))
				{
					cmd.Parameters.AddWithValue("@numParteClave", numParteClave);
					// Only null becomes SQL NULL here, and the object cast lets ?? mix byte[] with
					// DBNull. A zero-length array passes through as an empty value, so new byte[0]
					// and null are stored differently in NoPaIMG.
					cmd.Parameters.AddWithValue("@img", (object)imagen ?? System.DBNull.Value);

					int filasAfectadas = cmd.ExecuteNonQuery(); // ✅ Para INSERT se usa ExecuteNonQuery
					return filasAfectadas > 0;
				}
			}
		}
		/// <summary>
		/// Only replaces the image of an existing key and never inserts, so a key with no row
		/// returns false.
		/// </summary>
		public static bool ModificarNum(string numParteClave, byte[] imagen)
		{
			string sqls = @"UPDATE NoPaIMG
                SET IMG = @img
                WHERE NumParteClave = @numParteClave";

			using (MySqlConnection conn = Conexion.ObtenerConexion())
			{
				conn.Open();

				using (MySqlCommand cmd = new MySqlCommand(sqls, conn))
				{
					cmd.Parameters.AddWithValue("@numParteClave", numParteClave);
					cmd.Parameters.AddWithValue("@img", (object)imagen ?? DBNull.Value);

					int filasAfectadas = cmd.ExecuteNonQuery(); // ✅ Para UPDATE se usa ExecuteNonQuery
					return filasAfectadas > 0;
				}
			}
		}
		public static DataTable GetNumPart()
		{
			string sqls = "SELECT NumParteClave, IMG FROM NoPaIMG";

			DataTable dt = new DataTable();

			using (MySqlConnection conn = Conexion.ObtenerConexion())

			{
				conn.Open();

				using (MySqlCommand cmd = new MySqlCommand(sqls, conn))
				{
					// Fill builds the columns from the result set and adds one row per record; an
					// empty NoPaIMG gives a table with NumParteClave and IMG columns and zero
					// rows.
					MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
					adapter.Fill(dt);
				}
			}

			return dt;
		}
		/// <summary>
		/// Returns numpart plus the three document columns that AgregarPDF writes, one row per
		/// ModeloPaint record.
		/// </summary>
		public static DataTable GetDoc()
		{
			string sqls = "SELECT  numpart, TRES_Z  ,hoi , hoe  FROM ModeloPaint";

			DataTable dt = new DataTable();

			using (MySqlConnection conn = Conexion.ObtenerConexion())

			{
				conn.Open();

				using (MySqlCommand cmd = new MySqlCommand(sqls, conn))
				{
					MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
					adapter.Fill(dt);
				}
			}

			return dt;
		}

		public static bool AgregarPDF(string numpart, string columna, byte[] pdfBytes)
		{
			// ✅ Solo permitir estas 3 columnas
			string[] columnasPermitidas = { "TRES_Z", "hoe", "hoi" };
			// Contains on a string array is an ordinal, case-sensitive match, so "hoe" passes but
			// "HOE" throws ArgumentException before any connection is opened.
			if (!columnasPermitidas.Contains(columna))
				throw new ArgumentException("Columna no permitida");

			// 📝 Query dinámico
			string sqls = "UPDATE ModeloPaint SET " + columna + " = @pdf WHERE numpart = @numpart";

			using (MySqlConnection conn = Conexion.ObtenerConexion())
			{
				conn.Open();
				using (MySqlCommand cmd = new MySqlCommand(sqls, conn))
				{
					// pdfBytes is bound directly as a Blob. Every row whose numpart matches
					// receives the same bytes, and false means no row had that numpart.
					cmd.Parameters.Add("@pdf", MySqlDbType.Blob).Value = pdfBytes;
					cmd.Parameters.Add("@numpart", MySqlDbType.VarChar).Value = numpart;

					int filasAfectadas = cmd.ExecuteNonQuery();
					return filasAfectadas > 0;

				}

			}



		}
		public static DataTable GetCosto()
		{
			string sqls = "SELECT Costo, NombreModelo, numpart FROM ModeloPaint";

			DataTable dt = new DataTable();

			using (MySqlConnection conn = Conexion.ObtenerConexion())

			{
				conn.Open();

				using (MySqlCommand cmd = new MySqlCommand(sqls, conn))
				{
					MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
					adapter.Fill(dt);
				}
			}

			return dt;
		}
		/// <summary>
		/// Loads every column of ModelosL21C, so the result's columns follow that table's schema.
		/// DataTable.Load reads the reader to the end before the connection is disposed.
		/// </summary>
		public static DataTable GetModelos()
		{
			MySqlConnection sqlCon = Conexion.ObtenerConexion();
			MySqlCommand sqlCmd = new MySqlCommand();

			sqlCmd.Connection = sqlCon;
			sqlCmd.CommandType = CommandType.Text;
			sqlCmd.CommandText = "Select * from ModelosL21C";
			using (sqlCon)
			{
				sqlCon.Open();
				MySqlDataReader sqlSdr = sqlCmd.ExecuteReader();

				DataTable dt = new DataTable();
				dt.Load(sqlSdr);

				return dt;
			}
		}
		/// <summary>
		/// Same full-table load, over ModelosAlmacenPass.
		/// </summary>
		public static DataTable GetModelosAl()
		{
			MySqlConnection sqlCon = Conexion.ObtenerConexion();
			MySqlCommand sqlCmd = new MySqlCommand();

			sqlCmd.Connection = sqlCon;
			sqlCmd.CommandType = CommandType.Text;
			sqlCmd.CommandText = "Select * from ModelosAlmacenPass";
			using (sqlCon)
			{
				sqlCon.Open();
				MySqlDataReader sqlSdr = sqlCmd.ExecuteReader();

				DataTable dt = new DataTable();
				dt.Load(sqlSdr);

				return dt;
			}
		}
		/// <summary>
		/// Gives a single-column table of Linea values.
		/// </summary>
		public static DataTable GetLineas()
		{
			MySqlConnection sqlCon = Conexion.ObtenerConexion();
			MySqlCommand sqlCmd = new MySqlCommand();

			sqlCmd.Connection = sqlCon;
			sqlCmd.CommandType = CommandType.Text;
			sqlCmd.CommandText = "SELECT Linea FROM Lineas";
			using (sqlCon)
			{
				sqlCon.Open();
				MySqlDataReader sqlSdr = sqlCmd.ExecuteReader();

				DataTable dt = new DataTable();
				dt.Load(sqlSdr);

				return dt;
			}
		}
        /// <summary>
        /// Same full-table load, over DefectoQA.
        /// </summary>
        public static DataTable GetDefectos()
        {
            MySqlConnection sqlCon = Conexion.ObtenerConexion();
            MySqlCommand sqlCmd = new MySqlCommand();

            sqlCmd.Connection = sqlCon;
            sqlCmd.CommandType = CommandType.Text;
            sqlCmd.CommandText = "Select * from DefectoQA";
            using (sqlCon)
            {
                sqlCon.Open();
                MySqlDataReader sqlSdr = sqlCmd.ExecuteReader();

                DataTable dt = new DataTable();
                dt.Load(sqlSdr);

                return dt;
            }
        }
    }
}
