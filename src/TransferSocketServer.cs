/*
 * Accepts TCP clients on a fixed port and forwards bitmap transfers to the most recent client's
 * handler. Listening runs on a separate active object in an endless Accept loop. Each accepted
 * socket is handed to the shared active object, which replaces any existing handler, while the
 * listen thread blocks on an event until the handoff is done. TransferBitmap stores the completion
 * callback and passes the job to the handler. The handler's completion comes back through
 * TransferBitmapReady, which invokes the stored callback once and clears it. Closing the listener
 * in Stop ends the Accept loop through an exception.
 */
using Ixvera.IFace.AO;
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Dvcprx.Transfer
{
    public class TransferSocketServer : IDisposable
    {
        /// <summary>
        /// Runs only the blocking Accept loop, so waiting for clients does not hold up the shared
        /// queue.
        /// </summary>
        private IActiveObject mServerListenActiveObject;
        private IActiveObject mActiveObject;
        /// <summary>
        /// Static, so it is shared by all instances. The shared queue sets it after installing a
        /// handler, and the listen thread waits on it before accepting again.
        /// </summary>
        public static AutoResetEvent mThreadBlock = new AutoResetEvent(false);
        /// <summary>
        /// Holds the listener, the client handler and the pending callback, created through the
        /// shared active object.
        /// </summary>
        private Ixvera.IFace.AO.Inner<Inner> mInner;

        internal class Inner
        {
            public Socket mListener;
            public TransferSocketClientHandler mSocketClientHandler;
            /// <summary>
            /// At most one pending completion; a second TransferBitmap before the first completes
            /// overwrites it, and the first caller is not called.
            /// </summary>
            public Action<long, long> mTransferReady;
            public void Dispose()
            {
                if (mSocketClientHandler != null)
                {
                    mSocketClientHandler.Dispose();
                    mSocketClientHandler = null;
                }
                if (mListener != null)
                {
                    mListener.Dispose();
                    mListener = null;
                }
            }
        }

        internal const int sTransferPort = 2345;

        /// <summary>
        /// Starts listening during construction; ip must be a parseable address, or IPAddress.Parse
        /// throws here.
        /// </summary>
        public TransferSocketServer(IActiveObject activeObject, string ip)
        {
            Dus.Trace2(ip);
            mActiveObject = activeObject;
            mInner = mActiveObject.CreateInner(new Inner());
            mServerListenActiveObject = ActiveObjectFactory.CreateActiveObject();
            Start(ip);
        }

        public void Dispose()
        {
            Stop();
            ((IDisposable)mInner).Dispose();
        }

        private void Start(string ip)
        {
            Dus.Trace2("Start transfer socket server");
            mInner.Value.mTransferReady = null;
            // IPv4 TCP listener; accepted client sockets get NoDelay again, in the Accept loop.
            mInner.Value.mListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            mInner.Value.mListener.NoDelay = true;
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Parse(ip), sTransferPort);
            // Returns at once; binding and accepting happen later, in the job queued on the listen
            // active object.
            startListeningForClients(mInner.Value.mListener, localEndPoint);
            Dus.Trace2("Start transfer socket server ready");
        }

        private void Stop()
        {
            Dus.Trace2("Stop transfer socket server");
            if (mInner.Value.mListener != null)
            {
                // Closing the listener makes the blocked Accept throw, which ends the listen loop
                // through one of its non-fatal catches.
                mInner.Value.mListener.Close();
                mInner.Value.mListener = null;
            }
            // The handler is disposed, which closes the client socket.
            if (mInner.Value.mSocketClientHandler != null)
            {
                // Closes the current client's socket, because the handler's stream owns it.
                mInner.Value.mSocketClientHandler.Dispose();
            }
            mInner.Value.mSocketClientHandler = null;
            mInner.Value.mTransferReady = null;
            GC.Collect();
            Dus.Trace2("Stop transfer socket server ready");
        }

        private void clientConnected(Socket clientSocket)
        {
            // Installing the handler on the shared queue keeps mInner changes in the same sequence
            // as TransferBitmap jobs. For example, when a second client connects, the first
            // handler is disposed, closing its socket, and later transfers go to the new one.
            mActiveObject.Schedule(() =>
            {
                Dus.Trace2("Transfer socket client connected!");
                if (mInner.Value.mSocketClientHandler != null)
                {
                    Dus.Trace2("A client handler already exists: assuming new transfer socket client");
                    mInner.Value.mSocketClientHandler.Dispose();
                    mInner.Value.mSocketClientHandler = null;
                }
                mInner.Value.mSocketClientHandler = new TransferSocketClientHandler(clientSocket);
                Dus.Trace2("Lock: release");
                // Releases the listen thread waiting below, only after the new handler is in
                // place.
                mThreadBlock.Set();
            });
            Dus.Trace2("Lock: set");
            // Blocks the listen thread, so the next Accept waits until this client's handler is
            // installed.
            mThreadBlock.WaitOne();
        }

        private void startListeningForClients(Socket serverSocket, IPEndPoint localEndPoint)
        {
            mServerListenActiveObject.Schedule(() =>
            {
                Dus.Trace2("Start listening for transfer socket clients");
                try
                {
                    serverSocket.Bind(localEndPoint);
                    // Backlog of 100 pending connections while the loop is busy handing off a
                    // client.
                    serverSocket.Listen(100);
                    // Exits only by an exception, such as the one thrown when Stop closes the
                    // listener.
                    while (true)
                    {
                        Dus.Trace2("Listening for new transfer socket client...");
                        Socket clientSocket = serverSocket.Accept();
                        clientSocket.NoDelay = true;
                        clientConnected(clientSocket);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    // Disposed, socket and invalid-operation errors are the ones expected when the
                    // listener is closed, so they are non-fatal; any other exception is fatal.
                    Dus.NonFatalException(e);
                }
                catch (SocketException e)
                {
                    Dus.NonFatalException(e);
                }
                catch (InvalidOperationException e)
                {
                    Dus.NonFatalException(e);
                }
                catch (Exception e)
                {
                    Dus.FatalException(e);
                }
                Dus.Trace2("Stopped listening for transfer socket clients");
            });
        }

        public void TransferBitmap(string fileName, int fileOffset, int dataSize, Action<long, long> transferReady)
        {
            mActiveObject.Schedule(() =>
            {
                Dus.Trace2($"filename = {fileName}; offset = {fileOffset}; dataSize = {dataSize}");
                // With no client the callback is called at once, with zero times, so its caller is
                // not left waiting.
                mInner.Value.mTransferReady = transferReady;
                // With no client, the callback is called at once with zero times, so its caller is
                // not left waiting.
                if (mInner.Value.mSocketClientHandler != null)
                {
                    // TransferBitmapReady is passed instead of the caller's callback, so the
                    // completion returns through the shared queue and clears the stored callback.
                    mInner.Value.mSocketClientHandler.TransferBitmap(fileName, fileOffset, dataSize, TransferBitmapReady);
                }
                else
                {
                    Dus.Trace2("Bitmap transfer is not started: no socket client available!");
                    TransferBitmapReady(0, 0);
                }
            });
        }

        /// <summary>
        /// Called from the handler's queue; it reschedules onto the shared queue before touching
        /// mInner. Clearing after the call means a repeated completion finds no callback and does
        /// nothing.
        /// </summary>
        public void TransferBitmapReady(long readfileTime, long transferTime)
        {
            mActiveObject.Schedule(() =>
            {
                Dus.Trace2($"TransferBitmapReady: read file time = {readfileTime} ms; socket transfer time = {transferTime} ms");
                if (mInner.Value.mTransferReady != null)
                {
                    mInner.Value.mTransferReady(readfileTime, transferTime);
                    mInner.Value.mTransferReady = null;
                }
            });
        }

    } // public class TransferSocketServer
} // namespace Ixvera.Dvcprx.Transfer
