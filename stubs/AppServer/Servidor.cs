// Stand-in for the application server, which can't be had here: a small net.tcp host on
// 127.0.0.1 that serves the contract ServiceReference.IKNmPrantWCF (.NET Message Framing, duplex
// session, no security, binary session encoding) and answers each call through Sesion.
namespace AppServer
{
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;

public class Servidor
{
	static readonly Type Contrato = typeof(KNmPrantBD.ServiceReference.IKNmPrantWCF);
	static readonly string Ns = Contrato.GetCustomAttribute<ServiceContractAttribute>().Namespace;
	readonly Dictionary<string, Proveedor> proveedores = new Dictionary<string, Proveedor>();
	readonly List<TcpClient> sesiones = new List<TcpClient>();
	readonly TcpListener oyente;
	readonly TextWriter salida;

	/// <summary>
	/// Milliseconds each answer waits after its call has run, as a slow server does.
	/// </summary>
	public int Demora;

	public int Puerto { get { return ((IPEndPoint)oyente.LocalEndpoint).Port; } }

	public static void Main(string[] args)
	{
		Servidor servidor = new Servidor(int.Parse(args[0]), Console.Out);
		Console.WriteLine("Servidor de aplicaciones (sustituto) en 127.0.0.1:" + servidor.Puerto);
		Thread.Sleep(Timeout.Infinite);
	}

	/// <summary>
	/// Listens on 127.0.0.1 at the port (0 takes a free one) and prints every call to salida.
	/// </summary>
	public Servidor(int puerto, TextWriter salida)
	{
		this.salida = salida;
		oyente = new TcpListener(IPAddress.Loopback, puerto);
		oyente.Start();
		new Thread(Aceptar) { IsBackground = true }.Start();
	}

	/// <summary>
	/// Drops every open session at once, as a restart of the server does.
	/// </summary>
	public void CerrarSesiones()
	{
		lock (sesiones)
		{
			foreach (TcpClient cliente in sesiones)
				cliente.Close();
			sesiones.Clear();
		}
	}

	void Aceptar()
	{
		while (true)
		{
			TcpClient cliente = oyente.AcceptTcpClient();
			cliente.NoDelay = true;
			lock (sesiones)
				sesiones.Add(cliente);
			new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
		}
	}

	void Atender(TcpClient cliente)
	{
		Sesion sesion = new Sesion(proveedores);
		MessageEncoder codificador = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
		BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
		try
		{
			Stream red = cliente.GetStream();
			// Preamble: version (2 bytes), mode (1), via (sized), known encoding (1), then its end,
			// which is answered with 0x0B.
			int tipo;
			// The version, mode, via and encoding records are read and dropped, so this stub
			// accepts any of them; a WCF net.tcp listener checks them and answers one it does not
			// serve, such as an unknown via, with a fault record instead of 0x0B.
			while ((tipo = red.ReadByte()) != 0x0C)
				if (tipo == 0x00)
					Leer(red, 2);
				else if (tipo == 0x01 || tipo == 0x03)
					Leer(red, 1);
				else if (tipo == 0x02)
					Leer(red, LeerTamano(red));
				else
					throw new InvalidDataException("Registro no esperado: " + tipo);
			red.WriteByte(0x0B);
			// Sized envelopes (0x06) until the end record (0x07), which is answered with 0x07.
			while ((tipo = red.ReadByte()) == 0x06)
			{
				Message pedido = codificador.ReadMessage(new ArraySegment<byte>(Leer(red, LeerTamano(red))), buffers);
				ArraySegment<byte> respuesta = codificador.WriteMessage(Responder(sesion, pedido), int.MaxValue, buffers);
				Thread.Sleep(Demora);
				MemoryStream registro = new MemoryStream();
				registro.WriteByte(0x06);
				int tamano = respuesta.Count;
				for (; tamano >= 0x80; tamano >>= 7)
					registro.WriteByte((byte)(tamano & 0x7F | 0x80));
				registro.WriteByte((byte)tamano);
				registro.Write(respuesta.Array, respuesta.Offset, respuesta.Count);
				red.Write(registro.GetBuffer(), 0, (int)registro.Length);
			}
			if (tipo == 0x07)
				red.WriteByte(0x07);
		}
		catch (Exception e)
		{
			salida.WriteLine("Sesión terminada: " + e.Message);
		}
		finally
		{
			cliente.Close();
		}
	}

	static byte[] Leer(Stream red, int cantidad)
	{
		byte[] datos = new byte[cantidad];
		red.ReadExactly(datos, 0, cantidad);
		return datos;
	}

	// Sizes are 7-bit variable-length integers, low bits first.
	static int LeerTamano(Stream red)
	{
		int tamano = 0;
		for (int corrimiento = 0; ; corrimiento += 7)
		{
			int octeto = red.ReadByte();
			if (octeto < 0)
				throw new EndOfStreamException();
			tamano |= (octeto & 0x7F) << corrimiento;
			if (octeto < 0x80)
				return tamano;
		}
	}

	static DataContractSerializer Serializador(Type tipo, string nombre)
	{
		return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Ns, new[] { typeof(object[]) });
	}

	Message Responder(Sesion sesion, Message pedido)
	{
		MethodInfo operacion = Contrato.GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == pedido.Headers.Action);
		string accion = operacion.GetCustomAttribute<OperationContractAttribute>().ReplyAction;
		ParameterInfo[] parametros = operacion.GetParameters();
		object[] argumentos = new object[parametros.Length];
		List<string> recibidos = new List<string>();
		XmlDictionaryReader lector = pedido.GetReaderAtBodyContents();
		lector.ReadStartElement(operacion.Name, Ns);
		while (lector.IsStartElement())
		{
			ParameterInfo parametro = parametros.First(p => p.Name == lector.LocalName);
			argumentos[parametro.Position] = Serializador(parametro.ParameterType, parametro.Name).ReadObject(lector);
			recibidos.Add(parametro.Name + "=" + Texto(argumentos[parametro.Position]));
		}
		Message respuesta;
		lock (proveedores)
		{
			salida.WriteLine(operacion.Name + " " + string.Join(" ", recibidos));
			try
			{
				if (!sesion.Iniciada && operacion.Name != "ProgramLogin")
					throw new FaultException("Sesión no iniciada");
				object resultado = operacion.Invoke(sesion, argumentos);
				respuesta = Message.CreateMessage(pedido.Version, accion, new Cuerpo(escritor =>
				{
					escritor.WriteStartElement(operacion.Name + "Response", Ns);
					if (operacion.ReturnType != typeof(void))
						Serializador(operacion.ReturnType, operacion.Name + "Result").WriteObject(escritor, resultado);
					foreach (ParameterInfo parametro in parametros.Where(p => p.ParameterType.IsByRef))
						Serializador(parametro.ParameterType, parametro.Name).WriteObject(escritor, argumentos[parametro.Position]);
					escritor.WriteEndElement();
				}));
			}
			catch (Exception e)
			{
				Exception causa = e is TargetInvocationException ? e.InnerException : e;
				respuesta = Message.CreateMessage(pedido.Version, new FaultCode("Receiver"), causa.Message, accion);
			}
		}
		respuesta.Headers.RelatesTo = pedido.Headers.MessageId;
		return respuesta;
	}

	static string Texto(object valor)
	{
		object[] arreglo = valor as object[];
		if (arreglo != null)
			return "{" + string.Join(",", arreglo.Select(Texto)) + "}";
		return valor == null ? "null" : Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture);
	}

	class Cuerpo : BodyWriter
	{
		readonly Action<XmlDictionaryWriter> escribir;

		public Cuerpo(Action<XmlDictionaryWriter> escribir) : base(true)
		{
			this.escribir = escribir;
		}

		protected override void OnWriteBodyContents(XmlDictionaryWriter escritor)
		{
			escribir(escritor);
		}
	}
}
}
