/*
 * Declares the COM-visible interface that KNmPrant implements, listing the calls other than the
 * Midas ones that a COM client can make on it.
 */
namespace KNmPrantBD
{
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The fixed GUID identifies this interface to COM clients, so member order and signatures must
/// stay as registered clients expect them.
/// </summary>
[ComVisibleAttribute(true)]
[GuidAttribute("9F846357-3F28-452A-893F-EF79B3970037")]
public interface IKNmPrant
{
	void  Set_Appserver(string pStServidor, string pStPuerto);	
	int  ProgramLogin (object p_data_in, out object p_data_out, out string p_txtError);
	int  Generic (object pDataIN, out object pDataOUT );
	DateTime  BuscarFechaServidor ();
	void  ActualizarSalidas (string pStCodProg);
	void  BuscarPathProgramaArreglo (object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
	int  GenerarRMT (object pDataIN);
	void  AsignaEmpresa (object pDataIN);
	int  EjecutarSQL (object pDataIN, out object pDataOUT, out string pStError);
}
}
