/*
 * Holds one connector's family indexes plus separate standby and alarm load settings, each given
 * as a mode, a shared parameter name and a default value.
 */
using System.Xml.Serialization;

namespace ZallaNix.Utilities.Shared
{
    public class FireFamilyConnectorData
    {
        public string Description;

        public int IxFamilyConnector;

        public int IxFamilyType;

        public int iStandbyLoadMode;

        public string sStandbyLoad_SharedParameter;

        public double dStandbyLoadDefault;

        public int iAlarmLoadMode;

        public string sAlarmLoad_SharedParameter;

        public double dAlarmLoadDefault;

        public FireFamilyConnectorData()
        {
        }
    }
}
