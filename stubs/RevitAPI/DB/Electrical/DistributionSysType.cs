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
    }

    public partial class Wire : MEPCurve
    {
    }

    public partial class WireSize
    {
    }
}

namespace Autodesk.Revit.DB
{
    public partial class MEPCurve : Element
    {
    }
}
