using Ixvera.Faic.Core;
using Ixvera.Faic.Core.Attributes;
///*:IBitmapTransferProtocol.Start*/ // DO NOT REMOVE THIS COMMENT!
///*:IBitmapTransferProtocol.End*/ // DO NOT REMOVE THIS COMMENT!

namespace Ixvera.Dvcprx.Transfer
{
	///*:IBitmapTransferProtocol.Server.Comment*/ // DO NOT REMOVE THIS COMMENT!
	[Version(Version="%version: 4 %", InterfaceName="IBitmapTransferProtocol")]
	[Interface(Name="IBitmapTransferProtocol", MinimalEngineVersion=1, GeneratorVersion=1)]
	public abstract class IBitmapTransferProtocolServer : Ixvera.Faic.Core.Server
	{
		///*:IBitmapTransferProtocol.Server.Implementation*/ // DO NOT REMOVE THIS COMMENT!
		[IncomingSignal(Name="bitmapRequest", BaseDataType=typeof(BitmapId), HideDataLogging=false)]
		[FaicType(TypeName="BitmapId",Rank=0)]
		public abstract void BitmapRequest(BitmapId dataReceived);

		/// <summary>
		/// Incoming start-of-transfer signal. The id must equal the bitmap currently requested, or
		/// the server's assertions fail.
		/// </summary>
		[IncomingSignal(Name="transferBitmapRequest", BaseDataType=typeof(BitmapId), HideDataLogging=false)]
		[FaicType(TypeName="BitmapId",Rank=0)]
		public abstract void TransferBitmapRequest(BitmapId dataReceived);

		/// <summary>
		/// Incoming end-of-request signal. Together with the finished socket transfer, it completes
		/// the handshake and releases the next queued request.
		/// </summary>
		[IncomingSignal(Name="bitmapRequestReady", BaseDataType=typeof(BitmapId), HideDataLogging=false)]
		[FaicType(TypeName="BitmapId",Rank=0)]
		public abstract void BitmapRequestReady(BitmapId dataReceived);


		/// <summary>
		/// Reply to bitmapRequest. It carries size, type, compression, resolution and transfer
		/// size, so the client can prepare before it sends transferBitmapRequest.
		/// </summary>
		public virtual void BitmapInfoData(BitmapInfo dataToSend)
		{
				this.Send("bitmapInfoData", typeof(BitmapInfo), dataToSend, false,"BitmapInfo");
		}
		///*:IBitmapTransferProtocol.Server.Methods*/ // DO NOT REMOVE THIS COMMENT!
	}
}
