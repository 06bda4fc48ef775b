/*
 * Holds the description of one bitmap as a flat set of properties: an id object, an engine number,
 * the pixel format, a compressed flag, pixel dimensions, resolutions and a transfer size. Each
 * property is a plain field behind a virtual accessor. The FaicType and Member attributes on each
 * property give the member name and base type under which the Faic core handles it, for example as
 * the payload of the bitmapInfoData signal. No setter checks or converts its value.
 */
using System;
using Ixvera.Faic.Core;
using Ixvera.Faic.Core.Attributes;
///*:BitmapInfo.Start*/
/// <summary>
/// User defined data type skeleton.
/// </summary>
///*:BitmapInfo.End*/

namespace Ixvera.Dvcprx.Transfer
{
	/// <summary>
	/// User defined data type BitmapInfo
	/// </summary>
	public class BitmapInfo
	{
		///*:BitmapInfo.bitmapId.Start*/
		///*:BitmapInfo.bitmapId.End*/
		private BitmapId bitmapId_field = new BitmapId();
		/// <summary>
		/// Starts as a fresh BitmapId whose Id is 0, so a new BitmapInfo never returns null here
		/// unless a caller assigns null through the setter.
		/// </summary>
		[FaicType(TypeName="BitmapId",Rank=0)]
		[Member(Name="bitmapId",BaseDataType=typeof(BitmapId))]
		public virtual BitmapId BitmapId
		{
			get
			{
				return bitmapId_field;
			}
			set
			{
				///*:BitmapInfo.bitmapId.set.Start*/
				///*:BitmapInfo.bitmapId.set.End*/
				bitmapId_field = value;
			}
		}
		///*:BitmapInfo.engineId.Start*/
		///*:BitmapInfo.engineId.End*/
		private int engineId_field;
		[FaicType(TypeName="Int",Rank=0)]
		[Member(Name="engineId",BaseDataType=typeof(int))]
		public virtual int EngineId
		{
			get
			{
				return engineId_field;
			}
			set
			{
				///*:BitmapInfo.engineId.set.Start*/
				///*:BitmapInfo.engineId.set.End*/
				engineId_field = value;
			}
		}
		///*:BitmapInfo.type.Start*/
		///*:BitmapInfo.type.End*/
		private BitmapType type_field = BitmapType.Cmyk;
		/// <summary>
		/// Defaults to Cmyk while Compressed defaults to true, so a new instance describes a
		/// compressed Cmyk bitmap until both are set. The two fields are independent, and nothing
		/// in this class ties one to the other.
		/// </summary>
		[FaicType(TypeName="BitmapType",Rank=0)]
		[Member(Name="type",BaseDataType=typeof(BitmapType))]
		public virtual BitmapType Type
		{
			get
			{
				return type_field;
			}
			set
			{
				///*:BitmapInfo.type.set.Start*/
				///*:BitmapInfo.type.set.End*/
				type_field = value;
			}
		}
		///*:BitmapInfo.compressed.Start*/
		///*:BitmapInfo.compressed.End*/
		private bool compressed_field = true;
		[FaicType(TypeName="Bool",Rank=0)]
		[Member(Name="compressed",BaseDataType=typeof(bool))]
		public virtual bool Compressed
		{
			get
			{
				return compressed_field;
			}
			set
			{
				///*:BitmapInfo.compressed.set.Start*/
				///*:BitmapInfo.compressed.set.End*/
				compressed_field = value;
			}
		}
		///*:BitmapInfo.sizeX.Start*/
		///*:BitmapInfo.sizeX.End*/
		private int sizeX_field;
		/// <summary>
		/// Sizes, resolutions and transferSize all start at 0, and each setter stores any int
		/// unchanged, zero and negative values included.
		/// </summary>
		[FaicType(TypeName="Int",Rank=0)]
		[Member(Name="sizeX",BaseDataType=typeof(int))]
		public virtual int SizeX
		{
			get
			{
				return sizeX_field;
			}
			set
			{
				///*:BitmapInfo.sizeX.set.Start*/
				///*:BitmapInfo.sizeX.set.End*/
				sizeX_field = value;
			}
		}
		///*:BitmapInfo.sizeY.Start*/
		///*:BitmapInfo.sizeY.End*/
		private int sizeY_field;
		[FaicType(TypeName="Int",Rank=0)]
		[Member(Name="sizeY",BaseDataType=typeof(int))]
		public virtual int SizeY
		{
			get
			{
				return sizeY_field;
			}
			set
			{
				///*:BitmapInfo.sizeY.set.Start*/
				///*:BitmapInfo.sizeY.set.End*/
				sizeY_field = value;
			}
		}
		///*:BitmapInfo.resolutionX.Start*/
		///*:BitmapInfo.resolutionX.End*/
		private int resolutionX_field;
		[FaicType(TypeName="Int",Rank=0)]
		[Member(Name="resolutionX",BaseDataType=typeof(int))]
		public virtual int ResolutionX
		{
			get
			{
				return resolutionX_field;
			}
			set
			{
				///*:BitmapInfo.resolutionX.set.Start*/
				///*:BitmapInfo.resolutionX.set.End*/
				resolutionX_field = value;
			}
		}
		///*:BitmapInfo.resolutionY.Start*/
		///*:BitmapInfo.resolutionY.End*/
		private int resolutionY_field;
		[FaicType(TypeName="Int",Rank=0)]
		[Member(Name="resolutionY",BaseDataType=typeof(int))]
		public virtual int ResolutionY
		{
			get
			{
				return resolutionY_field;
			}
			set
			{
				///*:BitmapInfo.resolutionY.set.Start*/
				///*:BitmapInfo.resolutionY.set.End*/
				resolutionY_field = value;
			}
		}
		///*:BitmapInfo.transferSize.Start*/
		///*:BitmapInfo.transferSize.End*/
		private int transferSize_field;
		/// <summary>
		/// Virtual like every property here, so a subclass can override either accessor; the set
		/// body only stores the value.
		/// </summary>
		[FaicType(TypeName="Int",Rank=0)]
		[Member(Name="transferSize",BaseDataType=typeof(int))]
		public virtual int TransferSize
		{
			get
			{
				return transferSize_field;
			}
			set
			{
				///*:BitmapInfo.transferSize.set.Start*/
				///*:BitmapInfo.transferSize.set.End*/
				transferSize_field = value;
			}
		}
	}
}
