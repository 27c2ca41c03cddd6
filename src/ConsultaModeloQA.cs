/*
 * Static helpers run parameterized MySQL statements against ModeloPaint, NoPaIMG, modeloQA, Lineas
 * and DefectoPaint, turning results into booleans, a list of Mod, or DataTables. Every method
 * obtains its own connection through Conexion.ObtenerConexion, opens it, executes exactly one
 * statement and disposes it through using. Nothing is cached between calls, so they can run in any
 * order. Writes return true only when the server reports at least one affected row; failures
 * surface as exceptions from the MySQL client.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Modelos;
using MySql.Data.MySqlClient;

namespace BelreVex
{
	public class ConsultaModeloQA : Conexion
	{
		/// <summary>
		/// COUNT(*) of ModeloPaint rows with that NombreModelo; 0 gives false, while 1 or more,
		/// duplicates included, gives true.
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
		/// Same existence test on NoPaIMG, keyed by NumParteClave.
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
		/// Adds a ModeloPaint row with just NombreModelo, Imagen and Linea; columns left out of the
		/// INSERT take the table's own values.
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
				// Null and zero-length images are both stored as SQL NULL through an explicitly
				// LongBlob-typed parameter, so new byte[0] leaves Imagen NULL.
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
		/// Reads only NombreModelo from each row; ModeloPaint has no NumEtiquetas column.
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
				// The reader is closed before the connection is closed; the using block then
				// disposes the connection as well.
				dataReader.Close();
				conn.Close();
				return mod;
			}
		}
		/// <summary>
		/// The WHERE clause matches the old name in Modelo2, while Modelo becomes the new name.
		/// Since an empty or null image is sent as NULL, updating without an image erases the
		/// existing one.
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
		/// Removes all ModeloPaint rows with the given name and returns false if none matched.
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
		/// Connection and command are each wrapped in using; true when any NoPaIMG row for the key
		/// was deleted.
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
					// Only null is turned into DBNull; the object cast is needed for ?? to combine
					// byte[] and DBNull. An empty array is kept as an empty value, unlike the
					// null-or-empty rule in Alta.
					cmd.Parameters.AddWithValue("@img", (object)imagen ?? System.DBNull.Value);

					int filasAfectadas = cmd.ExecuteNonQuery(); // ✅ Para INSERT se usa ExecuteNonQuery
					return filasAfectadas > 0;
				}
			}
		}
		/// <summary>
		/// Overwrites IMG for an existing key and inserts nothing, so an unknown key returns false.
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
					// The adapter fills dt with one row per NoPaIMG record; with no records the
					// table keeps its two columns and has zero rows.
					MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
					adapter.Fill(dt);
				}
			}

			return dt;
		}

		/// <summary>
		/// Lists numpart and the TRES_Z, hoi and hoe document columns that AgregarPDF fills.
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
			// The check is case-sensitive, so "Tres_Z" is rejected with ArgumentException before
			// the database is contacted.
			if (!columnasPermitidas.Contains(columna))
				throw new ArgumentException("Columna no permitida");

			// 📝 Query dinámico
			string sqls = "UPDATE ModeloPaint SET " + columna + " = @pdf WHERE numpart = @numpart";

			using (MySqlConnection conn = Conexion.ObtenerConexion())
			{
				conn.Open();
				using (MySqlCommand cmd = new MySqlCommand(sqls, conn))
				{
					// The PDF bytes go in as a Blob and numpart as VarChar. All rows sharing that
					// numpart receive the file, and false means none matched.
					cmd.Parameters.Add("@pdf", MySqlDbType.Blob).Value = pdfBytes;
					cmd.Parameters.Add("@numpart", MySqlDbType.VarChar).Value = numpart;

					int filasAfectadas = cmd.ExecuteNonQuery();
					return filasAfectadas > 0;

				}

			}



		}
		/// <summary>
		/// Reads Costo, NombreModelo and numpart for every ModeloPaint row.
		/// </summary>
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
		/// Selects all columns of modeloQA, so the returned columns mirror that table. Load
		/// consumes the whole reader before the using block disposes the connection.
		/// </summary>
		public static DataTable GetModelos()
		{
			MySqlConnection sqlCon = Conexion.ObtenerConexion();
			MySqlCommand sqlCmd = new MySqlCommand();

			sqlCmd.Connection = sqlCon;
			sqlCmd.CommandType = CommandType.Text;
			sqlCmd.CommandText = "Select * from modeloQA";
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
		/// One-column table of the Linea values in Lineas.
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
		/// Same full-table load, over DefectoPaint.
		/// </summary>
		public static DataTable GetDefectos()
		{
			MySqlConnection sqlCon = Conexion.ObtenerConexion();
			MySqlCommand sqlCmd = new MySqlCommand();

			sqlCmd.Connection = sqlCon;
			sqlCmd.CommandType = CommandType.Text;
			sqlCmd.CommandText = "Select * from DefectoPaint";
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
