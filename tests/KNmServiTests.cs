using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

using KNmServiBD;

namespace KNmServiBD.Tests
{
    /// <summary>Runs the stand-in application server, as its README starts it, on a free port of 127.0.0.1.</summary>
    public sealed class ServidorDePrueba : IDisposable
    {
        /// <summary>
        /// Kept as a string because Set_Appserver takes the port as text; it stays fixed across
        /// Reiniciar, so existing clients reach the restarted server at the same address.
        /// </summary>
        public readonly string Puerto;
        Process proceso;

        public ServidorDePrueba()
        {
            Puerto = PuertoLibre();
            Iniciar();
        }

        /// <summary>A port of 127.0.0.1 where nothing listens.</summary>
        public static string PuertoLibre()
        {
            // Port 0 lets the operating system pick an unused port; stopping the listener frees it
            // again, for the server to bind or, in the no-server test, so that nothing answers
            // there.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            string puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            return puerto;
        }

        void Iniciar()
        {
            // Standard output is redirected so that Iniciar can see the server's first line; the
            // port is the only argument AppServer.exe reads.
            proceso = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppServer.exe") + " " + Puerto)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The server prints its line only after host.Open returns, so any output line means
            // the endpoint is listening; a process that exits early also ends the wait, since the
            // end of its output raises the event with null data.
            ManualResetEvent listo = new ManualResetEvent(false);
            proceso.OutputDataReceived += (o, e) => listo.Set();
            proceso.BeginOutputReadLine();
            listo.WaitOne();
        }

        /// <summary>Drops the sessions of every connected client.</summary>
        public void Reiniciar()
        {
            // Restarts on the same port with a new in-memory database, so open clients lose both
            // their sessions and any tables they created.
            Dispose();
            Iniciar();
        }

        public void Dispose()
        {
            // Waiting for the exit ensures the old process is gone before Iniciar starts a new one
            // on the same port.
            proceso.Kill();
            proceso.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit builds one ServidorDePrueba for the whole class but a new instance of this class, and
    /// a Dispose call, for each test.
    /// </summary>
    public class KNmServiTests : IClassFixture<ServidorDePrueba>, IDisposable
    {
        readonly ServidorDePrueba servidor;
        readonly List<KNmServi> clientes = new List<KNmServi>();

        public KNmServiTests(ServidorDePrueba servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>Ends the sessions that the test opened, as the desktop client does.</summary>
        public void Dispose()
        {
            // Disposing ends each client's server session, so sessions do not pile up on the
            // shared server across tests.
            clientes.ForEach(knm => knm.Dispose());
        }

        /// <summary>
        /// A client that is not logged in, for tests of ProgramLogin itself and of calls made
        /// before login.
        /// </summary>
        KNmServi Nuevo()
        {
            KNmServi knm = new KNmServi();
            clientes.Add(knm);
            knm.Set_Appserver("127.0.0.1", servidor.Puerto);
            return knm;
        }

        KNmServi Conectar(string clave = "clave")
        {
            KNmServi knm = Nuevo();
            object salida;
            string error;
            // The result is ignored: with an empty clave the server refuses the login, which
            // Un_login_repetido_rechazado_llega_como_COMException relies on.
            knm.ProgramLogin(new object[] { "ana", clave }, out salida, out error);
            return knm;
        }

        /// <summary>Creates a provider table with a unique name and returns that name.</summary>
        static string CrearTabla(KNmServi knm, params object[][] filas)
        {
            // "T" plus 32 hex digits is a valid unquoted SQLite name that starts with a letter and
            // cannot clash with another test's table on the shared server.
            string tabla = "T" + Guid.NewGuid().ToString("N");
            object salida;
            string error;
            knm.EjecutarSQL(new object[] { "CREATE TABLE " + tabla + " (CODIGO, NOMBRE)" }, out salida, out error);
            int errores;
            object propietario = null;
            // Each row becomes one element of the Delta array; with no rows the table stays empty,
            // and the errors returned are not checked here.
            knm.AS_ApplyUpdates(tabla, filas.Cast<object>().ToArray(), -1, out errores, ref propietario);
            return tabla;
        }

        [Fact]
        public void ProgramLogin_abre_la_sesion()
        {
            KNmServi knm = Nuevo();
            object salida;
            string error;
            Assert.Equal(0, knm.ProgramLogin(new object[] { "ana", "clave" }, out salida, out error));
            Assert.Equal("ana", ((object[])salida)[0]);
            // The second element is the server's WCF session id.
            Assert.False(string.IsNullOrEmpty((string)((object[])salida)[1]));
        }

        [Fact]
        public void ProgramLogin_rechaza_la_clave_vacia()
        {
            KNmServi knm = Nuevo();
            object salida;
            string error;
            Assert.Equal(1, knm.ProgramLogin(new object[] { "ana", "" }, out salida, out error));
            Assert.Equal("Usuario o clave vacios", error);
        }

        [Fact]
        public void ProgramLogin_sin_servidor_devuelve_1_y_el_error()
        {
            KNmServi knm = new KNmServi();
            knm.Set_Appserver("127.0.0.1", ServidorDePrueba.PuertoLibre());
            object salida;
            string error;
            Assert.Equal(1, knm.ProgramLogin(new object[] { "ana", "clave" }, out salida, out error));
            // The socket's connection-refused text reaches error: KNmServi returns 1 instead of
            // throwing.
            Assert.Contains("refused", error);
        }

        [Fact]
        public void AsignaEmpresa_fija_la_empresa_de_la_sesion()
        {
            KNmServi knm = Conectar();
            knm.AsignaEmpresa(new object[] { "E1" });
            object salida;
            knm.Generic(new object[0], out salida);
            // Generic echoes user and company ahead of the input, so empty input leaves just those
            // two.
            Assert.Equal(new object[] { "ana", "E1" }, salida);
        }

        [Fact]
        public void Generic_devuelve_la_respuesta_del_servidor()
        {
            KNmServi knm = Conectar();
            object salida;
            Assert.Equal(2, knm.Generic(new object[] { "P", 7 }, out salida));
            // Without AsignaEmpresa the company is null, and the return value is the input length,
            // 2.
            Assert.Equal(new object[] { "ana", null, "P", 7 }, salida);
        }

        [Fact]
        public void BuscarFechaServidor_devuelve_el_reloj_del_servidor()
        {
            // A one-minute window on each side, since client and server share the machine's clock.
            Assert.InRange(Conectar().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_registra_la_salida_del_programa()
        {
            KNmServi knm = Conectar();
            // A unique program code lets the query match only this test's exit, because SALIDAS
            // keeps rows from earlier tests.
            string programa = Guid.NewGuid().ToString("N");
            knm.ActualizarSalidas(programa);
            object salida;
            string error;
            knm.EjecutarSQL(new object[] { "SELECT USUARIO FROM SALIDAS WHERE PROGRAMA = ?", programa }, out salida, out error);
            Assert.Equal(new object[] { new object[] { "ana" } }, salida);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_da_una_ruta_por_programa()
        {
            KNmServi knm = Conectar();
            knm.AsignaEmpresa(new object[] { "E1" });
            object rutas;
            knm.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "x=1", "A", "ana", out rutas);
            // Each path is /company/user type/user code/program?params, one per program in input
            // order.
            Assert.Equal(new object[] { "/E1/A/ana/P1?x=1", "/E1/A/ana/P2?x=1" }, rutas);
        }

        [Fact]
        public void GenerarRMT_devuelve_los_elementos_generados()
        {
            Assert.Equal(3, Conectar().GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void EjecutarSQL_devuelve_las_filas_leidas()
        {
            KNmServi knm = Conectar();
            object salida;
            string error;
            Assert.Equal(0, knm.EjecutarSQL(new object[] { "SELECT ? + 1, ?", 41, "x" }, out salida, out error));
            // SQLite's integer arithmetic yields a long, so 41 + 1 must be compared with 42L.
            Assert.Equal(new object[] { new object[] { 42L, "x" } }, salida);
        }

        [Fact]
        public void AS_ApplyUpdates_inserta_y_AS_GetRecords_lee()
        {
            KNmServi knm = Conectar();
            string tabla = CrearTabla(knm);
            int errores;
            object propietario = null;
            object filas = new object[] { new object[] { 1L, "Ana" }, new object[] { 2L, "Luis" } };
            // The server answers null when no row was refused; the test expects the client to hand
            // that back as DBNull.Value.
            Assert.Equal(DBNull.Value, knm.AS_ApplyUpdates(tabla, filas, -1, out errores, ref propietario));
            Assert.Equal(0, errores);
            int leidos;
            object parametros = DBNull.Value;
            // Count 1 keeps only the first inserted row, and leidos counts the rows actually
            // returned.
            Assert.Equal(new object[] { new object[] { 1L, "Ana" } }, knm.AS_GetRecords(tabla, 1, out leidos, 0, null, ref parametros, ref propietario));
            Assert.Equal(1, leidos);
        }

        [Fact]
        public void AS_GetProviderNames_lista_las_tablas()
        {
            KNmServi knm = Conectar();
            string tabla = CrearTabla(knm);
            // Provider names arrive as one comma-separated string, not as an array.
            Assert.Contains(tabla, ((string)knm.AS_GetProviderNames()).Split(','));
        }

        [Fact]
        public void AS_GetParams_da_las_columnas()
        {
            KNmServi knm = Conectar();
            object propietario = null;
            // Columns come back in declaration order.
            Assert.Equal(new object[] { "CODIGO", "NOMBRE" }, knm.AS_GetParams(CrearTabla(knm), ref propietario));
        }

        [Fact]
        public void AS_RowRequest_da_la_fila_pedida()
        {
            KNmServi knm = Conectar();
            string tabla = CrearTabla(knm, new object[] { 1L, "Ana" }, new object[] { 2L, "Luis" });
            object propietario = null;
            // The row is matched on its first value, the CODIGO column, and only one matching row
            // is returned.
            Assert.Equal(new object[] { 2L, "Luis" }, knm.AS_RowRequest(tabla, new object[] { 2L }, 0, ref propietario));
        }

        [Fact]
        public void AS_DataRequest_da_las_filas_pedidas()
        {
            KNmServi knm = Conectar();
            string tabla = CrearTabla(knm, new object[] { 1L, "Ana" }, new object[] { 2L, "Luis" }, new object[] { 1L, "Eva" });
            // Both rows whose CODIGO is 1 come back, in insertion order.
            Assert.Equal(new object[] { new object[] { 1L, "Ana" }, new object[] { 1L, "Eva" } }, knm.AS_DataRequest(tabla, new object[] { 1L }));
        }

        [Fact]
        public void AS_Execute_ejecuta_el_comando()
        {
            KNmServi knm = Conectar();
            string tabla = CrearTabla(knm, new object[] { 1L, "Ana" });
            object parametros = new object[] { "Eva", 1L }, propietario = null;
            // The array's values bind positionally: "Eva" to NOMBRE and 1 to CODIGO.
            knm.AS_Execute(tabla, "UPDATE " + tabla + " SET NOMBRE = ? WHERE CODIGO = ?", ref parametros, ref propietario);
            int leidos;
            parametros = DBNull.Value;
            Assert.Equal(new object[] { new object[] { 1L, "Eva" } }, knm.AS_GetRecords(tabla, -1, out leidos, 0, null, ref parametros, ref propietario));
        }

        [Fact]
        public void Dispose_cierra_el_canal()
        {
            KNmServi knm = Conectar();
            knm.Dispose();
            // After Dispose a call fails with a COMException whose message mentions Disposed.
            Assert.Contains("Disposed", Assert.Throws<COMException>(() => knm.BuscarFechaServidor()).Message);
        }

        [Fact]
        public void Los_errores_del_servidor_llegan_como_COMException()
        {
            KNmServi knm = Nuevo();
            // Server faults reach the client as COMException with the fault text: first for a call
            // before login, then for an unknown provider.
            Assert.Contains("Sesion no iniciada", Assert.Throws<COMException>(() => knm.BuscarFechaServidor()).Message);
            knm = Conectar();
            object propietario = null;
            Assert.Contains("Proveedor desconocido: NOEXISTE", Assert.Throws<COMException>(() => knm.AS_GetParams("NOEXISTE", ref propietario)).Message);
        }

        [Fact]
        public void Un_argumento_que_no_es_arreglo_da_InvalidCastException()
        {
            // A string where an array is expected surfaces as a COMException naming
            // InvalidCastException.
            Assert.Contains("System.InvalidCastException", Assert.Throws<COMException>(() => Conectar().GenerarRMT("x")).Message);
        }

        [Fact]
        public void La_entrada_DBNull_se_envia_como_arreglo()
        {
            KNmServi knm = Conectar();
            object salida;
            // DBNull.Value as input is expected to arrive as a one-element array holding "", so
            // Generic returns 1 with "" after user and company.
            Assert.Equal(1, knm.Generic(DBNull.Value, out salida));
            Assert.Equal("", ((object[])salida)[2]);
            string tabla = CrearTabla(knm, new object[] { "", "Ana" }, new object[] { 2L, "Luis" });
            // The same rule turns DBNull.Value into a lookup of CODIGO "", which matches only the
            // first row.
            Assert.Equal(new object[] { new object[] { "", "Ana" } }, knm.AS_DataRequest(tabla, DBNull.Value));
            int leidos;
            // A single non-array value is bound as the only parameter; afterwards the test expects
            // parametros to read "".
            object parametros = 2L, propietario = null;
            Assert.Equal(new object[] { new object[] { 2L, "Luis" } },
                knm.AS_GetRecords(tabla, -1, out leidos, 0, "SELECT * FROM " + tabla + " WHERE CODIGO = ?", ref parametros, ref propietario));
            Assert.Equal("", parametros);
        }

        [Fact]
        public void Una_sesion_caida_se_rehace_con_el_login_guardado()
        {
            KNmServi knm = Conectar();
            servidor.Reiniciar();
            int leidos;
            object parametros = 21L, propietario = null;
            // With CommandText set, the text is run and the provider name is not checked, so "" is
            // accepted; 21 * 2 gives 42L.
            Assert.Equal(new object[] { new object[] { 42L } }, knm.AS_GetRecords("", -1, out leidos, 0, "SELECT ? * 2", ref parametros, ref propietario));
            servidor.Reiniciar();
            object salida;
            string error;
            // After a second restart the call is still expected to succeed, as the test name says,
            // by logging in again with the saved login.
            Assert.Equal(0, knm.EjecutarSQL(new object[] { "SELECT ?", "x" }, out salida, out error));
            Assert.Equal(new object[] { new object[] { "x" } }, salida);
            servidor.Reiniciar();
            // After the third restart the test expects the call to fail instead, with a message
            // asking the user to log in again.
            Assert.Contains("ingrese nuevamente", Assert.Throws<COMException>(() => knm.BuscarFechaServidor()).Message);
            knm = Conectar();
            servidor.Reiniciar();
            // For a client whose session was lost, ProgramLogin itself reports the failure as 1
            // with an error instead of throwing.
            Assert.Equal(1, knm.ProgramLogin(new object[] { "ana", "clave" }, out salida, out error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void Un_login_repetido_rechazado_llega_como_COMException()
        {
            // Logs in with an empty clave, which the server refuses; after the restart the test
            // expects the refused login's exact text as the COMException message of the next call.
            KNmServi knm = Conectar("");
            servidor.Reiniciar();
            int leidos;
            object parametros = DBNull.Value, propietario = null;
            Assert.Equal("Usuario o clave vacios",
                Assert.Throws<COMException>(() => knm.AS_GetRecords("X", -1, out leidos, 0, null, ref parametros, ref propietario)).Message);
        }
    }
}
