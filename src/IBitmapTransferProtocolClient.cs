using Ixvera.Faic.Core;
using Ixvera.Faic.Core.Attributes;
///*:IBitmapTransferProtocol.Start*/ // DO NOT REMOVE THIS COMMENT!
///*:IBitmapTransferProtocol.End*/ // DO NOT REMOVE THIS COMMENT!

namespace Ixvera.Dvcprx.Transfer
{
	///*:IBitmapTransferProtocol.Client.Comment*/ // DO NOT REMOVE THIS COMMENT!
	[Version(Version="%version: 4 %", InterfaceName="IBitmapTransferProtocol")]
	[Interface(Name="IBitmapTransferProtocol", MinimalEngineVersion=1, GeneratorVersion=1)]
	public abstract class IBitmapTransferProtocolClient : Ixvera.Faic.Core.Client
	{
		///*:IBitmapTransferProtocol.Client.Implementation*/ // DO NOT REMOVE THIS COMMENT!
		[IncomingSignal(Name="bitmapInfoData", BaseDataType=typeof(BitmapInfo), HideDataLogging=false)]
		[FaicType(TypeName="BitmapInfo",Rank=0)]
		public abstract void BitmapInfoData(BitmapInfo dataReceived);


		/// <summary>
		/// Asks for the BitmapInfo of one bitmap. The server replies with bitmapInfoData, and only
		/// one request is handled at a time; one further id is queued.
		/// </summary>
		public virtual void BitmapRequest(BitmapId dataToSend)
		{
				this.Send("bitmapRequest", typeof(BitmapId), dataToSend, false,"BitmapId");
		}
		/// <summary>
		/// Asks the server to start streaming the file for the same id over the socket. It should
		/// only be sent after bitmapInfoData for that id, because the server asserts on a pending
		/// request and a matching id.
		/// </summary>
		public virtual void TransferBitmapRequest(BitmapId dataToSend)
		{
				this.Send("transferBitmapRequest", typeof(BitmapId), dataToSend, false,"BitmapId");
		}
		/// <summary>
		/// Ends the request handshake for this id. The server frees the bitmap once this signal and
		/// the finished socket transfer have both arrived, in either order.
		/// </summary>
		public virtual void BitmapRequestReady(BitmapId dataToSend)
		{
				this.Send("bitmapRequestReady", typeof(BitmapId), dataToSend, false,"BitmapId");
		}
		///*:IBitmapTransferProtocol.Client.Methods*/ // DO NOT REMOVE THIS COMMENT!
	}
}
