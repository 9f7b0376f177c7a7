/*
 * Exposes a COM-creatable object that forwards each call to a WCF channel of type
 * ServiceReference.IKNmPrantWCF, covering both the Midas.IAppServer provider calls and the utility
 * calls of IKNmPrant. Set_Appserver must run first, to build the channel and record the server and
 * port. ProgramLogin then records the login payload. With those stored values, InicializaServer
 * can rebuild the channel and log in again after a CommunicationException, after which several
 * methods retry their call once. Most failures reach the COM caller as a COMException, and Dispose
 * closes or aborts the channel.
 */
namespace KNmPrantBD
{
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
	
/// <summary>
/// AutoDual exposes the class's public members as a dual COM interface. The ProgId is the name COM
/// clients use to create the object, and the fixed GUID keeps its class identity stable across
/// registrations.
/// </summary>
[ComVisibleAttribute(true)]
[GuidAttribute("2C5424F8-483E-43E6-92CF-21825B2526FB")]
[ClassInterface(ClassInterfaceType.AutoDual)]
[ProgId("KNmPrantBD.KNmPrant")]
public class KNmPrant : KNmPrantBD.IKNmPrant,Midas.IAppServer, IDisposable
{
	/// <summary>
	/// Channel created by Set_Appserver. It stays null until then, so any call made earlier fails
	/// on it and is reported as a COMException through the generic Exception handler.
	/// </summary>
	private ServiceReference.IKNmPrantWCF com;
	/// <summary>
	/// g_data_in keeps the last payload passed to ProgramLogin so InicializaServer can replay the
	/// login. g_data_out receives the output of that replayed login.
	/// </summary>
	private object g_data_in, g_data_out;
	private string g_Txterror;
	/// <summary>
	/// Server and port from the last Set_Appserver call, reused whenever the channel is rebuilt.
	/// </summary>
	private string g_servidor, g_puerto;

	/// <summary>
	/// Inactivity text placed after the exception type name when a timeout is reported; for some
	/// methods, a communication failure is reported the same way.
	/// </summary>
	string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
	
	/// <summary>
	/// COM activation through the ProgId needs this public parameterless constructor. The object
	/// can do nothing useful until Set_Appserver has been called.
	/// </summary>
	public KNmPrant()
	{
	}

	/// <summary>
	/// Reconnects by rebuilding the channel from the stored server and port and replaying
	/// ProgramLogin with the stored payload. A login result of 1 raises a COMException carrying the
	/// server's error text. Any other result lets the caller go on to its retry, including the 0
	/// that ProgramLogin returns on its own communication or timeout failure.
	/// </summary>
	void InicializaServer()
	{
		Set_Appserver(g_servidor, g_puerto);
		if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
			throw new System.Runtime.InteropServices.COMException(g_Txterror);
	}

	public void Set_Appserver(string pStServidor, string pStPuerto)
	{
		g_servidor = pStServidor;
		g_puerto = pStPuerto;
	
		// The endpoint values are stored before the channel is built, so InicializaServer can
		// rebuild the channel with the same arguments. The channel it replaces is aborted first.
		if (com != null)
			((System.ServiceModel.IClientChannel)com).Abort();
		// Each call replaces the channel, so calling Set_Appserver again moves every later call to
		// the new server without logging in again. Only InicializaServer pairs a rebuild with a
		// login.
		com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmPrantWCF>(pStServidor,pStPuerto).Channel;
	}

	public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, [System.Runtime.InteropServices.InAttribute] 
		[System.Runtime.InteropServices.ComAliasName("KNmPrantBD.Variant")] 
		ref object OwnerData)
	{
		object resultado;
		try
		{
			resultado= com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
			// A null result becomes DBNull.Value, which COM interop marshals as a VT_NULL variant
			// instead of VT_EMPTY.
			if (resultado == null)
				return System.DBNull.Value;
			return resultado;
		}
		catch (System.ServiceModel.FaultException e)
		{
			// FaultException derives from CommunicationException, so it must be caught first. A
			// fault reported by the service becomes a COMException with its message and never
			// triggers a reconnect.
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException)
		{
			// Reconnect and retry once. The retry runs inside the catch block, so if it fails
			// again, its exception is not caught by the handlers below and reaches the caller
			// unwrapped.
			InicializaServer();
			resultado = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
			if (resultado == null)
				return System.DBNull.Value;
			return resultado;
		}
		catch (System.TimeoutException e)
		{
			// A timeout is not retried: the server may already have applied the delta.
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message );
		}
		catch (Exception e)
		{
			// Any other exception is reported as its full type name followed directly by its
			// message, with no separator.
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
		}

	}
	
	public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, 
		[System.Runtime.InteropServices.InAttribute] [System.Runtime.InteropServices.ComAliasNameAttribute("KNmPrantBD.Variant")] string CommandText, 
		[System.Runtime.InteropServices.InAttribute] [System.Runtime.InteropServices.ComAliasNameAttribute("KNmPrantBD.Variant")] 
		ref object Params, [System.Runtime.InteropServices.InAttribute] 
		[System.Runtime.InteropServices.ComAliasNameAttribute("KNmPrantBD.Variant")] ref object OwnerData)
	{
		object[] arrParams;
		// The service always receives a non-null command text and an object array. A DBNull Params
		// becomes "" and, like any other non-array value, is wrapped in a one-element array:
		// DBNull gives [""], 7 gives [7], and an object[] passes through unchanged.
		if (CommandText == null)
			CommandText = "";
		if (Params is System.DBNull)
			Params = "";
		if (Params is Object[])
			arrParams = (Object[])Params;
		else
		{
			arrParams = new Object[1];
			arrParams[0] = Params;
		}

		object resultado;
		try
		{
			resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
			// Params is reset to "" after the call. Any values the service writes back into
			// arrParams are not copied back to the caller.
			Params = "";
			return resultado;
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException)
		{
			InicializaServer();
			resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData); 
			Params = "";
			return resultado;
		}
		catch (System.TimeoutException)
		{
				// Unlike the other Midas calls, a timeout here also leads to a reconnect and one
				// retry with the same arguments as the first attempt.
				InicializaServer();
				resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData); 
				Params = "";
				return resultado;
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
		}
	}
	
	public object AS_DataRequest(string ProviderName, 
		[System.Runtime.InteropServices.InAttribute][System.Runtime.InteropServices.ComAliasName("KNmPrantBD.Variant")] object Data)
	{
	    object[] arrData;
	    // Any Data that is not DBNull is cast to object[] before the try block. A value of another
	    // type therefore raises InvalidCastException straight to the caller, while a null Data
	    // passes the test and is forwarded as a null array; DBNull becomes [""].
	    if (!(Data is System.DBNull))
            arrData = (Object[])Data;
	    else
	    {
            arrData = new Object[1];
            arrData[0] = "";
	    }
        try
		{
			return com.AS_DataRequest(ProviderName, arrData);
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException)
		{
			InicializaServer();
			return com.AS_DataRequest(ProviderName, arrData); 
		}
		catch (System.TimeoutException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
		}
	}
	
	/// <summary>
	/// Follows the same reconnect-and-retry-once pattern as AS_DataRequest, with no arguments to
	/// prepare.
	/// </summary>
	public object AS_GetProviderNames()
	{
		try
		{
			return com.AS_GetProviderNames();
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException)
		{
			InicializaServer();
			return com.AS_GetProviderNames(); 
	    }
		catch (System.TimeoutException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
		}
	}
	
	public object AS_GetParams(string ProviderName, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.ComAliasName("KNmPrantBD.Variant")] ref object OwnerData)
	{
		try
		{
			// OwnerData goes by reference to the service call, so the value written back there is
			// returned to the COM caller.
			return com.AS_GetParams(ProviderName, ref OwnerData);
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException)
		{
				InicializaServer();
				return com.AS_GetParams(ProviderName, ref OwnerData);
		}
		catch (System.TimeoutException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
		}
	}
	
	public object AS_RowRequest(string ProviderName, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.ComAliasName("KNmPrantBD.Variant")] object Row, int RequestType, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.ComAliasName("KNmPrantBD.Variant")] ref object OwnerData)
	{
		try
		{
			// Row is forwarded as given, with none of the DBNull or array conversion applied to
			// Data and Params in the other provider calls.
			return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData); 
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException)
		{
				InicializaServer();
				return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData); 
		}
		catch (System.TimeoutException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
		}
	}
	
	/// <summary>
	/// This is the only provider call with no reconnect: a communication failure is rethrown as a
	/// COMException carrying just its message.
	/// </summary>
	public void AS_Execute(string ProviderName, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.ComAliasName("KNmPrantBD.Variant")] string CommandText, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.ComAliasName("KNmPrantBD.Variant")] ref object Params, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.ComAliasName("KNmPrantBD.Variant")] ref object OwnerData)
	{

		try
		{
			 com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData); 
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.TimeoutException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
		}
	}
	
	public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
	{
		try
		{
			// The payload is stored before the cast and the service call, so even a login that
			// then fails sets what InicializaServer will replay.
			g_data_in = p_data_in;
			object[] arrData = (Object[])p_data_in;
			Object[] arrOut;
			// The service's result is passed back unchanged, and InicializaServer treats 1 as a
			// failed login.
			int regreso  = com.ProgramLogin(arrData, out arrOut, out p_txtError);
			p_data_out = arrOut;
		    return regreso;
		}
		catch (System.ServiceModel.FaultException e)
		{
		    throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException e)
		{
            // Communication failures and timeouts do not throw. The caller gets 0, a boxed 0 as
            // output data and the exception message as error text, so a 0 result alone does not
            // show that the login reached the server.
            p_data_out = 0;
            p_txtError = e.Message;
            return 0;
		}
        catch (System.TimeoutException e)
        {
		    p_data_out = 0;
            p_txtError = e.Message;
            return 0;
		}	    
		catch (Exception e)
		{
			// Other failures, including a payload that is not an object array, surface as a
			// COMException carrying only the message.
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		
	}
	 
	public int Generic(object pDataIN, out object pDataOUT)
	{
		Object[] arrDatos;
		// DBNull input becomes [""] so the service always receives an array. The cast of any other
		// value runs outside the try, so a non-array input raises InvalidCastException unwrapped.
		if (pDataIN is System.DBNull)
		{
			arrDatos = new object[1];
			arrDatos[0] = "";
		}
		else
			arrDatos = (Object[])pDataIN;
		try
		{
			Object[] arrDatosOut;
			int regreso = com.Generic(arrDatos, out arrDatosOut);
			pDataOUT = arrDatosOut;
			return regreso;
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException e)
		{
			// Generic does not reconnect. A communication failure is reported like a timeout, with
			// the inactivity text.
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message );
		}
		catch (System.TimeoutException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
		}
	}
	
	/// <summary>
	/// From here through AsignaEmpresa, failures are never retried, and each message puts two
	/// spaces between the exception type name and the text.
	/// </summary>
	public DateTime BuscarFechaServidor()
	{
		try
		{
			return com.BuscarFechaServidor();
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message );
		}
		catch (System.TimeoutException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
		}
	}
	
	public void ActualizarSalidas(string pStCodProg)
	{
		try
		{
			com.ActualizarSalidas(pStCodProg);
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message );
		}
		catch (System.TimeoutException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
		}
	}
	
	public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
	{
		try
		{
			// The cast is inside the try, so a non-array program argument surfaces as a
			// COMException naming InvalidCastException.
			Object[] arrDatos = (Object[])pArrPrograma;
			Object[] arrDatosOut;
			com.BuscarPathProgramaArreglo(arrDatos, pStParams, pStTipUsua, pStCodUsua, out arrDatosOut);
			pDataOUT = arrDatosOut;
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message );
		}
		catch (System.TimeoutException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
		}	
	}
	
	public int GenerarRMT(object pDataIN )
	{
		try
		{
			// GenerarRMT takes the same route: a non-array input is reported through the generic
			// handler, and the service's integer result is returned as is.
			object[] arrDatos = (Object[])pDataIN;
			return com.GenerarRMT(arrDatos);
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message );
		}
		catch (System.TimeoutException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
		}	
	}
	
	public void AsignaEmpresa(object  pDataIN )
	{
		try
		{
			object[] arrDatos = (Object[])pDataIN;
			com.AsignaEmpresa(arrDatos);
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message );
		}
		catch (System.TimeoutException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
		}	
	}
	/// <summary>
	/// The only utility call that reconnects and retries once, on communication errors. A timeout
	/// reports the inactivity message.
	/// </summary>
	public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
	{
		object[] arrDatos, arrDatosOut;
		int regreso;
		try
		{
			arrDatos = (Object[])pDataIN;
			regreso = com.EjecutarSQL(arrDatos, out arrDatosOut, out pStError);
			pDataOUT = arrDatosOut;
			return regreso;
		}
		catch (System.ServiceModel.FaultException e)
		{
			throw new System.Runtime.InteropServices.COMException(e.Message);
		}
		catch (System.ServiceModel.CommunicationException)
		{
				InicializaServer();
				// The retry casts pDataIN again instead of reusing arrDatos. A variable assigned
				// inside a try block is not definitely assigned in its catch block, so the
				// compiler would reject reading arrDatos here.
				regreso = com.EjecutarSQL((Object[])pDataIN, out arrDatosOut, out pStError);
				pDataOUT = arrDatosOut;
				return regreso;
		}
		catch (System.TimeoutException e)
		{
			// A timeout is not retried: the server may already have run the statement.
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message );
		}
		catch (Exception e)
		{
			throw new System.Runtime.InteropServices.COMException(e.GetType().FullName  + "  " + e.Message);
		}		
	}

    void OnChannelFaulted(Object sender, System.EventArgs e) 
    { 
    }

    /// <summary>
    /// Closing a faulted channel throws, so a faulted channel is aborted and a channel in any other
    /// state is closed. When Set_Appserver was never called, there is no channel and nothing
    /// happens.
    /// </summary>
    public void Dispose() 
    {
        if (com != null)
            if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
            {
                ((System.ServiceModel.IClientChannel)com).Abort();
        	}
	        else
                ((System.ServiceModel.IClientChannel)com).Close();		
    }	
}
}
