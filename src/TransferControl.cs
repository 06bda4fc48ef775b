/*
 * Serves bitmaps to one connected transfer client and drives a handshake with it: connection,
 * validation by comparing unit ids, a bitmap request that attaches the bitmap and sends its
 * information, a transfer that streams the bitmap file through TransferSocketServer, and two
 * completions. Each connection and handshake entry point hands its work to mActiveObject.Schedule
 * as a lambda, and all per-connection state lives in Inner, reached through mInner. Connect must
 * run before InitiateTransfer and Disconnect, and Start must run before ValidateTransferConnection
 * and BitmapRequest. A bitmap cycle ends only when both its request and its transfer have
 * completed, and one later request can wait in nextBitmapId.
 */
using System;
using System.Diagnostics;
using Ixvera.Faic.Core;
using Ixvera.Faic.Core.Attributes;
using Ixvera.IFace.Bmmi;
using Ixvera.IFace.Cosi;
using Dus = Ixvera.Proglibs.Dus.Dus;
///*:Api.usings.Start*/ // DO NOT REMOVE THIS COMMENT!
///*:Api.usings.End*/ // DO NOT REMOVE THIS COMMENT!

namespace Ixvera.Dvcprx.Transfer
{
	public class TransferControl : ITransferConnectionReport
	{
		internal String mServerPeerName;
		private TransferSocketServer mTransferSocketServer;
		/// <summary>
		/// Set by Start and dropped by Disconnect; both GetRipUnitId calls and Attach go through
		/// it.
		/// </summary>
		private IBmm mBmmServer;
		private String mDataIpAddress;
		private Ixvera.IFace.AO.IActiveObject mActiveObject;
		private Ixvera.IFace.AO.Inner<Inner> mInner;
		/// <summary>
		/// True whenever SIMULATE_ENGINE holds anything other than "NONE", including when the
		/// variable is unset, because GetEnvironmentVariable then returns null.
		/// </summary>
		private bool mSimulated = (System.Environment.GetEnvironmentVariable("SIMULATE_ENGINE") != "NONE");
		/// <summary>
		/// A single Stopwatch times both the attach and the file open; Restart zeroes it before
		/// each measurement.
		/// </summary>
		private System.Diagnostics.Stopwatch mStopwatch = new System.Diagnostics.Stopwatch();

		public TransferControl(Ixvera.IFace.AO.IActiveObject activeObject)
		{
			mActiveObject = activeObject;
			mInner = mActiveObject.CreateInner<Inner>(new Inner());
		}

		/// <summary>
		/// bitmapId and nextBitmapId use 0 for none. pendingRequest runs from BitmapRequest to
		/// BitmapRequestReady, and pendingTransfer runs from InitiateTransfer to
		/// BitmapTransferReady or a reset.
		/// </summary>
		internal class Inner
		{
			public String connectedClient = "";
			public ITransferConnection connection;
			public bool isConnectionValidated;
			public int bitmapId;
			public IBitmap bitmapHandle;
			public bool pendingRequest;
			public bool pendingTransfer;
			public int nextBitmapId;
			/// <summary>
			/// Millisecond timings for one cycle, logged and zeroed in CheckBitmapTransferStatus.
			/// </summary>
			public long timeBitmapAttach;
			public long timeBitmapFileOpen;
			public long timeReadFile;
			public long timeSocketTransfer;
		}// class Inner

		/// <summary>
		/// Disposes the inner state through an IDisposable cast when the object is finalized.
		/// </summary>
		~TransferControl()
		{
			((IDisposable)mInner).Dispose();
		}

		public void SetTransferConnection(ITransferConnection connection, Action confirm)
		{
			mActiveObject.Schedule(() =>
			{
				Dus.Trace2("Handling SetTransferConnection");
				mInner.Value.connection = connection;
				// confirm runs only after the assignment, so the caller learns when later handlers
				// can use the connection.
				confirm();
			});
		}

		public void Connect()
		{
			try  {
				if ( !mSimulated )
				{
					// Registers with the COS connector only to read the IPv4 settings of the data
					// adapter, then unregisters.
					IServerSession session = CosConnector.Connect().RegisterClient("Transfer.Cei");
					Ixvera.IFace.Cosi.IpSettings ipSettings = session.GetAdapterIpV4Settings(NetworkUsage.Data);
					Dus.Assert(ipSettings.HasAddress, "No IP address was assigned to the DPP connection! (" + ipSettings.Address + ")");
					Dus.Trace2("DPP connection IP = " + ipSettings.Address);
					mDataIpAddress = ipSettings.Address;
					session.UnregisterClient();

					// Provisionally assume only current 192.168.1.x IP address mode
					// If localhost, server peer name is "SlaveTest"
					// If other number, assume engine where server peer name = "Slave" + lastnumber of ip address
					if ( (mDataIpAddress != "localhost") && (mDataIpAddress != "127.0.0.1") )
					{
						String[] tokens = mDataIpAddress.Split('.');
						Dus.Assert(tokens.Length == 4, "unexpected result");
						mServerPeerName = "Slave" + tokens[3];
					}
					else
					{
						mServerPeerName = "SlaveTest";
						// "localhost" is replaced by its numeric form, so the socket server always
						// gets an IP string.
						mDataIpAddress = "127.0.0.1";
					}

					Dus.Trace2("Server peer name = " + mServerPeerName);
				}
				else
				{
					// Simulation skips the adapter query and uses a fixed peer name on loopback.
					mServerPeerName = "Slave66";
					Dus.Trace2("Engine simulation: using " + mServerPeerName + " as server peer!");
					mDataIpAddress = "127.0.0.1";
				}

				// Created on both paths once the address is known; Disconnect disposes it.
				mTransferSocketServer = new TransferSocketServer(mActiveObject, mDataIpAddress);
			} catch( Exception ex ) {
				// Failures are not returned to the caller; they go to Dus.FatalException.
				Dus.FatalException(ex);
			}
		}

		public void Start()
		{
			try  {
				Dus.Trace2("");

				mBmmServer = BmmConnector.Connect();
			} catch( Exception ex ) {
				Dus.FatalException(ex);
			}
		}

		public void Disconnect()
		{
			try
			{
				Dus.Trace2("");
				Dus.Assert(mTransferSocketServer != null, "");

				mTransferSocketServer.Dispose();
				mTransferSocketServer = null;
				// Only the reference is dropped; no call is made on the server object.
				if (mBmmServer != null)
				{
					mBmmServer = null;
				}
			}
			catch (Exception ex)
			{
				Dus.FatalException(ex);
			}
		}

		public String ConnectionServerName()
		{
			return mServerPeerName;
		}

		public String DataConnectionIpAddress()
		{
			return mDataIpAddress;
		}

		public void Connected(String client)
		{
			mActiveObject.Schedule(() =>
			{
				Dus.Trace2("Handling Connected for " + client);
				// A new connection while one is still recorded resets the old state, its queued
				// request included. A bitmap still attached, its file transfer running or not, has
				// its handle closed here, so the old request cannot leave the handle open.
				if (mInner.Value.connectedClient != "")
				{
					Dus.Trace2("New IBTP connection: reset administration for old [" + mInner.Value.connectedClient + "] - new [" + client + "]");
					mInner.Value.connectedClient = "";
					mInner.Value.isConnectionValidated = false;
					mInner.Value.pendingRequest = false;
					mInner.Value.bitmapId = 0;
					mInner.Value.nextBitmapId = 0;
					if (mInner.Value.bitmapHandle != null)
					{
						mInner.Value.pendingTransfer = false;
						mInner.Value.bitmapHandle.Close();
					}
					mInner.Value.bitmapHandle = null;
				}
				mInner.Value.connectedClient = client;
			});
		}

		public void Disconnected(String client)
		{
			mActiveObject.Schedule(() =>
			{
				Dus.Trace2("Handling Disconnected for " + client);

				// Clears the same state as a reconnect in Connected, whatever client name is
				// passed.
				mInner.Value.connectedClient = "";
				mInner.Value.isConnectionValidated = false;
				mInner.Value.pendingRequest = false;
				mInner.Value.bitmapId = 0;
				mInner.Value.nextBitmapId = 0;
				if (mInner.Value.bitmapHandle != null)
				{
					// pendingTransfer is cleared only when a handle exists, so a later
					// BitmapTransferReady for that transfer takes its ignore path.
					mInner.Value.pendingTransfer = false;
					mInner.Value.bitmapHandle.Close();
				}
				mInner.Value.bitmapHandle = null;
			});
		}

		public void ValidateTransferConnection(String remoteRipUnitId)
		{
			mActiveObject.Schedule(() =>
			{
				String localRipUnitId = mBmmServer.GetRipUnitId();

				Dus.Trace2("Handling ValidateTransferConnection: ripunitids: remote [" + remoteRipUnitId + "]; local [" + localRipUnitId + "]");

				Dus.Assert(mInner.Value.connectedClient != "", "No connected client");

				// The result is both sent back and stored, so a mismatch makes later BitmapRequest
				// calls fail their validation assert.
				bool isSameUnit = (remoteRipUnitId == localRipUnitId);
				mInner.Value.connection.SendValidationResult(isSameUnit);
				mInner.Value.isConnectionValidated = isSameUnit;
			});
		}

		public void BitmapRequest(int bitmapId)
		{
			mActiveObject.Schedule(() =>
			{
				Dus.Trace2("Handling TransferRequest for bitmap " + bitmapId);

				Dus.Assert(mInner.Value.connectedClient != "", "No connected client");
				Dus.Assert(mInner.Value.isConnectionValidated, "TransferRequest while the connection is not validated");

				// Only one bitmap is handled at a time. For example, if 7 is requested while 5 is
				// in progress, nextBitmapId becomes 7, and a further request for 9 overwrites it,
				// so only the latest waits.
				if (mInner.Value.bitmapId == 0)
				{
					mInner.Value.pendingRequest = true;
					mInner.Value.bitmapId = bitmapId;

					String ripUnitId = mBmmServer.GetRipUnitId();
					mStopwatch.Restart();
					mInner.Value.bitmapHandle = mBmmServer.Attach(mInner.Value.bitmapId, ripUnitId);
					mStopwatch.Stop();
					mInner.Value.timeBitmapAttach = mStopwatch.ElapsedMilliseconds;
					Dus.Assert(mInner.Value.bitmapHandle != null, "Bitmap with id [" + bitmapId + "] not found");

					Ixvera.IFace.Bmmi.BitmapInfo bitmapInfo = mInner.Value.bitmapHandle.GetInfo();
					Information information = new Information();
					information.bitmapId = bitmapInfo.BitmapId;
					information.engineId = bitmapInfo.ExternalId;
					information.sizeX = bitmapInfo.PixelWidth;
					information.sizeY = bitmapInfo.PixelHeight;
					information.bitmapType = bitmapInfo.Type;
					// The compressed flag follows from the type: Gray and Cmyk are uncompressed,
					// the six listed encoded types are compressed, and any other type is fatal.
					switch(bitmapInfo.Type)
					{
					case Ixvera.IFace.Bmmi.BitmapType.Gray:
					case Ixvera.IFace.Bmmi.BitmapType.Cmyk:
						information.compressed = false;
						break;
					case Ixvera.IFace.Bmmi.BitmapType.GrayRle:
					case Ixvera.IFace.Bmmi.BitmapType.GrayGroup4:
					case Ixvera.IFace.Bmmi.BitmapType.CmykRle:
					case Ixvera.IFace.Bmmi.BitmapType.CmykJpeg:
					case Ixvera.IFace.Bmmi.BitmapType.CmykLzw:
					case Ixvera.IFace.Bmmi.BitmapType.Bitmap:
						information.compressed = true;
						break;
					default:
						Dus.Fatal("unknown bitmap type [" + bitmapInfo.Type + "]");
						break;
					}
					// transferSize is taken from SizeCompressed for every type.
					information.transferSize = bitmapInfo.SizeCompressed;
					information.resolutionX = bitmapInfo.ResolutionX;
					information.resolutionY = bitmapInfo.ResolutionY;
					mInner.Value.connection.SendInformation(information);
				}
				else
				{
					Dus.Trace2("Postponing bitmap transfer request: waiting for transfer to finish for bitmap [" + mInner.Value.bitmapId + "]; new requested bitmap [" + bitmapId + "]");
					mInner.Value.nextBitmapId = bitmapId;
				}
			});
		}

		public void InitiateTransfer(int bitmapId)
		{
			mActiveObject.Schedule(() =>
			{
				Dus.Trace2("Handling initiateTransfer for bitmap " + bitmapId);

				Dus.Assert(mInner.Value.connectedClient != "", "No connected client");
				Dus.Assert(mInner.Value.isConnectionValidated, "Missing connection validation");
				// These asserts require a handled BitmapRequest for this same id whose ready
				// message has not yet arrived.
				Dus.Assert(mInner.Value.pendingRequest, "Initiating transfer while no pending bitmap request");
				Dus.Assert(mInner.Value.bitmapId != 0, "InitiateTransfer: no transfer expected");
				Dus.Assert(mInner.Value.bitmapId == bitmapId, "InitiateTransfer: bitmap id mismatch");

				Ixvera.IFace.Bmmi.FileInfo fileInfo;
				mStopwatch.Restart();
				fileInfo = mInner.Value.bitmapHandle.OpenFile(OpenMode.ReadOnly);
				mStopwatch.Stop();
				mInner.Value.timeBitmapFileOpen = mStopwatch.ElapsedMilliseconds;
				// Set before the hand-off, so the completion finds the transfer pending;
				// BitmapTransferReady is the callback and schedules its own work.
				mInner.Value.pendingTransfer = true;
				mTransferSocketServer.TransferBitmap(fileInfo.FileName, fileInfo.BitmapOffset, fileInfo.BitmapSize, BitmapTransferReady);
			});
		}

		public void BitmapRequestReady(int bitmapId)
		{
			mActiveObject.Schedule(() =>
			{
				Dus.Trace2("Handling BitmapRequestReady for bitmap " + bitmapId + "; transfer bitmap data [" + (mInner.Value.pendingTransfer ? "true" : "false") + "]");

				Dus.Assert(mInner.Value.connectedClient != "", "No connected client");
				Dus.Assert(mInner.Value.isConnectionValidated, "Missing connection validation");
				Dus.Assert(mInner.Value.pendingRequest, "Bitmap request ready while no pending bitmap request");
				Dus.Assert(mInner.Value.bitmapId == bitmapId, "BitmapRequestReady: bitmap id mismatch");

				// BitmapRequestReady and BitmapTransferReady may arrive in either order, and
				// whichever comes last ends the cycle in CheckBitmapTransferStatus.
				mInner.Value.pendingRequest = false;
				CheckBitmapTransferStatus();
			});
		}

		public void BitmapTransferReady(long readfileTime, long transferTime)
		{
			mActiveObject.Schedule(() =>
			{
				Dus.Trace2("Handling BitmapTransferReady");

				// Connected and Disconnected close the handle of a transfer still running; its
				// completion, arriving after that reset, has nothing left to do.
				if (!mInner.Value.pendingTransfer)
				{
					Dus.Trace2("Bitmap transfer ready after a connection reset: ignored");
					return;
				}
				Dus.Assert(mInner.Value.connectedClient != "", "No connected client");
				Dus.Assert(mInner.Value.isConnectionValidated, "Missing connection validation");

				mInner.Value.timeReadFile = readfileTime;
				mInner.Value.timeSocketTransfer = transferTime;
				mInner.Value.pendingTransfer = false;
				// The handle is closed as soon as its file has been sent.
				mInner.Value.bitmapHandle.Close();
				mInner.Value.bitmapHandle = null;
				CheckBitmapTransferStatus();
			});
		}

		private void CheckBitmapTransferStatus()
		{
			Dus.Trace2("CheckBitmapTransferStatus: request status [" + (mInner.Value.pendingRequest ? "true" : "false") + "]; transfer status [" + (mInner.Value.pendingTransfer ? "true" : "false") + "]");

			// For example, if BitmapRequestReady arrives while the transfer runs, nothing happens
			// here; when BitmapTransferReady follows, both flags are false and the cycle ends.
			if (!mInner.Value.pendingRequest && !mInner.Value.pendingTransfer)
			{
				// Read before the reset below clears it.
				int nextBitmapId = mInner.Value.nextBitmapId;
				mInner.Value.bitmapId = 0;
				mInner.Value.nextBitmapId = 0;
				// A request that never started its transfer still holds the attached bitmap.
				if (mInner.Value.bitmapHandle != null)
				{
					mInner.Value.bitmapHandle.Close();
					mInner.Value.bitmapHandle = null;
				}
				// end of all pending handshakes for this bitmap

				Dus.Trace2("PERF: bitmap attach: " + mInner.Value.timeBitmapAttach +
							" ms; bitmap file open: " + mInner.Value.timeBitmapFileOpen +
							" ms; bitmap file read: " + mInner.Value.timeReadFile +
							" ms; bitmap socket transfer: " + mInner.Value.timeSocketTransfer + " ms");
				mInner.Value.timeBitmapAttach = 0;
				mInner.Value.timeBitmapFileOpen = 0;
				mInner.Value.timeReadFile = 0;
				mInner.Value.timeSocketTransfer = 0;

				if (nextBitmapId != 0)
				{
					// Schedules the waiting request as a fresh cycle; bitmapId is now 0, so that
					// request attaches its bitmap instead of being queued again.
					BitmapRequest(nextBitmapId);
				}
			}
		}
	}
}
