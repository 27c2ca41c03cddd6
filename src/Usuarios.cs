/*
 * Static fields keep one current Nomina, Nombre, Modelo and TipoUsuario process-wide, while Us
 * holds per-instance values.
 */
namespace BelreVex
{
    public class Usuarios
    {
        public static string Nomina;
        public static string Nombre;
        public static string Modelo;
        public static string TipoUsuario;
        public class Us
        {
            public string Nomina;
            public string Nombre;
            public string tipoUsuario;

        }
    }
}
