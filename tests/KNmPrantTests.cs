/*
 * Runs KNmPrant against one Servidor shared by every test through static fields, so providers
 * written by one test stay visible to the others. Every call the server handles is printed to
 * Registro, and Veces counts lines in that log, which lets a test check how many logins a client
 * actually sent. Each test therefore uses its own provider names and login values, so that the
 * counts stay its own. Conectar gives each client a fresh channel to the server's port. Demora and
 * CerrarSesiones change that one shared server, so the tests that use them also restore or
 * reconnect what they need.
 */
namespace KNmPrantBD.Tests
{
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Every test calls KNmPrant as the desktop program does, against the stand-in application server
/// from stubs/AppServer, started in this process on a free loopback port.
/// </summary>
public class KNmPrantTests
{
	/// <summary>
	/// The server writes this log from one thread per session while the tests read it, hence the
	/// synchronized writer.
	/// </summary>
	static readonly StringWriter Registro = new StringWriter();
	/// <summary>
	/// Port 0 makes the listener take a free port; Conectar reads the real one back through Puerto.
	/// </summary>
	static readonly AppServer.Servidor Servidor = new AppServer.Servidor(0, TextWriter.Synchronized(Registro));
	/// <summary>
	/// Targets for the out and ref arguments; xUnit creates a new instance for each test.
	/// </summary>
	object dueno = null, salida;
	string error;
	int cantidad;

	/// <summary>
	/// With no login data the session is never started, so the server faults every call but
	/// ProgramLogin.
	/// </summary>
	static KNmPrant Conectar(object[] login = null)
	{
		KNmPrant cliente = new KNmPrant();
		cliente.Set_Appserver("127.0.0.1", Servidor.Puerto.ToString());
		object salida;
		string error;
		if (login != null)
			Assert.Equal(0, cliente.ProgramLogin(login, out salida, out error));
		return cliente;
	}

	/// <summary>
	/// The log grows across all tests, so this counts every match since the process started.
	/// Regex.Escape makes braces and commas match literally, as in "ProgramLogin
	/// pDataIN={reconexion,5}".
	/// </summary>
	static int Veces(string texto)
	{
		return Regex.Matches(Registro.ToString(), Regex.Escape(texto)).Count;
	}

	[Fact]
	public void ProgramLogin_DevuelveLaSalidaDelServidor_OSuError()
	{
		// Each login uses its own client. An empty first value gets 1 and the server's error text,
		// as Sesion.ProgramLogin returns them.
		Assert.Equal(0, Conectar().ProgramLogin(new object[] { "ana", 7 }, out salida, out error));
		Assert.Equal(new object[] { "ana", 7 }, salida);
		Assert.Equal(1, Conectar().ProgramLogin(new object[] { "" }, out salida, out error));
		Assert.Equal("Usuario no válido", error);
	}

	[Fact]
	public void AS_ApplyUpdates_YAS_GetRecords_DevuelvenLosRegistrosEnOrden()
	{
		KNmPrant cliente = Conectar(new object[] { "ana" });
		// The stub returns null here, and the test expects the caller to receive DBNull.Value
		// instead.
		Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("Registros", new object[] { 1, "Ana" }, 0, out cantidad, ref dueno));
		Assert.Equal(0, cantidad);
		cliente.AS_ApplyUpdates("Registros", new object[] { 2, "Luis" }, 0, out cantidad, ref dueno);
		object parametros = DBNull.Value;
		// A Count of -1 returns every record in the order written; a Count of 1 returns only the
		// first.
		Assert.Equal(new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, cliente.AS_GetRecords("Registros", -1, out cantidad, 0, null, ref parametros, ref dueno));
		Assert.Equal(2, cantidad);
		Assert.Equal(new object[] { new object[] { 1, "Ana" } }, cliente.AS_GetRecords("Registros", 1, out cantidad, 0, null, ref parametros, ref dueno));
		Assert.Equal(1, cantidad);
	}

	[Fact]
	public void AS_GetProviderNames_ListaLosProveedoresEscritos()
	{
		KNmPrant cliente = Conectar(new object[] { "ana" });
		cliente.AS_ApplyUpdates("Nombres", 1, 0, out cantidad, ref dueno);
		// Contains rather than equality, because other tests' providers are in the same shared
		// dictionary.
		Assert.Contains("Nombres", (object[])cliente.AS_GetProviderNames());
	}

	[Fact]
	public void AS_GetParams_DevuelveLosUltimosParams_DeAS_GetRecordsOAS_Execute()
	{
		KNmPrant cliente = Conectar(new object[] { "ana" });
		cliente.AS_ApplyUpdates("Parametros", 1, 0, out cantidad, ref dueno);
		object parametros = new object[] { "a", 1 };
		// The server keeps the Params of the latest AS_GetRecords or AS_Execute for each provider,
		// and AS_GetParams returns them.
		cliente.AS_GetRecords("Parametros", -1, out cantidad, 0, "", ref parametros, ref dueno);
		Assert.Equal(new object[] { "a", 1 }, cliente.AS_GetParams("Parametros", ref dueno));
		parametros = new object[] { "b" };
		cliente.AS_Execute("Parametros", "", ref parametros, ref dueno);
		Assert.Equal(new object[] { "b" }, cliente.AS_GetParams("Parametros", ref dueno));
	}

	[Fact]
	public void AS_DataRequest_YAS_RowRequest_DevuelvenSusValores()
	{
		KNmPrant cliente = Conectar(new object[] { "ana" });
		// The stub echoes Data and Row unchanged.
		Assert.Equal(new object[] { 1, "x" }, cliente.AS_DataRequest("Datos", new object[] { 1, "x" }));
		Assert.Equal("fila", cliente.AS_RowRequest("Datos", "fila", 0, ref dueno));
	}

	[Fact]
	public void Utilidades_DevuelvenLoQueCalculaElServidor()
	{
		KNmPrant cliente = Conectar(new object[] { "ana" });
		// The stub returns the array length and echoes the array.
		Assert.Equal(2, cliente.Generic(new object[] { "a", "b" }, out salida));
		Assert.Equal(new object[] { "a", "b" }, salida);
		Assert.Equal(3, cliente.GenerarRMT(new object[] { 1, 2, 3 }));
		// The stub appends ".exe" to each program name.
		cliente.BuscarPathProgramaArreglo(new object[] { "NOM01", "NOM02" }, "", "A", "ana", out salida);
		Assert.Equal(new object[] { "NOM01.exe", "NOM02.exe" }, salida);
		Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
		Assert.Equal(new object[] { "SELECT 1" }, salida);
		Assert.Equal("", error);
		// An empty first element gives 1 and "Sentencia vacía".
		Assert.Equal(1, cliente.EjecutarSQL(new object[] { "" }, out salida, out error));
		Assert.Equal("Sentencia vacía", error);
	}

	[Fact]
	public void BuscarFechaServidor_DaLaHoraDelServidor()
	{
		// The server runs in this process and returns DateTime.Now, so a one-minute margin either
		// side is enough.
		Assert.InRange(Conectar(new object[] { "ana" }).BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
	}

	[Fact]
	public void ActualizarSalidas_YAsignaEmpresa_LleganAlServidor()
	{
		KNmPrant cliente = Conectar(new object[] { "ana" });
		cliente.ActualizarSalidas("NOM77");
		cliente.AsignaEmpresa(new object[] { "E77", 3 });
		// Both calls return nothing and the stub does nothing with them, so the log line is the
		// only evidence they arrived. The count of 1 holds only while NOM77 and E77 appear in no
		// other test.
		Assert.Equal(1, Veces("ActualizarSalidas pStCodProg=NOM77"));
		Assert.Equal(1, Veces("AsignaEmpresa pDataIN={E77,3}"));
	}

	[Fact]
	public void Dispose_CierraElCanal_YSinSet_AppserverNoHaceNada()
	{
		KNmPrant cliente = Conectar(new object[] { "ana" });
		cliente.Dispose();
		// After Dispose, any call is expected to fail as a COMException; a client that never
		// called Set_Appserver must still dispose without throwing.
		Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
		new KNmPrant().Dispose();
	}

	[Fact]
	public void FallaDelServidor_EsCOMExceptionConSuMensaje_SinReconectar()
	{
		KNmPrant cliente = Conectar(new object[] { "sinreconexion" });
		object parametros = "";
		// A fault raised by the server must reach the caller as a COMException carrying the same
		// message.
		Assert.Equal("Proveedor desconocido: NoExiste", Assert.Throws<COMException>(() => cliente.AS_GetRecords("NoExiste", -1, out cantidad, 0, "", ref parametros, ref dueno)).Message);
		// Exactly one login with this unique value shows that the fault did not make the client
		// log in again.
		Assert.Equal(1, Veces("ProgramLogin pDataIN={sinreconexion}"));
		// A client that never logged in gets the server's "Sesión no iniciada" fault.
		Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => Conectar().GenerarRMT(new object[0])).Message);
	}

	[Fact]
	public void SesionesCaidas_ReintentanConElUltimoLogin_OInformanSegunLaLlamada()
	{
		KNmPrant cliente = Conectar(new object[] { "reconexion", 5 });
		cliente.AS_ApplyUpdates("Caida", "r1", 0, out cantidad, ref dueno);
		object parametros = "";
		// Closing the TCP sessions drops the server-side Sesion, so its Iniciada flag is lost. The
		// record "r1" survives because providers belong to the Servidor.
		Servidor.CerrarSesiones();
		Assert.Equal(new object[] { "r1" }, cliente.AS_GetRecords("Caida", -1, out cantidad, 0, "", ref parametros, ref dueno));
		// The test expects AS_GetRecords to succeed after a second login that repeats the last
		// login data.
		Assert.Equal(2, Veces("ProgramLogin pDataIN={reconexion,5}"));
		Servidor.CerrarSesiones();
		Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT 2" }, out salida, out error));
		Assert.Equal(new object[] { "SELECT 2" }, salida);
		// EjecutarSQL is also expected to succeed after a third login.
		Assert.Equal(3, Veces("ProgramLogin pDataIN={reconexion,5}"));
		Servidor.CerrarSesiones();
		// After the third drop, AS_Execute must fail without the inactivity text, while Generic
		// and BuscarFechaServidor fail with it. The count still being 3 shows that none of these
		// three calls logged in again.
		Assert.DoesNotContain("inactividad", Assert.Throws<COMException>(() => cliente.AS_Execute("Caida", "", ref parametros, ref dueno)).Message);
		Assert.Contains("El tiempo de inactividad ha sido superado", Assert.Throws<COMException>(() => cliente.Generic(new object[] { 1 }, out salida)).Message);
		Assert.Contains("El tiempo de inactividad ha sido superado", Assert.Throws<COMException>(() => cliente.BuscarFechaServidor()).Message);
		Assert.Equal(3, Veces("ProgramLogin pDataIN={reconexion,5}"));
	}

	[Fact]
	public void TiempoVencido_EnEscrituras_InformaSinReenviarlas()
	{
		// Builds a logged-in client whose private channel, reached through the field "com", gives
		// up after one second. With Demora at 2000 ms every answer arrives late.
		Func<KNmPrant> lento = () =>
		{
			KNmPrant cliente = Conectar(new object[] { "demora" });
			((System.ServiceModel.IContextChannel)typeof(KNmPrant).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cliente)).OperationTimeout = TimeSpan.FromSeconds(1);
			return cliente;
		};
		KNmPrant escritor = lento(), consultor = lento();
		Servidor.Demora = 2000;
		try
		{
			// Both the write and EjecutarSQL are expected to fail with the inactivity message.
			Assert.Contains("El tiempo de inactividad ha sido superado", Assert.Throws<COMException>(() => escritor.AS_ApplyUpdates("Demora", "d1", 0, out cantidad, ref dueno)).Message);
			Assert.Contains("El tiempo de inactividad ha sido superado", Assert.Throws<COMException>(() => consultor.EjecutarSQL(new object[] { "UPDATE t" }, out salida, out error)).Message);
		}
		finally
		{
			// Reset in finally so that a failed assertion does not leave the shared server slow
			// for later tests.
			Servidor.Demora = 0;
		}
		// Two logins, one for each client: neither timed-out call caused a new login.
		Assert.Equal(2, Veces("ProgramLogin pDataIN={demora}"));
		object parametros = "";
		// The server ran the write before its delay, so "d1" is stored. Finding exactly one copy
		// shows the write was not sent again.
		Assert.Equal(new object[] { "d1" }, Conectar(new object[] { "ana" }).AS_GetRecords("Demora", -1, out cantidad, 0, "", ref parametros, ref dueno));
	}

	[Fact]
	public void Argumentos_SeFormanComoLosEnviaElPrograma()
	{
		KNmPrant cliente = Conectar(new object[] { "ana" });
		cliente.AS_ApplyUpdates("Forma", 1, 0, out cantidad, ref dueno);
		object parametros = DBNull.Value;
		// DBNull.Value as Params is expected to reach the server as {""}, and the caller's
		// variable to come back as "". Likewise a scalar 5 arrives as {5}.
		cliente.AS_GetRecords("Forma", -1, out cantidad, 0, null, ref parametros, ref dueno);
		Assert.Equal(new object[] { "" }, cliente.AS_GetParams("Forma", ref dueno));
		Assert.Equal("", parametros);
		parametros = 5;
		cliente.AS_GetRecords("Forma", -1, out cantidad, 0, null, ref parametros, ref dueno);
		Assert.Equal(new object[] { 5 }, cliente.AS_GetParams("Forma", ref dueno));
		Assert.Equal(new object[] { "" }, cliente.AS_DataRequest("Forma", DBNull.Value));
		// A string where AS_DataRequest expects an array must throw InvalidCastException on the
		// client, with the exact type and not COMException. In BuscarPathProgramaArreglo the same
		// cast failure is expected as a COMException naming it.
		Assert.Throws<InvalidCastException>(() => cliente.AS_DataRequest("Forma", "x"));
		Assert.Equal(1, cliente.Generic(DBNull.Value, out salida));
		Assert.Equal(new object[] { "" }, salida);
		Assert.Contains("InvalidCastException", Assert.Throws<COMException>(() => cliente.BuscarPathProgramaArreglo("x", "", "", "", out salida)).Message);
	}
}
}
