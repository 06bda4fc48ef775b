using Ixvera.Faic.Core;
using Ixvera.Faic.Core.Attributes;
///*:BitmapId.Start*/
/// <summary>
/// User defined data type skeleton.
/// </summary>
///*:BitmapId.End*/

namespace Ixvera.Dvcprx.Transfer
{
	/// <summary>
	/// User defined data type BitmapId
	/// </summary>
	public class BitmapId
	{
		///*:BitmapId.Id.Start*/
		///*:BitmapId.Id.End*/
		private int id_field;
		/// <summary>
		/// Plain integer key sent with bitmapRequest, transferBitmapRequest and bitmapRequestReady.
		/// TransferControl treats 0 as "no bitmap in progress", so a request for id 0 cannot be
		/// told apart from idle.
		/// </summary>
		[FaicType(TypeName="Int",Rank=0)]
		[Member(Name="id",BaseDataType=typeof(int))]
		public virtual int Id
		{
			get
			{
				return id_field;
			}
			set
			{
				///*:BitmapId.Id.set.Start*/
				///*:BitmapId.Id.set.End*/
				id_field = value;
			}
		}
	}
}
