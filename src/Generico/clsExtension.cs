using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Generico
{
    /// <summary>
    /// Extension helpers for XML, logging, text encryption and file moves; most log the failure and
    /// then rethrow it.
    /// </summary>
    public static class clsExtension
    {
        /// <summary>
        /// Retorna un objeto del tipo indicado apartir de un string xml.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stringXML"></param>
        /// <returns></returns>
        public static T ConvertFromXml<T>(this string stringXML) where T : class
        {
            try
            {
                // The result is null when the XML root deserializes to a type that cannot be cast
                // to T.
                var ser = new XmlSerializer(typeof(T));
                TextReader reader = new StringReader(stringXML);

                return ser.Deserialize(reader) as T;
            }
            catch (Exception ex)
            {
                ex.logExcepciones(MethodBase.GetCurrentMethod());
                throw;
            }
        }

        /// <summary>
        /// Recibe el nombre completo del archivo que contiene el XML de la consulta.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string LoadFromFile(string filename, string carpeta)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // BaseDirectory normally ends in a separator, so the path holds a doubled
                // separator, which Windows accepts.
                string rutaArchivo = AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar + carpeta + Path.DirectorySeparatorChar + filename;

                if (!File.Exists(rutaArchivo)) throw new Exception("No existe el archivo: " + filename);

                doc.Load(rutaArchivo);

                return doc.OuterXml;
            }
            catch (Exception ex)
            {
                ex.logExcepciones(MethodBase.GetCurrentMethod());
                throw;
            }
        }

        /// <summary>
        /// Recibe la coleccion de consultas y localiza el string query del objeto.
        /// </summary>
        /// <param name="ListQuery"></param>
        /// <param name="NameQuery"></param>
        /// <returns></returns>
        public static string localizarQuery(this IEnumerable<dynamic> ListQuery, string NameQuery)
        {
            try
            {
                // Single throws on zero or more than one match, and both cases become the "No
                // existe la consulta" error below.
                return ListQuery.Single(x => x.name == NameQuery).Value;
            }
            catch (Exception ex)
            {
                ex.logExcepciones(MethodBase.GetCurrentMethod());

                throw new Exception("No existe la consulta '" + NameQuery + "' en '" + ListQuery.GetType().Name + "'.");
            }
        }

        /// <summary>
        /// Metodo que recibe la excepcion para llenar el archivo de log.
        /// </summary>
        /// <param name="ex"></param>
        public static void logExcepciones(this Exception ex, MethodBase metodo)
        {
            string lineaDeError = "";
            // A failure to read the line number is ignored so the message is still logged.
            try
            {
                //Obtenemos el StachTrace de la excepcion
                StackTrace st = new StackTrace(ex, true);
                //Nos posicionamos en el Frame 0
                StackFrame stackFrame = st.GetFrame(0);
                // Frame 0 is the frame that threw; the line is 0 when no pdb is available.
                int linea = stackFrame.GetFileLineNumber();
                lineaDeError = " Linea: " + linea + " ";
            }
            catch (Exception)
            {
            }
            try
            {
                string mensaje = lineaDeError + ex.Message;
                // Only one level of inner exception is added to the text.
                if (ex.InnerException != null)
                {
                    mensaje += "\t" + ex.InnerException.Message;
                }
                mensaje.logMensajes(metodo);
            }
            catch (Exception)
            {
            }
        }

        public static void logMensajes(this string mensaje, MethodBase metodo)
        {
            try
            {
                string header = "";
                header += metodo.DeclaringType.Name + "\t";
                // The ternary covers only the name, so a constructor gets no tab after
                // "Constructor" and the columns shift left by one.
                header += metodo.Name == ".ctor" ? "Constructor" : metodo.Name + "\t";
                header += "\t";
                header += "\t";
                header += "\t";
                header += "\t";
                header += "\t";
                header += "\t";
                header += mensaje;
                clsCodigoGeneral.logMensajes(header);
            }
            catch (Exception ex)
            {
                // A failure of the log write is only traced, so logging never calls itself again.
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Recibe el texto a encriptar.
        /// </summary>
        /// <param name="plaintext"></param>
        /// <returns></returns>
        public static string EncriptarSTR(this string plaintext)
        {
            // The key is the last name in the base directory path, so the same app in a renamed
            // folder cannot decrypt earlier text.
            string key = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.BaseDirectory);
            return EncriptarSTR(plaintext, key);
        }

        /// <summary>
        /// Recibe un texto que esta encriptado.
        /// </summary>
        /// <param name="encryptedtext"></param>
        /// <returns></returns>
        public static string DesencriptarSTR(this string encryptedtext)
        {
            string key = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.BaseDirectory);
            return DesencriptarSTR(encryptedtext, key);
        }

        /// <summary>
        /// Recibe el texto a encriptar.
        /// </summary>
        /// <param name="plaintext"></param>
        /// <returns></returns>
        private static string EncriptarSTR(string plaintext, string key)
        {
            try
            {
                //Creamos un Obj de encriptación provider.
                TripleDESCryptoServiceProvider objDES = new TripleDESCryptoServiceProvider();
                //Generate a Key from key.
                objDES.Key = TruncateHash(key, objDES.KeySize / 8);
                // The IV comes from hashing an empty string, so it is the same for every call and
                // equal plaintexts give equal ciphertexts.
                objDES.IV = TruncateHash("", objDES.BlockSize / 8);
                //Encrypt input String
                byte[] buffer = Encoding.Unicode.GetBytes(plaintext);
                MemoryStream ms = new MemoryStream();
                CryptoStream encStream = new CryptoStream(ms, objDES.CreateEncryptor(), CryptoStreamMode.Write);
                encStream.Write(buffer, 0, buffer.Length);
                // FlushFinalBlock writes the padded last block; without it the output would be
                // short.
                encStream.FlushFinalBlock();
                //Return Base 64 String
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex)
            {
                ex.logExcepciones(MethodBase.GetCurrentMethod());
                // On failure an empty string is returned instead of an exception, so callers
                // cannot tell a failure from empty input.
                return string.Empty;
            }
        }

        /// <summary>
        /// Recibe un texto que esta encriptado.
        /// </summary>
        /// <param name="encryptedtext"></param>
        /// <returns></returns>
        public static string DesencriptarSTR(string encryptedtext, string key)
        {
            try
            {
                //Creamos un Obj de encriptación provider.
                TripleDESCryptoServiceProvider objDES = new TripleDESCryptoServiceProvider();
                //Generate a Key from key.
                objDES.Key = TruncateHash(key, objDES.KeySize / 8);
                objDES.IV = TruncateHash("", objDES.BlockSize / 8);
                //Decrypt Base 64 String
                byte[] buffer = Convert.FromBase64String(encryptedtext);
                MemoryStream ms = new MemoryStream();
                CryptoStream encStream = new CryptoStream(ms, objDES.CreateDecryptor(), CryptoStreamMode.Write);
                encStream.Write(buffer, 0, buffer.Length);
                encStream.FlushFinalBlock();
                //Return plain String
                return Encoding.Unicode.GetString(ms.ToArray());
            }
            catch (Exception ex)
            {
                ex.logExcepciones(MethodBase.GetCurrentMethod());
                return string.Empty;
            }
        }

        /// <summary>
        /// Recibe key y la manipula para corregir el tamaño.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private static Byte[] TruncateHash(string key, int length)
        {
            // SHA1 gives 20 bytes; a 24-byte 3DES key is the hash followed by 4 zero bytes, and an
            // 8-byte IV is the first 8 hash bytes.
            SHA1CryptoServiceProvider sha1Hasher = new SHA1CryptoServiceProvider();
            //Hash the key.
            byte[] hashData = Encoding.Unicode.GetBytes(key);
            byte[] result = sha1Hasher.ComputeHash(hashData);
            //Truncate or pad the hash.
            byte[] aHash = result;
            // The length - 1 + 1 is just length.
            result = new byte[length - 1 + 1];
            if (aHash != null) Array.Copy(aHash, result, Math.Min(length - 1 + 1, aHash.Length));
            return result;
        }

        /// <summary>
        /// Mueve un archivo a una nueva ruta.
        /// </summary>
        /// <param name="fileSource"></param>
        /// <param name="fileTarget"></param>
        /// <param name="sobreEscribir"></param>
        public static void moverArchivo(this string fileSource, string fileTarget, bool sobreEscribir = false)
        {
            try
            {
                // Without sobreEscribir, MoveTo throws IOException when the target exists.
                if (sobreEscribir)
                {
                    //Si existe el archivo, lo eliminamos e insertamos el nuevo archivo.
                    if (File.Exists(fileTarget))
                    {
                        File.Delete(fileTarget);
                    }
                }

                // A move across volumes is done as a copy and then a delete of the source.
                FileInfo fi = new FileInfo(fileSource);

                // Move the file.
                fi.MoveTo(fileTarget);
            }
            catch (IOException iox)
            {
                iox.logExcepciones(MethodBase.GetCurrentMethod());
                // Every IOException is given this message, whatever its real cause.
                throw new Exception("Se produce un error de I/O, el archivo de destino ya existe o el dispositivo de destino no está listo." + iox.Message + " " + fileTarget);
            }
            catch (System.Security.SecurityException secx)
            {
                secx.logExcepciones(MethodBase.GetCurrentMethod());
                throw new Exception("La llamada no tiene el permiso necesario." + secx.Message + " " + fileTarget);
            }
            catch (Exception ex)
            {
                ex.logExcepciones(MethodBase.GetCurrentMethod());
                throw;
            }
        }

        /// <summary>
        /// Writes a block with a timestamp, the source and an exception text, followed by the
        /// object XML, to the daily "Object" log.
        /// </summary>
        public static void LogOBJ(this string strException, string strXML, MethodBase metodo)
        {
            StreamWriter w1 = null;
            string LogFile = string.Empty;
            try
            {
                w1 = GetStreamWriterOBJ(ref LogFile);

                w1.WriteLine("********* {0} *********", DateTime.Now);
                w1.WriteLine(string.Format("Source: {0}", metodo.Name + " - " + metodo.DeclaringType.Name));
                w1.WriteLine(string.Format("Exception: {0}", strException));
                w1.WriteLine("Objeto: ");
                w1.WriteLine(strXML);
            }
            catch (Exception ex)
            {
                ex.logExcepciones(MethodBase.GetCurrentMethod());
                throw;
            }
            finally { if (w1 != null) w1.Close(); }
        }

        /// <summary>
        /// Retorna un StremWriter del Log de objetos
        /// </summary>
        /// <returns></returns>
        public static StreamWriter GetStreamWriterOBJ(ref string logFile)
        {
            return GetStreamWriter(ref logFile, "Object");
        }

        private static StreamWriter GetStreamWriter(ref string logFile, string valor)
        {
            //Nombre del archivo.
            string Folder = Path.GetTempPath() +
                            "IL" + Path.DirectorySeparatorChar +
                            Console.Title + Path.DirectorySeparatorChar;

            // A blank valor leaves the file directly under the console-title folder.
            if (!string.IsNullOrWhiteSpace(valor)) Folder += valor + Path.DirectorySeparatorChar;

            logFile = Folder + DateTime.Now.ToString("yyyyMMdd") + ".txt";

            //Creamos el Directorio si es que no existe.
            if (!Directory.Exists(Path.GetDirectoryName(logFile))) Directory.CreateDirectory(Path.GetDirectoryName(logFile));

            // The true argument appends to the day's file; the caller must close the writer.
            return new StreamWriter(logFile, true);
        }
    }
}
