// Stand-in for the Revit API (not Autodesk's code): a distribution system (the voltages a panel gives), its wires and wire sizes.
namespace Autodesk.Revit.DB.Electrical
{
    public partial class VoltageType : ElementType
    {
        public double ActualValue { get; set; }
    }

    public partial class DistributionSysType : ElementType
    {
        public VoltageType VoltageLineToLine { get; set; }
        public VoltageType VoltageLineToGround { get; set; }
        public ElectricalPhase ElectricalPhase { get; set; } = ElectricalPhase.ThreePhase;
        public int NumWires { get; set; } = 4;
    }

    public enum ElectricalPhase { SinglePhase, ThreePhase }

    public partial class PanelScheduleView : View
    {
        /// <summary>The panel whose schedule the view shows (stand-in: set by whoever builds the model).</summary>
        public ElementId TargetId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class Wire : MEPCurve
    {
    }
}

namespace Autodesk.Revit.DB
{
    public partial class MEPCurve : Element
    {
    }
}
