using Autodesk.Revit.DB;

namespace ZallaNix
{
    public partial class Device
    {
        /// <summary>
        /// The apparent load a connector carries, as its family defines it (0 when it defines
        /// none, as a connector that is not from a family instance does not).
        /// </summary>
        public static double GetConnectorLoad(Connector connector)
        {
            if (connector?.GetMEPConnectorInfo() is MEPFamilyConnectorInfo info
                && info.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_ELEC_APPARENT_LOAD)) is DoubleParameterValue load)
            {
                return load.Value;
            }
            return 0;
        }
    }
}
