// Stand-in for the print engine (a device): it attaches to the CEI adapter stand-in, validates
// the connection with its RIP unit id and fetches bitmaps over the bitmap transfer protocol,
// reading their data from its data socket on port 2345. The replies arrive on the module's
// active object and are only handed over to the waiting caller there.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Ixvera.Faic.Core.Attributes;
using Ixvera.IFace.Ceiadapteridatapath;

namespace Ixvera.Dvcprx.Transfer.Stubs
{
    public class Engine : IBitmapTransferProtocolClient
    {
        private static readonly TimeSpan sReplyTimeout = TimeSpan.FromSeconds(10);
        private readonly string mRipUnitId;
        private readonly string mDataIpAddress;
        private readonly BlockingCollection<bool> mValidationResults = new BlockingCollection<bool>();
        private readonly BlockingCollection<BitmapInfo> mBitmapInfos = new BlockingCollection<BitmapInfo>();
        private TcpClient mDataSocket;

        public Engine(string ripUnitId, string dataIpAddress)
        {
            mRipUnitId = ripUnitId;
            mDataIpAddress = dataIpAddress;
            CeiadapteridatapathConnector.AttachEngine(this);
        }

        public override void BitmapInfoData(BitmapInfo dataReceived)
        {
            mBitmapInfos.Add(dataReceived);
        }

        [IncomingSignal(Name = "validateConnectionRequestReady", BaseDataType = typeof(bool), HideDataLogging = false)]
        public void ValidateConnectionRequestReady(bool dataReceived)
        {
            mValidationResults.Add(dataReceived);
        }

        public bool Validate()
        {
            this.Send("validateConnectionRequest", typeof(RipUnitId), new RipUnitId { Id = mRipUnitId }, false, "RipUnitId");
            return Take(mValidationResults);
        }

        /// <summary>
        /// Connects a new data socket, in place of the one connected before.
        /// </summary>
        public void ConnectDataSocket()
        {
            // The module starts listening on a thread of its own, shortly after its Connect.
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    mDataSocket = new TcpClient(mDataIpAddress, TransferSocketServer.sTransferPort) { ReceiveTimeout = (int)sReplyTimeout.TotalMilliseconds };
                    break;
                }
                catch (SocketException) when (waited.Elapsed < sReplyTimeout)
                {
                    Thread.Sleep(50);
                }
            }
            // No signal tells the engine when the module has taken this socket on; a transfer
            // asked for before that would still go to the previous one.
            Thread.Sleep(200);
        }

        public BitmapInfo NextBitmapInfo()
        {
            return Take(mBitmapInfos);
        }

        public byte[] ReadData(int size)
        {
            byte[] data = new byte[size];
            mDataSocket.GetStream().ReadExactly(data);
            return data;
        }

        public byte[] Fetch(int bitmapId, out BitmapInfo info)
        {
            BitmapId id = new BitmapId { Id = bitmapId };
            BitmapRequest(id);
            info = NextBitmapInfo();
            TransferBitmapRequest(id);
            byte[] data = ReadData(info.TransferSize);
            BitmapRequestReady(id);
            return data;
        }

        private static T Take<T>(BlockingCollection<T> replies)
        {
            if (!replies.TryTake(out T reply, sReplyTimeout))
            {
                throw new TimeoutException("no reply from the module");
            }
            return reply;
        }
    }
}
