/*
 * Streams a byte range of a file to one connected socket, on this handler's own active object. The
 * constructor wraps the socket in a NetworkStream that owns it, so disposing the stream closes the
 * socket. Each TransferBitmap call queues a job. The job opens the file, seeks to the offset and
 * copies up to dataSize bytes in chunks of at most 50 MiB, timing file reads and socket writes
 * separately. The job then reports both times in milliseconds through the ready callback. A
 * failure during the copy drops the socket stream, and the job still calls ready.
 */
using Ixvera.IFace.AO;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Dvcprx.Transfer
{
    public class TransferSocketClientHandler : IDisposable
    {
        /// <summary>
        /// Own queue, so transfers on this handler run one at a time.
        /// </summary>
        private IActiveObject mActiveObject;

        private NetworkStream mSocketStream;

        public TransferSocketClientHandler(Socket socket)
        {
            Dus.Trace2();
            mActiveObject = ActiveObjectFactory.CreateActiveObject();
            // ownsSocket is true, so closing or disposing the stream also closes the client
            // socket.
            mSocketStream = new NetworkStream(socket, true);
        }
        
        public void Dispose()
        {
            Dus.Trace2();
            if (mSocketStream != null)
            {
                mSocketStream.Close();
                mSocketStream.Dispose();
                mSocketStream = null;
            }
        }

        public void TransferBitmap(string fileName, int offset, int dataSize, Action<long, long> ready)
        {
            mActiveObject.Schedule(() =>
            {
                Dus.Trace2($"Transfer bitmap: filename = {fileName}; offset = {offset}");

                FileStream fileStream = null;
                // 50 * 1024 * 1024 = 52,428,800 bytes; a new buffer of this size is allocated for
                // each queued transfer.
                const int lvSize = 50 * 1024 * 1024;
                byte[] lvBuffer = new byte[lvSize];

                try
                {
                    fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read);
                    // Setup failures (missing file, unreadable stream, failed seek) go to
                    // FatalException rather than the copy loop's non-fatal path.
                    Dus.Assert(fileStream.CanRead, "Can't read in file stream");
                    Dus.Assert(fileStream.CanSeek, "Can't seek in file stream");
                    fileStream.Seek(offset, SeekOrigin.Begin);
                    Dus.Assert(mSocketStream.CanWrite, "Can't write in socket stream");
                }
                catch (Exception exc)
                {
                    Dus.FatalException(exc);
                }

                Stopwatch readFileTime = new Stopwatch();
                Stopwatch socketWriteTime = new Stopwatch();

                try
                {
                    int readSize = 0;
                    int totalRead = 0;
                    // The first chunk is capped by dataSize. For example, dataSize = 120 MiB gives
                    // chunks of 50, 50 and 20 MiB, and then transferSize becomes 0. A dataSize of
                    // 0 or less skips the loop.
                    int transferSize = Math.Min(lvBuffer.Length, dataSize);
                    readFileTime.Start();
                    // transferSize is tested before Read, so no zero-length read is issued. The
                    // loop also stops when Read returns 0 at end of file, which can leave fewer
                    // than dataSize bytes sent.
                    while (mSocketStream != null && transferSize > 0 && (readSize = fileStream.Read(lvBuffer, 0, transferSize)) != 0)
                    {
                        // The two stopwatches take turns, so read time and write time add up
                        // separately across chunks.
                        readFileTime.Stop();
                        socketWriteTime.Start();
                        mSocketStream.Write(lvBuffer, 0, readSize);
                        socketWriteTime.Stop();
                        // Read can return less than requested, so the remaining size is worked out
                        // from the bytes actually read, not from the chunk count.
                        totalRead += readSize;
                        transferSize = Math.Min(lvBuffer.Length, dataSize - totalRead);
                        readFileTime.Start();
                    }
                    readFileTime.Stop();
                }
                catch (Exception e)
                {
                    // A failed write or read disposes and clears the socket stream, so this
                    // handler writes nothing more through it.
                    Dus.NonFatalException(e);
                    if (mSocketStream != null)
                    {
                        mSocketStream.Dispose();
                        mSocketStream = null;
                    }
                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                }
                finally
                {
                    // On success this closes the file; after the catch the file was already closed
                    // and nulled, so it is not closed twice.
                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                    // A stopwatch still running here means the copy was cut off by an exception.
                    // It is reset so that its reported time is 0.
                    if (readFileTime.IsRunning)
                    {
                        readFileTime.Reset();
                    }
                    if (socketWriteTime.IsRunning)
                    {
                        socketWriteTime.Reset();
                        Dus.Trace2("Transfer timing stopped; expect exception occurred - timers reset to zero!");
                    }
                }

                // Called on every path that reaches here, including after a copy failure, so the
                // caller always receives a completion. The call happens on this handler's queue.
                ready(readFileTime.ElapsedMilliseconds, socketWriteTime.ElapsedMilliseconds);
            });
        }                    
    }
}
