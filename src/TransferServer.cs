/*
 * Connects the bitmap-transfer protocol to a report object. Connect gets the data-path adapter,
 * then the protocol set for one peer, then a protocol server that takes this object as its client.
 * Start and Stop bind and unbind the sDataPath name. Incoming protocol calls are forwarded to the
 * ITransferConnectionReport with their ids unwrapped to plain values. Outgoing replies arrive
 * through ITransferConnection and go to the protocol server. Connect must come before Start, Stop
 * and the send methods, and Disconnect drops every adapter reference.
 */
using Ixvera.IFace.Bmmi;
using Ixvera.IFace.Ceiadapteridatapath;
using Ixvera.Faic.Core.Attributes;
using System;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Dvcprx.Transfer
{
    /// <summary>
    /// Inside this namespace the unqualified name BitmapType resolves to this enum rather than the
    /// imported Bmmi one, so SendInformation assigns this enum to the model, and Information spells
    /// out the Bmmi type with its full name.
    /// </summary>
    public enum BitmapType
    {
        [EnumValue(Name = "Halftone")]
        Halftone,
        [EnumValue(Name = "Gray")]
        Gray,
        [EnumValue(Name = "Rgb")]
        Rgb,
        [EnumValue(Name = "Cmyk")]
        Cmyk,
        [EnumValue(Name = "Ycc")]
        Ycc,
        [EnumValue(Name = "Ychannel")]
        Ychannel
    }

    /// <summary>
    /// Plain carrier for one bitmap's metadata, filled by the report side and copied field by field
    /// into the protocol model by SendInformation.
    /// </summary>
    public class Information
    {
        public int bitmapId;
        public int engineId;
        public Ixvera.IFace.Bmmi.BitmapType bitmapType;
        public bool compressed;
        public int sizeX;
        public int sizeY;
        public int resolutionX;
        public int resolutionY;
        public int transferSize;
    }

    /// <summary>
    /// Outgoing direction: replies that the report side sends back through this server to the
    /// protocol peer.
    /// </summary>
    public interface ITransferConnection
    {
        void SendValidationResult(bool data);
        void SendInformation(Information info);
    }

    /// <summary>
    /// Incoming direction: this server forwards protocol events to an implementation of this
    /// interface.
    /// </summary>
    public interface ITransferConnectionReport
    {
        string ConnectionServerName();
        string DataConnectionIpAddress();
        void Connected(string client);
        void Disconnected(string client);
        void ValidateTransferConnection(string ripUnitId);
        void BitmapRequest(int bitmapId);
        void InitiateTransfer(int bitmapId);
        void BitmapRequestReady(int bitmapId);
    }

    public class TransferServer : IIBitmapTransferProtocolClient, IDisposable, ITransferConnection
    {
        private ITransferConnectionReport mTransferConnectionReport;

        private ICeiadapteridatapath mCeiAdapterServer;
        private ICeiadapteridatapathProtocols mCeiAdapterProtocols;
        private IIBitmapTransferProtocolServer mBitmapTransferProtocolServer;

        /// <summary>
        /// Data path name passed to BindTo in Start and UnbindFrom in Stop, so both calls use the
        /// same value.
        /// </summary>
        internal string sDataPath = "SN_DPP0";

        public TransferServer(ITransferConnectionReport connectionReport)
        {
            mTransferConnectionReport = connectionReport;
        }
        
        public void Connect(string serverPeerName)
        {
            Dus.Trace2($"Connect to {serverPeerName}");
            // The three calls must run in this order, since each one uses the object returned by
            // the one before it.
            mCeiAdapterServer = CeiadapteridatapathConnector.Connect();
            mCeiAdapterProtocols = mCeiAdapterServer.GetProtocolsServer(serverPeerName);
            // Passing this registers the server as the protocol client, which is how BoundTo,
            // BitmapRequest and the other callbacks below get called.
            mBitmapTransferProtocolServer = mCeiAdapterProtocols.GetIBitmapTransferProtocolServer(this);
        }

        public void Start()
        {
            Dus.Trace2("Start");
            mBitmapTransferProtocolServer.BindTo(sDataPath);
        }

        public void Stop()
        {
            Dus.Trace2("Stop");
            mBitmapTransferProtocolServer.UnbindFrom(sDataPath);
        }

        public void Disconnect()
        {
            Dus.Trace2("Disconnect");
            // Only clears references; calling Start, Stop or a send method after this throws
            // NullReferenceException until Connect runs again.
            mBitmapTransferProtocolServer = null;
            mCeiAdapterProtocols = null;
            mCeiAdapterServer = null;
        }

        /// <summary>
        /// The peer name is forwarded unchanged as the connected client.
        /// </summary>
        public void BoundTo(string peer)
        {
            mTransferConnectionReport.Connected(peer);
        }

        public void UnboundFrom(string peer)
        {
            mTransferConnectionReport.Disconnected(peer);
        }

        /// <summary>
        /// BitmapId is unwrapped to its integer Id before forwarding.
        /// </summary>
        public void BitmapRequest(BitmapId data)
        {
            mTransferConnectionReport.BitmapRequest(data.Id);
        }

        public void BitmapRequestReady(BitmapId data)
        {
            mTransferConnectionReport.BitmapRequestReady(data.Id);
        }

        /// <summary>
        /// The protocol's transfer request is reported as InitiateTransfer.
        /// </summary>
        public void TransferBitmapRequest(BitmapId data)
        {
            Dus.Trace2($"Received TransferBitmapRequest for bitmap id {data.Id}");
            mTransferConnectionReport.InitiateTransfer(data.Id);
        }

        /// <summary>
        /// Forwards the RipUnitId's Id for the report side to validate; the answer comes back
        /// through SendValidationResult.
        /// </summary>
        public void ValidateConnectionRequest(RipUnitId data)
        {
            mTransferConnectionReport.ValidateTransferConnection(data.Id);
        }

        // ITransferConnection
        public void SendValidationResult(bool data)
        {
            // Replies to an earlier ValidateConnectionRequest with the report side's decision.
            Dus.Trace2($"ITransferConnection: SendValidationResult [{data}]");
            mBitmapTransferProtocolServer.ValidateConnectionRequestReady(data);
        }

        public void SendInformation(Information info)
        {
            Dus.Trace2($"ITransferConnection: SendInformation for bitmap id {info.bitmapId}");
            // Copies Information into the protocol model; the bitmap id is wrapped back into a
            // BitmapId, reversing the unwrapping done on incoming requests.
            BitmapInfo modelInfo = new BitmapInfo();
            BitmapId id = new BitmapId();
            id.Id = info.bitmapId;
            modelInfo.BitmapId = id;
            modelInfo.EngineId = info.engineId;
            modelInfo.SizeX = info.sizeX;
            modelInfo.SizeY = info.sizeY;
            // Only CMYK is mapped. Any other type goes to Dus.Fatal, and Type is not assigned.
            switch (info.bitmapType)
            {
                case Ixvera.IFace.Bmmi.BitmapType.Cmyk:
                    modelInfo.Type = BitmapType.Cmyk;
                    break;
                default:
                    Dus.Fatal("Transfer currently only supports bitmap type CMYK");
                    break;
            }
            modelInfo.Compressed = info.compressed;
            modelInfo.TransferSize = info.transferSize;
            modelInfo.ResolutionX = info.resolutionX;
            modelInfo.ResolutionY = info.resolutionY;
            // Sends the filled model to the peer.
            mBitmapTransferProtocolServer.BitmapInfoData(modelInfo);
        }

        /// <summary>
        /// Holds nothing to release; the adapter references are dropped by Disconnect.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
