// Stand-in for the CEI adapter Ixvera.IFace.Ceiadapteridatapath, which carries protocols to the
// print engine. One engine at a time is attached to it (AttachEngine); a protocol server bound to
// a data path is connected to that engine, now or when one attaches.
using Ixvera.Dvcprx.Transfer;
using Ixvera.Faic.Core.Attributes;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Ceiadapteridatapath
{
    public class RipUnitId
    {
        public string Id { get; set; }
    }

    public interface IIBitmapTransferProtocolClient
    {
        void BoundTo(string peer);
        void UnboundFrom(string peer);
        void BitmapRequest(BitmapId data);
        void BitmapRequestReady(BitmapId data);
        void TransferBitmapRequest(BitmapId data);
        void ValidateConnectionRequest(RipUnitId data);
    }

    public interface IIBitmapTransferProtocolServer
    {
        void BindTo(string dataPath);
        void UnbindFrom(string dataPath);
        void ValidateConnectionRequestReady(bool data);
        void BitmapInfoData(BitmapInfo data);
    }

    public interface ICeiadapteridatapath
    {
        ICeiadapteridatapathProtocols GetProtocolsServer(string peerName);
    }

    public interface ICeiadapteridatapathProtocols
    {
        IIBitmapTransferProtocolServer GetIBitmapTransferProtocolServer(IIBitmapTransferProtocolClient client);
    }

    public static class CeiadapteridatapathConnector
    {
        private static readonly object sLock = new object();
        private static IBitmapTransferProtocolClient sEngine;
        private static BitmapTransferProtocolServer sBoundServer;

        public static ICeiadapteridatapath Connect()
        {
            return new Adapter();
        }

        /// <summary>
        /// Attaches the engine in place of the one attached before; a bound server is connected to it.
        /// </summary>
        public static void AttachEngine(IBitmapTransferProtocolClient engine)
        {
            lock (sLock)
            {
                sEngine = engine;
                sBoundServer?.ConnectTo(engine);
            }
        }

        private class Adapter : ICeiadapteridatapath
        {
            public ICeiadapteridatapathProtocols GetProtocolsServer(string peerName)
            {
                return new Protocols(peerName);
            }
        }

        private class Protocols : ICeiadapteridatapathProtocols
        {
            private readonly string mPeerName;

            public Protocols(string peerName)
            {
                mPeerName = peerName;
            }

            public IIBitmapTransferProtocolServer GetIBitmapTransferProtocolServer(IIBitmapTransferProtocolClient client)
            {
                return new BitmapTransferProtocolServer(mPeerName, client);
            }
        }

        private class BitmapTransferProtocolServer : IBitmapTransferProtocolServer, IIBitmapTransferProtocolServer
        {
            private readonly string mPeerName;
            private readonly IIBitmapTransferProtocolClient mClient;
            private string mDataPath;

            public BitmapTransferProtocolServer(string peerName, IIBitmapTransferProtocolClient client)
            {
                mPeerName = peerName;
                mClient = client;
            }

            public void BindTo(string dataPath)
            {
                Dus.Trace2(dataPath);
                lock (sLock)
                {
                    mDataPath = dataPath;
                    sBoundServer = this;
                    if (sEngine != null)
                    {
                        ConnectTo(sEngine);
                    }
                }
            }

            public void UnbindFrom(string dataPath)
            {
                Dus.Trace2(dataPath);
                lock (sLock)
                {
                    if (dataPath != mDataPath)
                    {
                        return;
                    }
                    mDataPath = null;
                    sBoundServer = null;
                    if (mPeer != null)
                    {
                        mPeer.mPeer = null;
                        mPeer = null;
                    }
                    mClient.UnboundFrom(mPeerName);
                }
            }

            public void ConnectTo(IBitmapTransferProtocolClient engine)
            {
                if (mPeer != null)
                {
                    mPeer.mPeer = null;
                }
                mPeer = engine;
                engine.mPeer = this;
                mClient.BoundTo(mPeerName);
            }

            public void ValidateConnectionRequestReady(bool data)
            {
                this.Send("validateConnectionRequestReady", typeof(bool), data, false, "Bool");
            }

            [IncomingSignal(Name = "validateConnectionRequest", BaseDataType = typeof(RipUnitId), HideDataLogging = false)]
            public void ValidateConnectionRequest(RipUnitId dataReceived)
            {
                mClient.ValidateConnectionRequest(dataReceived);
            }

            public override void BitmapRequest(BitmapId dataReceived)
            {
                mClient.BitmapRequest(dataReceived);
            }

            public override void TransferBitmapRequest(BitmapId dataReceived)
            {
                mClient.TransferBitmapRequest(dataReceived);
            }

            public override void BitmapRequestReady(BitmapId dataReceived)
            {
                mClient.BitmapRequestReady(dataReceived);
            }
        }
    }
}
