namespace KactusDiscovery
{
using System.ServiceModel;

/// <summary>
/// Builds the channel of contract T to the application server: net.tcp with no security, at
/// net.tcp://host:port/ followed by the contract's name.
/// </summary>
public class ServiceWrapper<T>
{
	public T Channel { get; private set; }

	public ServiceWrapper(string servidor, string puerto)
	{
		ChannelFactory<T> fabrica = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
			new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name));
		Channel = fabrica.CreateChannel();
	}
}
}
