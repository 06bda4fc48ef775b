// Stand-in for the controller settings server Ixvera.IFace.Cosi: the data adapter's IPv4 address
// is the setting COS_DATA_ADDRESS (no address when it is unset).
using System;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Cosi
{
    public enum NetworkUsage
    {
        Data
    }

    public class IpSettings
    {
        public bool HasAddress { get; set; }
        public string Address { get; set; }
    }

    public interface IServerSession
    {
        IpSettings GetAdapterIpV4Settings(NetworkUsage usage);
        void UnregisterClient();
    }

    public static class CosConnector
    {
        public static CosServer Connect()
        {
            return new CosServer();
        }
    }

    public class CosServer
    {
        public IServerSession RegisterClient(string name)
        {
            Dus.Trace2(name);
            return new ServerSession(name);
        }

        private class ServerSession : IServerSession
        {
            private readonly string mName;

            public ServerSession(string name)
            {
                mName = name;
            }

            public IpSettings GetAdapterIpV4Settings(NetworkUsage usage)
            {
                string address = Environment.GetEnvironmentVariable("COS_DATA_ADDRESS");
                return new IpSettings { HasAddress = !string.IsNullOrEmpty(address), Address = address };
            }

            public void UnregisterClient()
            {
                Dus.Trace2(mName);
            }
        }
    }
}
