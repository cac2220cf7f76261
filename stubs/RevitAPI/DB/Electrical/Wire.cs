// Stand-in for the Revit API (not Autodesk's code): wires, as MEP curves on a circuit.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Electrical
{
    public partial class Wire : MEPCurve
    {
    }
}

namespace Autodesk.Revit.DB
{
    public partial class MEPCurve : Element
    {
        internal readonly List<Connector> curveConnectors = new List<Connector>();
        /// <summary>the system (circuit) the curve is part of (stand-in: set by whoever builds the model)</summary>
        public MEPSystem MEPSystem { get; set; }
        public ConnectorManager ConnectorManager => new ConnectorManager(curveConnectors);
    }
}
