// Stand-in for the Revit API (not Autodesk's code): a connector placed in a family document; its description is a parameter.
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public partial class ConnectorElement : Element
    {
        public Domain Domain { get; set; } = Domain.DomainElectrical;
        public ElectricalSystemType ElectricalSystemType { get; set; } = ElectricalSystemType.FireAlarm;
    }
}
