/*
 * Exposes a WCF session channel to COM clients. Each IKNmServi and Midas.IAppServer method turns
 * variant arguments into object arrays where needed, forwards the call to the IKNmServiWCF channel
 * held in com, and converts failures into COMException. Set_Appserver must run before any other
 * call, since it creates the channel and records the server and port. ProgramLogin caches its
 * input so that InicializaServer can rebuild the channel and log in again after a
 * CommunicationException or TimeoutException. Some methods then retry their call once while others
 * only report the inactivity message, so the recovery policy differs from method to method.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.ServiceModel;

using KactusDiscovery;

using KNmServiBD.ServiceReference;

namespace KNmServiBD
{
    /// <summary>
    /// AutoDual generates a class interface covering every public method, so late-bound COM clients
    /// can reach both the IKNmServi members and the IAppServer members through IDispatch; the
    /// ProgId is the name they create the object by.
    /// </summary>
    [Guid("B02B4C0C-B021-4EFB-8801-7B0924289755")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [ProgId("KNmServiBD.KNmServi")]
    public class KNmServi : KNmServiBD.IKNmServi, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Sent to the COM client, prefixed by the exception type name, when a timeout or, in some
        /// methods, a lost connection is not retried.
        /// </summary>
        string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Session channel to the service. It stays null until Set_Appserver runs, so a call made
        /// earlier throws NullReferenceException inside the try. In every method except
        /// ProgramLogin, that reaches the COM client as a COMException whose text starts with
        /// System.NullReferenceException.
        /// </summary>
        IKNmServiWCF com;
        /// <summary>
        /// Parameterless so COM can create the object; no channel exists until Set_Appserver is
        /// called.
        /// </summary>
        public KNmServi() { }

        /// <summary>
        /// Last login input, replayed by InicializaServer after a connection or timeout failure;
        /// null until ProgramLogin is called.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Receives the output array of the login replayed by InicializaServer.
        /// </summary>
        object g_data_out;
        /// <summary>
        /// Error text from the replayed login, thrown as the COMException message when that login
        /// returns 1.
        /// </summary>
        string g_Txterror;
        /// <summary>
        /// Endpoint arguments last given to Set_Appserver, reused when InicializaServer rebuilds
        /// the channel.
        /// </summary>
        string g_servidor;
        string g_puerto;

        /// <summary>
        /// Rebuilds the channel and logs in again with the cached input. A return of 1 from
        /// ProgramLogin is treated as failure and surfaces its error text. If no login has
        /// happened yet, g_data_in is null and the login call receives a null array.
        /// </summary>
        private void InicializaServer()
        {
            // The contract requires a session, so the new channel starts a fresh session and the
            // login has to be repeated on it.
            Set_Appserver(this.g_servidor, this.g_puerto);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        #region ApplicationServer
        /// <summary>
        /// Returns DBNull.Value instead of null so the COM caller gets a null variant rather than
        /// an empty one. A CommunicationException or TimeoutException triggers a reconnect and one
        /// retry. An exception raised by that retry leaves the method unwrapped, because sibling
        /// catch clauses do not handle exceptions thrown inside a catch.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object ret;
            try
            {
                ret = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return ret == null ? DBNull.Value : ret;
            }
            catch (FaultException _e)
            {
                // FaultException derives from CommunicationException, so it must be caught first;
                // otherwise a fault reported by the service would trigger a reconnect and a second
                // attempt instead of reaching the caller.
                throw new COMException(_e.Message);
            }
            catch (CommunicationException)
            {
                // InicializaServer throws a COMException if the replayed login returns 1, and then
                // no retry happens.
                InicializaServer();
                ret = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return ret == null ? DBNull.Value : ret;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                ret = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return ret == null ? DBNull.Value : ret;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Arguments are normalized before forwarding: a null CommandText becomes an empty
            // string, and Params is always sent as an object array. For example, Params =
            // DBNull.Value becomes "" on the next line and is then wrapped as { "" }; a single
            // value 5 becomes { 5 }; an existing array passes unchanged.
            if (CommandText == null) CommandText = "";
            if (Params is System.DBNull) Params = "";
            
            object[] pParams;

            // Any non-array value, including the empty string substituted above or null, is
            // wrapped as a one-element array.
            if ((Params is object[]) && (!(Params is DBNull)))
                pParams = (object[])Params; 
            else
            {
                pParams = new object[1];
                pParams[0] = Params; //CARGA ARRAY DE PARAMETROS SI SOLO VIENE UNO
            }

            try
            {
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                // The caller's Params is overwritten with an empty string, so values the service
                // returns through the ref array do not reach the COM client. OwnerData and RecsOut
                // are passed back directly.
                Params = "";
                return result;
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException)
            {
                // Reconnect and retry once with the same normalized parameters; a timeout below
                // gets the same treatment.
                InicializaServer();
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] globaliza;

            // Data that is not DBNull is cast to object[] outside the try, so a non-array value
            // raises an InvalidCastException that none of the handlers below wrap. DBNull becomes
            // { "" }.
            if (!(Data is System.DBNull))
                globaliza = (object[])Data;
            else
            {
                globaliza = new object[1];
                globaliza[0] = "";
            }
            try
            {
                return this.com.AS_DataRequest(ProviderName, globaliza);
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException)
            {
                // Only a lost connection is retried here; a timeout is reported as inactivity
                // without reconnecting.
                InicializaServer();
                return this.com.AS_DataRequest(ProviderName, globaliza);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName +  MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return this.com.AS_GetProviderNames();
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException)
            {
                // Same policy as AS_DataRequest: reconnect and retry once on a lost connection, no
                // retry on timeout.
                InicializaServer();
                return this.com.AS_GetProviderNames();
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch(FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch(CommunicationException)
            {
                // A successful reconnect replays the cached login before the row request is sent
                // again.
                InicializaServer();
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch(TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException e)
            {
                // Neither a lost connection nor a timeout is retried here. Both reach the caller
                // as COMException, the lost connection with its plain exception message.
                throw new COMException(e.Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        #endregion

        #region stored procedures

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Cached before the cast and the call, so InicializaServer later replays exactly
                // what the client passed, even if this login itself fails.
                this.g_data_in = p_data_in;
                object[] pgl_data_in = (object[])p_data_in;
                object[] pgl_data_out;
                int ret = com.ProgramLogin(pgl_data_in, out pgl_data_out, out p_txtError);
                p_data_out = pgl_data_out;
                return ret;
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException e)
            {                
                // Connection and timeout failures are reported through the return value rather
                // than thrown: 1 with the exception message and a boxed 0 as output.
                // InicializaServer turns that 1 into a COMException.
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (TimeoutException te)
            {
                p_data_out = 0;
                p_txtError = te.Message;
                return 1;
            }
            catch (Exception e)
            {
                // Unlike the other methods, this COMException carries only the message, without
                // the exception type name.
                throw new COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] g_id;

            // DBNull becomes { "" }. Any other value is cast outside the try, so a non-array
            // raises an InvalidCastException that the handlers below do not wrap.
            if (pDataIN is System.DBNull)
            {
                g_id = new object[1];
                g_id[0] = "";
            }
            else
                g_id = (object[])pDataIN;

            try
            {                
                object[] g_od;
                int generic = com.Generic(g_id, out g_od);
                pDataOUT = g_od;
                return generic;
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException e)
            {
                // No reconnect here: a lost connection is reported with the inactivity message,
                // just like a timeout.
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {                
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        
        public DateTime BuscarFechaServidor()
        {
            try
            {
                // Returns the service's DateTime. Failures carry the exception type name and the
                // text separated by two spaces, a format shared by the methods down to
                // EjecutarSQL.
                return com.BuscarFechaServidor();
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception e)
            {                
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // Forwards the program code unchanged; no failure is retried.
                this.com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array argument surfaces as a COMException
                // whose text begins with System.InvalidCastException.
                object[] pArrProg = (object[])pArrPrograma;
                object[] pathout;
                com.BuscarPathProgramaArreglo(pArrProg, pStParams, pStTipUsua, pStCodUsua, out pathout);
                pDataOUT = pathout;
            }
            catch(FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // As in BuscarPathProgramaArreglo, a bad argument type is wrapped in a
                // COMException. The service's integer result is returned unchanged.
                object[] generar = (object[])pDataIN;
                return com.GenerarRMT(generar);
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // No reconnect on failure; a lost session is reported with the inactivity message.
                object[] asigna = (object[])pDataIN;
                com.AsignaEmpresa(asigna);
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] ejecutasql = (object[])pDataIN;
                object[] g_od;

                // pStError and the output array come straight from the service; the return code is
                // passed through without interpretation.
                int rtn = com.EjecutarSQL(ejecutasql, out g_od, out pStError);
                pDataOUT = g_od;
                return rtn;
            }
            catch (FaultException _e)
            {
                throw new COMException(_e.Message);
            }
            catch (CommunicationException)
            {
                // Reconnect and retry once. The array is cast again because locals declared in the
                // try block are out of scope in the catch.
                InicializaServer();
                object[] ejecutasql = (object[])pDataIN;
                object[] g_od;

                int rtn = com.EjecutarSQL(ejecutasql, out g_od, out pStError);
                pDataOUT = g_od;
                return rtn;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] ejecutasql = (object[])pDataIN;
                object[] g_od;

                int rtn = com.EjecutarSQL(ejecutasql, out g_od, out pStError);
                pDataOUT = g_od;
                return rtn;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);

            }
        }
        #endregion // STORED PROCEDURES

        /// <summary>
        /// Aborts the previous channel, which may be faulted, and replaces it; the arguments are
        /// stored first so later reconnects use the same endpoint settings.
        /// </summary>
        public void Set_Appserver(string pStServidor, string pStPuerto)
        {
            g_servidor = pStServidor;
            g_puerto = pStPuerto;
            if (this.com != null)
            {
                ((IClientChannel)this.com).Abort();
            }
            // Every forwarding method calls through this field, so replacing it here redirects all
            // later calls to the new endpoint.
            this.com = new ServiceWrapper<IKNmServiWCF>(pStServidor, pStPuerto).Channel;
        }

        void OnChannelFaulted(object sender, EventArgs e) { }
        #region IDisposable Members

        public void Dispose()
        {
            if (null != this.com) // Ensure that ChannelFactory resources are closed.
            {
                // Calling Close on a faulted WCF channel throws, so a faulted channel is aborted
                // instead, and any other channel is closed normally.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }

        #endregion
    }
}
