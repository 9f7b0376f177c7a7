// Stand-in for the application server: one instance a session, answering each call of the
// contract from its input. The providers' data is the server's, shared by its sessions.
namespace AppServer
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

class Proveedor
{
	public List<object> Registros = new List<object>();
	public object Params;
}

class Sesion : KNmPrantBD.ServiceReference.IKNmPrantWCF
{
	readonly Dictionary<string, Proveedor> proveedores;
	public bool Iniciada;

	public Sesion(Dictionary<string, Proveedor> proveedores)
	{
		this.proveedores = proveedores;
	}

	Proveedor Buscar(string ProviderName)
	{
		Proveedor proveedor;
		if (!proveedores.TryGetValue(ProviderName, out proveedor))
			throw new FaultException("Proveedor desconocido: " + ProviderName);
		return proveedor;
	}

	public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
	{
		pDataOUT = null;
		pStError = "";
		if (string.IsNullOrEmpty(Convert.ToString(pDataIN?.FirstOrDefault())))
		{
			pStError = "Usuario no válido";
			return 1;
		}
		pDataOUT = pDataIN;
		Iniciada = true;
		return 0;
	}

	public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
	{
		if (!proveedores.ContainsKey(ProviderName))
			proveedores[ProviderName] = new Proveedor();
		proveedores[ProviderName].Registros.Add(Delta);
		ErrorCount = 0;
		return null;
	}

	public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
	{
		Proveedor proveedor = Buscar(ProviderName);
		proveedor.Params = Params;
		object[] registros = (Count < 0 ? proveedor.Registros : proveedor.Registros.Take(Count)).ToArray();
		RecsOut = registros.Length;
		return registros;
	}

	public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
	{
		Buscar(ProviderName).Params = Params;
	}

	public object AS_GetParams(string ProviderName, ref object OwnerData)
	{
		return Buscar(ProviderName).Params;
	}

	public object AS_GetProviderNames()
	{
		return proveedores.Keys.ToArray<object>();
	}

	public object AS_DataRequest(string ProviderName, object[] Data)
	{
		return Data;
	}

	public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
	{
		return Row;
	}

	public int Generic(object[] pDataIN, out object[] pDataOUT)
	{
		pDataOUT = pDataIN;
		return pDataIN.Length;
	}

	public int GenerarRMT(object[] pDataIN)
	{
		return pDataIN.Length;
	}

	public DateTime BuscarFechaServidor()
	{
		return DateTime.Now;
	}

	public void ActualizarSalidas(string pStCodProg)
	{
	}

	public void AsignaEmpresa(object[] pDataIN)
	{
	}

	public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
	{
		pDataOUT = pArrPrograma.Select(programa => (object)(programa + ".exe")).ToArray();
	}

	public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
	{
		pDataOUT = pDataIN;
		pStError = "";
		if (!string.IsNullOrEmpty(Convert.ToString(pDataIN?.FirstOrDefault())))
			return 0;
		pStError = "Sentencia vacía";
		return 1;
	}
}
}
