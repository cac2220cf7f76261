/*
 * Groups a branch-circuit input, an electrical system and the UI document into one object. The
 * constructor sets all three, and they stay settable afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
	public class EditRiserCircuitModel
	{
		public EditRiserCircuitModel(GenerateBranchCircuit.Input input, Autodesk.Revit.DB.Electrical.ElectricalSystem es, Autodesk.Revit.UI.UIDocument uidoc)
		{
			this.input = input;
			this.es = es;
			this.uidoc = uidoc;
		}

		public GenerateBranchCircuit.Input input { get; set; }


		public Autodesk.Revit.DB.Electrical.ElectricalSystem es { get; set; }


		public Autodesk.Revit.UI.UIDocument uidoc { get; set; }
	}
}
