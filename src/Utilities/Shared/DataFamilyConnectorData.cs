/*
 * Holds one connector's family indexes, load mode, shared parameter name and default load as plain
 * public fields.
 */
namespace ZallaNix.Utilities.Shared
{
    public class DataFamilyConnectorData
    {
        public string Description;
        public int IxFamilyConnector;
        public int IxFamilyType;
        public int iLoadMode;
        public string sLoad_SharedParameter;
        public double dLoadDefault;
        public DataFamilyConnectorData()
        {
        }
    }
}
