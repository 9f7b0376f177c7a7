// Does the part of the desktop program that calls KNmPrant through COM: connects to the
// application server, logs in, writes two records to one provider, reads them back and asks the
// server's date. Arguments: host port user.
namespace Example
{
using System;

class Program
{
	static void Main(string[] args)
	{
		using (KNmPrantBD.KNmPrant cliente = new KNmPrantBD.KNmPrant())
		{
			cliente.Set_Appserver(args[0], args[1]);
			object salida;
			string error;
			int login = cliente.ProgramLogin(new object[] { args[2] }, out salida, out error);
			Console.WriteLine("ProgramLogin: " + login + " " + error);
			if (login != 0)
				return;
			int errores;
			object dueno = null;
			cliente.AS_ApplyUpdates("Empleados", new object[] { 1, "Ana" }, 0, out errores, ref dueno);
			cliente.AS_ApplyUpdates("Empleados", new object[] { 2, "Luis" }, 0, out errores, ref dueno);
			int cantidad;
			object parametros = DBNull.Value;
			object[] registros = (object[])cliente.AS_GetRecords("Empleados", -1, out cantidad, 0, "", ref parametros, ref dueno);
			Console.WriteLine("AS_GetRecords: " + cantidad + " registros");
			foreach (object[] registro in registros)
				Console.WriteLine("  " + string.Join(", ", registro));
			Console.WriteLine("BuscarFechaServidor: " + cliente.BuscarFechaServidor());
		}
	}
}
}
