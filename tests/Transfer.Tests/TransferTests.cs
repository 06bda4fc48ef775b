using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Ixvera.Dvcprx.Transfer;
using Ixvera.Dvcprx.Transfer.Stubs;
using Ixvera.IFace.AO;
using Xunit;

// The transfer socket's port 2345 is fixed and the settings are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvera.Dvcprx.Transfer.Tests
{
    /// <summary>
    /// xUnit creates one instance per test, so the constructor and Dispose wrap each test
    /// separately.
    /// </summary>
    public class TransferTests : IDisposable
    {
        private readonly TransferModule mModule = new TransferModule();
        /// <summary>
        /// True only between BringUp and BringDown, so Dispose brings the module down once, and not
        /// at all in tests that never bring it up.
        /// </summary>
        private bool mUp;
        private readonly string mStore = Directory.CreateTempSubdirectory("bmm").FullName;
        private readonly byte[] mData1 = Encoding.ASCII.GetBytes("cmykcmykcmykcmykcmykcmykcmykcmyk");
        /// <summary>
        /// Holds newline bytes, so a fetch only matches if the header ends at the first newline and
        /// the later newlines stay in the data.
        /// </summary>
        private readonly byte[] mData2 = Encoding.ASCII.GetBytes("CMYKCMYKCMYK\nCMYKCMYKCMYK\n");

        public TransferTests()
        {
            WriteBitmap(1, "Cmyk 4 2 600 300 101", mData1);
            WriteBitmap(2, "Cmyk 3 2 1200 1200 102", mData2);
            WriteBitmap(3, "Gray 2 2 600 600 103", new byte[4]);
            Environment.SetEnvironmentVariable("BMM_STORE", mStore);
            Environment.SetEnvironmentVariable("BMM_RIP_UNIT_ID", "RIP1");
            // Cleared because environment variables belong to the whole process, and other tests
            // here set both of them.
            Environment.SetEnvironmentVariable("SIMULATE_ENGINE", null);
            Environment.SetEnvironmentVariable("COS_DATA_ADDRESS", null);
        }

        public void Dispose()
        {
            BringDown();
            Directory.Delete(mStore, true);
        }

        private void BringUp()
        {
            mModule.BringUp();
            mUp = true;
        }

        private void BringDown()
        {
            if (mUp)
            {
                mUp = false;
                mModule.BringDown();
            }
        }

        private void WriteBitmap(int id, string header, byte[] data)
        {
            File.WriteAllBytes(Path.Combine(mStore, id + ".bitmap"), [.. Encoding.ASCII.GetBytes(header + "\n"), .. data]);
        }

        private static Engine ValidatedEngine(string dataIpAddress = "127.0.0.1")
        {
            Engine engine = new Engine("RIP1", dataIpAddress);
            Assert.True(engine.Validate());
            engine.ConnectDataSocket();
            return engine;
        }

        [Fact]
        public void ModuleComesUpAndDownTwice()
        {
            BringUp();
            // ConnectDataSocket retries for up to ten seconds, so it also waits until the module
            // is listening.
            new Engine("RIP1", "127.0.0.1").ConnectDataSocket();
            BringDown();
            // Once the module is down, nothing listens on port 2345, so the connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 2345));

            Environment.SetEnvironmentVariable("SIMULATE_ENGINE", "NONE");
            Environment.SetEnvironmentVariable("COS_DATA_ADDRESS", "127.0.0.7");
            BringUp();
            Engine engine = ValidatedEngine("127.0.0.7");
            Assert.Equal(mData1, engine.Fetch(1, out _));
            BringDown();
        }

        [Fact]
        public void PeerNameFollowsDataAddress()
        {
            Environment.SetEnvironmentVariable("SIMULATE_ENGINE", "NONE");
            // The control is created before COS_DATA_ADDRESS is set, and the test still expects
            // Connect to use 127.0.0.7.
            TransferControl control = new TransferControl(ActiveObjectFactory.CreateActiveObject());
            Environment.SetEnvironmentVariable("COS_DATA_ADDRESS", "127.0.0.7");
            control.Connect();
            Assert.Equal("Slave7", control.ConnectionServerName());
            control.Disconnect();

            // A second Connect on the same control after Disconnect: here the test expects the
            // name and the data address to be worked out again, with localhost giving SlaveTest
            // and 127.0.0.1.
            Environment.SetEnvironmentVariable("COS_DATA_ADDRESS", "localhost");
            control.Connect();
            Assert.Equal("SlaveTest", control.ConnectionServerName());
            Assert.Equal("127.0.0.1", control.DataConnectionIpAddress());
            control.Disconnect();
        }

        [Fact]
        public void TwoBitmapsAreFetchedEndToEnd()
        {
            BringUp();
            Engine engine = ValidatedEngine();

            Assert.Equal(mData1, engine.Fetch(1, out BitmapInfo info));
            // Bitmap 1's header "Cmyk 4 2 600 300 101", traced into the reply: 101 becomes
            // EngineId, 4 and 2 become SizeX and SizeY, and TransferSize is the 32 data bytes.
            Assert.Equal((1, 101, BitmapType.Cmyk, false, 4, 2, 600, 300, mData1.Length),
                (info.BitmapId.Id, info.EngineId, info.Type, info.Compressed, info.SizeX, info.SizeY, info.ResolutionX, info.ResolutionY, info.TransferSize));
            Assert.Equal(mData2, engine.Fetch(2, out info));
            Assert.Equal((2, 102, BitmapType.Cmyk, false, 3, 2, 1200, 1200, mData2.Length),
                (info.BitmapId.Id, info.EngineId, info.Type, info.Compressed, info.SizeX, info.SizeY, info.ResolutionX, info.ResolutionY, info.TransferSize));
        }

        [Fact]
        public void ValidationIsRefusedForAnotherRipUnit()
        {
            BringUp();
            // The store's RIP unit id is RIP1, set in the constructor, so RIP2 is refused and
            // Validate returns false instead of timing out.
            Assert.False(new Engine("RIP2", "127.0.0.1").Validate());
        }

        [Fact]
        public void SecondRequestIsAnsweredOnceFirstCompletes()
        {
            BringUp();
            Engine engine = ValidatedEngine();

            engine.BitmapRequest(new BitmapId { Id = 1 });
            Assert.Equal(1, engine.NextBitmapInfo().BitmapId.Id);
            // Bitmap 2 is asked for while bitmap 1's handshake is still open; the next info taken
            // after bitmap 1's ready must be for bitmap 2.
            engine.BitmapRequest(new BitmapId { Id = 2 });
            engine.TransferBitmapRequest(new BitmapId { Id = 1 });
            Assert.Equal(mData1, engine.ReadData(mData1.Length));
            engine.BitmapRequestReady(new BitmapId { Id = 1 });

            Assert.Equal(2, engine.NextBitmapInfo().BitmapId.Id);
            engine.TransferBitmapRequest(new BitmapId { Id = 2 });
            Assert.Equal(mData2, engine.ReadData(mData2.Length));
            engine.BitmapRequestReady(new BitmapId { Id = 2 });
        }

        [Fact]
        public void NewEngineIsNotSentTheOldEnginesQueuedRequest()
        {
            BringUp();
            Engine first = new Engine("RIP1", "127.0.0.1");
            Assert.True(first.Validate());
            first.BitmapRequest(new BitmapId { Id = 1 });
            first.NextBitmapInfo();
            // Left queued behind bitmap 1, whose handshake the first engine never finishes.
            first.BitmapRequest(new BitmapId { Id = 2 });

            // Attaching moves the bound server's peer from the first engine to this one.
            Engine second = new Engine("RIP1", "127.0.0.1");
            Assert.True(second.Validate());
            second.BitmapRequest(new BitmapId { Id = 1 });
            second.NextBitmapInfo();
            second.BitmapRequestReady(new BitmapId { Id = 1 });
            // Answered once the handshake has ended and started any queued request.
            Assert.True(second.Validate());
            second.BitmapRequest(new BitmapId { Id = 1 });
            // Had the first engine's queued request 2 been started, its info would reach this
            // engine first and the id read here would be 2.
            Assert.Equal(1, second.NextBitmapInfo().BitmapId.Id);
        }

        [Fact]
        public void RequestReadyBeforeDataIsReadCompletesHandshake()
        {
            BringUp();
            Engine engine = ValidatedEngine();

            engine.BitmapRequest(new BitmapId { Id = 1 });
            engine.NextBitmapInfo();
            // The 32 bytes wait in the socket buffers while the ready signal is sent, so the
            // module gets ready before the engine has read any data.
            engine.TransferBitmapRequest(new BitmapId { Id = 1 });
            engine.BitmapRequestReady(new BitmapId { Id = 1 });
            Assert.Equal(mData1, engine.ReadData(mData1.Length));
            // Had the handshake not completed, this request would stay queued.
            Assert.Equal(mData2, engine.Fetch(2, out _));
        }

        [Fact]
        public void SecondDataSocketReplacesFirst()
        {
            BringUp();
            Engine engine = ValidatedEngine();

            // Fetch reads from the newer socket, so the module must send bitmap 1 on it.
            engine.ConnectDataSocket();
            Assert.Equal(mData1, engine.Fetch(1, out _));
        }

        [Fact]
        public void NewEngineResetsTransferStillRunning()
        {
            // Larger than the socket buffers: the transfer runs until the first engine reads it.
            byte[] large = new byte[16 << 20];
            // 16 << 20 is 16,777,216 bytes, which equals 2048 x 2048 x 4.
            WriteBitmap(4, "Cmyk 2048 2048 600 600 104", large);
            BringUp();
            Engine first = ValidatedEngine();
            first.BitmapRequest(new BitmapId { Id = 4 });
            first.NextBitmapInfo();
            first.TransferBitmapRequest(new BitmapId { Id = 4 });

            // Attached while the module is still writing bitmap 4 to the first engine's socket.
            Engine second = new Engine("RIP1", "127.0.0.1");
            Assert.True(second.Validate());
            // After the second engine has validated, the first still reads all 16,777,216 bytes
            // from its own socket.
            Assert.Equal(large, first.ReadData(large.Length));
            // The old transfer's completion arrives after the reset.
            Assert.True(second.Validate());
        }

        [Fact]
        public void SocketServerAnswersEveryTransferWithItsTimes()
        {
            // Large enough for its file reads to take over a millisecond.
            byte[] large = new byte[16 << 20];
            string fileName = Path.Combine(mStore, "large");
            File.WriteAllBytes(fileName, large);
            using TransferSocketServer server = new TransferSocketServer(ActiveObjectFactory.CreateActiveObject(), "127.0.0.1");
            BlockingCollection<long> readFileTimes = new BlockingCollection<long>();
            // Only the read-file time is kept; the transfer time is ignored.
            Action<long, long> ready = (readFileTime, transferTime) => readFileTimes.Add(readFileTime);

            // With no client yet the request is answered all the same.
            server.TransferBitmap(fileName, 0, large.Length, ready);
            Assert.True(readFileTimes.TryTake(out _, TimeSpan.FromSeconds(10)));

            Engine engine = new Engine("RIP1", "127.0.0.1");
            engine.ConnectDataSocket();
            // Sent after ConnectDataSocket has waited for its socket to be taken on, so this time
            // the data goes to the engine.
            server.TransferBitmap(fileName, 0, large.Length, ready);
            Assert.Equal(large, engine.ReadData(large.Length));
            Assert.True(readFileTimes.TryTake(out long time, TimeSpan.FromSeconds(10)));
            Assert.True(time > 0);
        }

        [Theory]
        [InlineData(null, "RIP1 9", "Bitmap with id [9] not found")]
        [InlineData(null, "RIP1 3", "Transfer currently only supports bitmap type CMYK")]
        [InlineData("NONE", "RIP1 1", "No IP address was assigned to the DPP connection")]
        public void FatalPathsEndTheProcess(string simulateEngine, string arguments, string message)
        {
            // Runs the built example program from the test output folder. Its working directory is
            // the store, so any .received files it writes are deleted along with the store.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll") + " " + arguments)
            {
                RedirectStandardError = true,
                WorkingDirectory = mStore
            };
            start.Environment["SIMULATE_ENGINE"] = simulateEngine;
            using Process example = Process.Start(start);
            // Standard error is read to the end before WaitForExit, so the child cannot block on a
            // full pipe while the test waits for it.
            string errors = example.StandardError.ReadToEnd();
            example.WaitForExit();

            Assert.NotEqual(0, example.ExitCode);
            Assert.Contains(message, errors);
        }
    }
}
