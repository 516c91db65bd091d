// Does the desktop client's part: creates KNmServi, connects, logs in, then a few calls.
// Arguments: host port user password.
using System;
using System.Linq;

using KNmServiBD;

namespace Client
{
    /// <summary>
    /// Runs one client session from the command line. It points a KNmServi at the given host and
    /// port and logs in with the user and password. When ProgramLogin returns 1 it prints the error
    /// text and exits with code 1. Otherwise it sets company "01", creates and fills CLIENTES
    /// through EjecutarSQL, prints the provider names, reads the CLIENTES rows back through
    /// AS_GetRecords and disposes the client.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Renders a value for the console, recursing into nested object arrays: rows {1, "Ana"}
        /// and {2, "Luis"} print as [[1, Ana], [2, Luis]], and anything else goes through
        /// Convert.ToString.
        /// </summary>
        static string Texto(object valor)
        {
            object[] arreglo = valor as object[];
            return arreglo == null ? Convert.ToString(valor) : "[" + string.Join(", ", arreglo.Select(Texto)) + "]";
        }

        public static int Main(string[] args)
        {
            KNmServi servidor = new KNmServi();
            servidor.Set_Appserver(args[0], args[1]);
            object salida;
            string error;
            if (servidor.ProgramLogin(new object[] { args[2], args[3] }, out salida, out error) == 1)
            {
                Console.WriteLine(error);
                return 1;
            }
            Console.WriteLine("Sesion: " + Texto(salida));
            servidor.AsignaEmpresa(new object[] { "01" });
            servidor.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS CLIENTES (CODIGO, NOMBRE)" }, out salida, out error);
            servidor.EjecutarSQL(new object[] { "INSERT INTO CLIENTES VALUES (?, ?), (?, ?)", 1, "Ana", 2, "Luis" }, out salida, out error);
            Console.WriteLine("Proveedores: " + Texto(servidor.AS_GetProviderNames()));
            int leidos;
            object parametros = DBNull.Value, propietario = null;
            object filas = servidor.AS_GetRecords("CLIENTES", -1, out leidos, 0, null, ref parametros, ref propietario);
            Console.WriteLine(leidos + " filas: " + Texto(filas));
            servidor.Dispose();
            return 0;
        }
    }
}
