using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
	public partial class Quality_Control
	{
		/// <summary>
		/// One checked property of one element, as a row of the quality-control list.
		/// </summary>
		public interface IQuality_ControlRow
		{
			string GetProperty();
			bool Is_Workshare_Status_Ok();
			bool Is_Manually_Set();
			string GetValue();
			string Comment_Field { get; }
			string GetDevice();
			string GetDeviceType();
			ElementId GetId();
			string GetComment();
			void SetComment(string comment);
			void DoEdit();
		}
	}
}
