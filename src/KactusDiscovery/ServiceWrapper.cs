using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a channel to the application server's service T over net.tcp: valueA is the server's
    /// host, valueB its port, and the service listens at /{contract name without its leading I}.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string valueA, string valueB)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name.Substring(1)));
            Channel = factory.CreateChannel();
        }

        public T Channel { get; }
    }
}
