// Stand-in for the application server behind IKNmServiWCF: its database, sign-in and data
// providers cannot be had here. It keeps its data in one in-memory SQLite database, a provider
// being a table, and computes every answer from its input and the session. Not the product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Mono.Data.Sqlite;

using KactusDiscovery;
using KNmServiBD.ServiceReference;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Servidor : IKNmServiWCF
    {
        static readonly SqliteConnection Db = Abrir();
        string usuario, empresa;

        static SqliteConnection Abrir()
        {
            SqliteConnection db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            return db;
        }

        /// <summary>Hosts the service on 127.0.0.1 at the given port.</summary>
        public static ServiceHost Iniciar(int puerto)
        {
            ServiceHost host = new ServiceHost(typeof(Servidor));
            TiposConocidos.Aplicar(host.AddServiceEndpoint(typeof(IKNmServiWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://127.0.0.1:" + puerto + "/KNmServiWCF"));
            // Mono's host stops accepting at ten sessions, and now and then counts closed ones.
            host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentCalls = 1000, MaxConcurrentSessions = 1000 });
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            Iniciar(int.Parse(args[0]));
            Console.WriteLine("Servidor de aplicaciones en el puerto " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        static string Texto(object valor)
        {
            object[] arreglo = valor as object[];
            return arreglo == null ? Convert.ToString(valor) : "[" + string.Join(", ", arreglo.Select(Texto)) + "]";
        }

        /// <summary>Prints the call and refuses it unless the session has logged in.</summary>
        void Entrar(string operacion, params object[] args)
        {
            Console.WriteLine(operacion + " " + Texto(args));
            if (usuario == null)
                throw new FaultException("Sesion no iniciada: ejecute ProgramLogin");
        }

        /// <summary>Runs the SQL with the values as its parameters and returns the rows read.</summary>
        static object[] Consultar(string sql, IEnumerable<object> valores)
        {
            lock (Db)
            using (SqliteCommand cmd = new SqliteCommand(sql, Db))
            {
                foreach (object valor in valores ?? new object[0])
                    cmd.Parameters.Add(new SqliteParameter { Value = valor });
                List<object> filas = new List<object>();
                using (SqliteDataReader lector = cmd.ExecuteReader())
                    while (lector.Read())
                    {
                        object[] fila = new object[lector.FieldCount];
                        lector.GetValues(fila);
                        filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                    }
                return filas.ToArray();
            }
        }

        static object[] Valores(object parametros)
        {
            return parametros as object[] ?? (parametros == null || "".Equals(parametros) ? new object[0] : new[] { parametros });
        }

        static string[] Proveedores()
        {
            return Consultar("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", null)
                .Select(f => (string)((object[])f)[0]).ToArray();
        }

        static string Tabla(string proveedor)
        {
            if (!Proveedores().Contains(proveedor))
                throw new FaultException("Proveedor desconocido: " + proveedor);
            return "\"" + proveedor + "\"";
        }

        static string[] Columnas(string proveedor)
        {
            return Consultar("PRAGMA table_info(" + Tabla(proveedor) + ")", null)
                .Select(f => (string)((object[])f)[1]).ToArray();
        }

        object[] PorPrimeraColumna(string proveedor, object valor)
        {
            return Consultar("SELECT * FROM " + Tabla(proveedor) + " WHERE \"" + Columnas(proveedor)[0] + "\" = ?", new[] { valor });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Console.WriteLine("ProgramLogin " + Texto(pDataIN));
            pDataOUT = null;
            pStError = null;
            if (pDataIN == null || pDataIN.Length < 2 || string.IsNullOrEmpty(Convert.ToString(pDataIN[0])) || string.IsNullOrEmpty(Convert.ToString(pDataIN[1])))
            {
                pStError = "Usuario o clave vacios";
                return 1;
            }
            usuario = Convert.ToString(pDataIN[0]);
            pDataOUT = new object[] { usuario, OperationContext.Current.SessionId };
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Entrar("AsignaEmpresa", pDataIN);
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Entrar("EjecutarSQL", pDataIN);
            pStError = null;
            pDataOUT = null;
            try
            {
                pDataOUT = Consultar((string)pDataIN[0], pDataIN.Skip(1));
                return 0;
            }
            catch (SqliteException e)
            {
                pStError = e.Message;
                return 1;
            }
        }

        /// <summary>Answers with the session's user and company followed by the input; returns its length.</summary>
        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Entrar("Generic", pDataIN);
            pDataOUT = new object[] { usuario, empresa }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Entrar("BuscarFechaServidor");
            return DateTime.Now;
        }

        /// <summary>Records the exit of the session's user from the program.</summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            Entrar("ActualizarSalidas", pStCodProg);
            Consultar("CREATE TABLE IF NOT EXISTS SALIDAS (PROGRAMA, USUARIO, EMPRESA, FECHA)", null);
            Consultar("INSERT INTO SALIDAS VALUES (?, ?, ?, ?)", new object[] { pStCodProg, usuario, empresa, DateTime.Now.ToString("s") });
        }

        /// <summary>One path for each program code, under the company and the user.</summary>
        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Entrar("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(p => (object)string.Format("/{0}/{1}/{2}/{3}?{4}", empresa, pStTipUsua, pStCodUsua, p, pStParams)).ToArray();
        }

        /// <summary>Generates one RMT item for each input value; returns how many were generated.</summary>
        public int GenerarRMT(object[] pDataIN)
        {
            Entrar("GenerarRMT", pDataIN);
            Consultar("CREATE TABLE IF NOT EXISTS RMT (ITEM, USUARIO, EMPRESA)", null);
            foreach (object item in pDataIN)
                Consultar("INSERT INTO RMT VALUES (?, ?, ?)", new[] { item, usuario, empresa });
            return pDataIN.Length;
        }

        /// <summary>The tables, separated by commas: the contract declares no known type for an array here.</summary>
        public object AS_GetProviderNames()
        {
            Entrar("AS_GetProviderNames");
            return string.Join(",", Proveedores());
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Entrar("AS_GetRecords", ProviderName, Count, Options, CommandText, Params);
            object[] filas = string.IsNullOrEmpty(CommandText)
                ? Consultar("SELECT * FROM " + Tabla(ProviderName), null)
                : Consultar(CommandText, Valores(Params));
            if (Count > 0)
                filas = filas.Take(Count).ToArray();
            RecsOut = filas.Length;
            return filas;
        }

        /// <summary>Inserts each row of Delta; returns null when none was refused, else their errors.</summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Entrar("AS_ApplyUpdates", ProviderName, Delta, MaxErrors);
            string tabla = Tabla(ProviderName);
            List<object> errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                try
                {
                    Consultar("INSERT INTO " + tabla + " VALUES (" + string.Join(", ", fila.Select(v => "?")) + ")", fila);
                }
                catch (SqliteException e)
                {
                    errores.Add(e.Message);
                }
            }
            ErrorCount = errores.Count;
            return ErrorCount == 0 ? null : errores.ToArray();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Entrar("AS_GetParams", ProviderName);
            return Columnas(ProviderName).Cast<object>().ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Entrar("AS_RowRequest", ProviderName, Row, RequestType);
            return PorPrimeraColumna(ProviderName, ((object[])Row)[0]).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Entrar("AS_DataRequest", ProviderName, Data);
            return PorPrimeraColumna(ProviderName, Data[0]);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Entrar("AS_Execute", ProviderName, CommandText, Params);
            Tabla(ProviderName);
            Consultar(CommandText, Valores(Params));
        }
    }
}
