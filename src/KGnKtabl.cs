/*
 * Gives COM clients an object that forwards dataset-provider calls and a set of custom commands to
 * a session-based WCF service through the channel held in com. A client calls Set_Appserver to
 * build the channel and then ProgramLogin, and both inputs are kept. When some calls hit a
 * CommunicationException, InicializaServer rebuilds the channel, logs in again with those inputs
 * and sends the call once more. Methods turn COM variants into the object[] shapes the service
 * contract expects, and most failures come back to the caller as a COMException with a text
 * message. Dispose closes or aborts the last channel.
 */
using System;
using System.Runtime.InteropServices;
using Midas;
using KactusDiscovery;
using System.ServiceModel;
using KGnKtablBD.ServiceReference;

namespace KGnKtablBD
{
    /// <summary>
    /// AutoDual makes COM expose this class's public members as a generated class interface, ProgId
    /// lets late-bound clients create it by name, and the Guid fixes the CLSID that registered
    /// clients look up.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KGnKtablBD.KGnKtabl")]
    [Guid("A4FE811C-2F0C-41A5-AFCB-EC26E57205F5")]
    [ComVisible(true)]
    public class KGnKtabl : IKGnKtabl, IAppServer, IDisposable
    {
        /// <summary>
        /// Replaced on every Set_Appserver call and on every reconnect, which abort the channel
        /// held before. Dispose closes the channel held at that moment.
        /// </summary>
        IKGnKtablWCF com;
        /// <summary>
        /// Input of the last ProgramLogin call, kept so InicializaServer can log in again with the
        /// same data; it is stored before the service is called, so a refused login still replaces
        /// it.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Receives the output of the login repeated by InicializaServer; nothing else in this
        /// class reads it.
        /// </summary>
        object g_data_out;
        /// <summary>
        /// Error text of the repeated login, used as the COMException message when that login
        /// returns 1.
        /// </summary>
        string g_Txterror;
        /// <summary>
        /// Last values passed to Set_Appserver, reused by InicializaServer to rebuild the channel;
        /// both stay null until Set_Appserver runs.
        /// </summary>
        String g_host;
        String g_port;

        /// <summary>
        /// Appended after the exception type name when a timeout is reported, and in some methods a
        /// communication failure too, for example "System.TimeoutException" followed directly by
        /// this text, or after two spaces in the command methods.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// COM activation needs a public parameterless constructor; com stays null until
        /// Set_Appserver, so an earlier call throws NullReferenceException, which the general catch
        /// blocks report as a COMException naming that type.
        /// </summary>
        public KGnKtabl() { }

        /// <summary>
        /// Reconnects after a communication failure by rebuilding the channel from the stored host
        /// and port and then repeating the login with the stored input. It relies on Set_Appserver
        /// and ProgramLogin having run before; a login that returns 1 raises a COMException with
        /// the returned error text, which ends the caller's retry.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }

        #region IAppServer Members
        /// <summary>
        /// Sends a delta to the named provider. Faults keep only the service message, while other
        /// errors get the type name prefixed with no separator, so an InvalidOperationException
        /// with message "x" becomes "System.InvalidOperationExceptionx".
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                // The service may return null, and a COM variant caller gets DBNull in its place.
                // The same mapping is repeated in the retry branch below.
                var retval = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (retval == null)
                    return DBNull.Value;
                else
                    return retval;
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                // After a dropped connection, the channel is rebuilt and the login repeated before
                // the call is sent a second time. Only one retry is made; a second failure is not
                // caught by the sibling handlers and goes to the COM caller as a raw .NET exception.
                InicializaServer();
                var retval = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (retval == null)
                    return DBNull.Value;
                else
                    return retval;
            }
            catch (System.TimeoutException timeEx)
            {
                // The server may have applied the delta already, so it is not sent again.
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Fetches records from the named provider. Unlike the other provider calls, both
        /// communication failures and timeouts reconnect and send the request once more; a failure
        /// of that second call is not caught by the sibling handlers.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
                CommandText = "";

            // DBNull parameters become an empty string, which the next step wraps as a one-element
            // array.
            if (Params is DBNull)
                Params = "";

            // The contract takes object[]: an array goes through as is and any other value is
            // wrapped, so the string "abc" becomes {"abc"} and DBNull becomes {""}.
            object[] _Params;
            if (Params is object[] && !(Params is DBNull))
                _Params = (object[])Params;
            else
            {
                _Params = new object[1];
                _Params[0] = Params;
            }

            try
            {
                var retval = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _Params, ref OwnerData);
                // After each successful call the caller's Params is set to an empty string; values
                // the service returns through _Params are not copied back.
                Params = "";
                return retval;
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                InicializaServer();
                var retval = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _Params, ref OwnerData);
                Params = "";
                return retval;
            }
            catch (System.TimeoutException timeEx)
            {
                InicializaServer();
                var retval = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _Params, ref OwnerData);
                Params = "";
                return retval;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a data request to the named provider. DBNull becomes {""}; any other value is
        /// cast to object[] before the try, so a non-array value raises InvalidCastException to the
        /// caller without the COMException wrapping.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] data;
            if (!(Data is DBNull))
                data = (object[])Data;
            else
            {
                data = new object[1];
                data[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                // One reconnect and resend; a second communication failure is not caught by the
                // handlers below.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (System.TimeoutException timeEx)
            {
                // Unlike AS_GetRecords, a timeout here is not retried, and the caller gets the
                // inactivity message.
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the provider names from the service; a communication failure reconnects and asks
        /// once more, and a timeout is reported with the inactivity message.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the named provider's parameters, with OwnerData passed by reference both ways;
        /// failures are handled as in AS_GetProviderNames.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Sends a row request of the given RequestType for the named provider; Row goes through
        /// unchanged with no DBNull mapping, and failures are handled as in AS_GetProviderNames.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Runs a command on the named provider. Unlike the other provider calls, a communication
        /// failure is not retried and reaches the caller with only the exception message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.Message);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion
        #region SetBDserver

        /// <summary>
        /// Keeps the two values so that InicializaServer can rebuild the channel after a failure.
        /// Each call aborts the previous channel and replaces it.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_host = valueA;
            g_port = valueB;
            // Abort releases the old channel immediately, whatever its state, before the
            // replacement is built.
            if (com != null)
                ((IClientChannel)com).Abort();
            // The wrapper builds a channel from the two values, and its Channel becomes the proxy
            // that every forwarding method calls; InicializaServer follows this with a login.
            ServiceWrapper<IKGnKtablWCF> myServiceWrapper = new ServiceWrapper<IKGnKtablWCF>(valueA, valueB);
            com = myServiceWrapper.Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Logs in on the current channel and returns the service result, where InicializaServer
        /// treats 1 as failure. The input must be an object[]; the cast runs inside the try, so
        /// another type reaches the general catch and returns as a COMException with only its
        /// message.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] parametrosIn = (object[])p_data_in;
                object[] parametrosOut;
                 int retval = com.ProgramLogin(parametrosIn, out parametrosOut, out p_txtError);
                p_data_out = parametrosOut;                
                 return retval;
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                // Communication failures and timeouts are not thrown here. They return 1 with the
                // message in p_txtError, as a refused login does, so InicializaServer fails too.
                p_data_out = 0;
                p_txtError = commEx.Message;
                 return 1;
            }
            catch (System.TimeoutException timeEx)
            {
                // On these failures p_data_out holds the boxed integer 0 rather than an array.
                p_data_out = 0;
                p_txtError = timeEx.Message;
                return 1;
            }
            catch (Exception ex)
            {
                // Unlike most other methods, no type name is prefixed here.
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }
        #endregion
        #region Comandos
        /// <summary>
        /// Runs the service's generic command. DBNull input becomes {""}, and other input is cast
        /// before the try as in AS_DataRequest; communication failures are not retried and are
        /// reported with the inactivity message, the same as timeouts.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] _pDataIN;

            if (pDataIN is DBNull)
            {
                _pDataIN = new object[1];
                _pDataIN[0] = "";
            }
            else
                _pDataIN = (object[])pDataIN;
            try
            {
                object[] _pDataOUT;
                int retval = com.Generic(_pDataIN, out _pDataOUT);
                pDataOUT = _pDataOUT;
                return retval;
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + this.Message);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's date and time. From here on, only EjecutarSQL retries, and
        /// messages put two spaces between the type name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + "  " + this.Message);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a program code to the service; failures are reported as in BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {                
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + "  " + this.Message);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the program array with three strings and hands the service's array back through
        /// pDataOUT; the cast is inside the try, so a non-array input returns as a COMException
        /// naming System.InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] _pArrPrograma = (object[])pArrPrograma;
                object[] _pDataOUT;

                com.BuscarPathProgramaArreglo(_pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out _pDataOUT);
                pDataOUT = _pDataOUT;
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + "  " + this.Message);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the input array and returns the service's integer result unchanged; non-array
        /// input fails as in BuscarPathProgramaArreglo.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] _pDataIN = (object[])pDataIN;

                return com.GenerarRMT(_pDataIN);
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + "  " + this.Message);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the input array and returns nothing; errors are reported as in
        /// BuscarFechaServidor.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] _pDataIN = (object[])pDataIN;

                com.AsignaEmpresa(_pDataIN);
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + "  " + this.Message);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Runs a statement on the service, returning its result code and passing output and error
        /// text through the out parameters. It is the only command method that reconnects and sends
        /// again after a communication failure.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] _pDataIN = (object[])pDataIN;

                object[] _pDataOUT;
                int retval = com.EjecutarSQL(_pDataIN, out _pDataOUT, out pStError);
                pDataOUT = _pDataOUT;
                return retval;
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (System.ServiceModel.CommunicationException commEx)
            {                
                InicializaServer();
                // The input is cast again because the array from the try block is out of scope
                // here; a failure of this second call escapes the sibling handlers.
                object[] _pDataIN = (object[])pDataIN;

                object[] _pDataOUT;
                int retval = com.EjecutarSQL(_pDataIN, out _pDataOUT, out pStError);
                pDataOUT = _pDataOUT;
                return retval;
            }
            catch (System.TimeoutException timeEx)
            {
                // The server may have run the statement already, so it is not sent again.
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Closes the current channel, but a faulted channel is aborted instead, because Close on a
        /// faulted WCF channel throws. Earlier channels were already aborted by Set_Appserver.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                    return;
                }
                ((IClientChannel)com).Close();
            }
        }
    }


    /// <summary>
    /// COM-visible interface with the connection setup and the custom commands; the AS_ provider
    /// methods of KGnKtabl are not part of it.
    /// </summary>
    [Guid("6A6EE4D2-6982-4715-BFAE-53A936FCC9F2")]
    [ComVisible(true)]
    public interface IKGnKtabl
    {
        /// <summary>
        /// Must be called before ProgramLogin and any command, because it creates the channel they
        /// all use.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
