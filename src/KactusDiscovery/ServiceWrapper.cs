using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a channel to the application server's service T over net.tcp, at host:port; the
    /// service listens at /{contract name without its leading I}.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string host, string port)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name.Substring(1)));
            Channel = factory.CreateChannel();
        }

        public T Channel { get; }
    }
}
