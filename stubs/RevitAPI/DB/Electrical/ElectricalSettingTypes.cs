// Stand-in for the Revit API (not Autodesk's code): Electrical Settings — distribution systems, voltages, demand factors and load classifications.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalPhase { SinglePhase = 1, ThreePhase = 3 }
    public enum ElectricalPhaseConfiguration { Undefined, Wye, Delta }
    public enum ElectricalDemandFactorRule { Constant, QuantityTable, QuantityTablePerPortion, LoadTable, LoadTablePerPortion }

    /// <summary>The document's electrical settings element.</summary>
    public partial class ElectricalSetting : Element
    {
        public static ElectricalSetting GetElectricalSettings(Document doc)
        {
            var es = doc.AllElements.OfType<ElectricalSetting>().FirstOrDefault();
            if (es != null) return es;
            es = new ElectricalSetting { Name = "Electrical Settings" };
            // Every project has one; it comes into being outside any transaction.
            doc.AddElement(es);
            return es;
        }

        public DistributionSysType AddDistributionSysType(string name, ElectricalPhase phase, ElectricalPhaseConfiguration config,
            int numWire, VoltageType volLineToLine, VoltageType volLineToGround)
        {
            Document.CheckModifiable();
            return Document.AddElement(new DistributionSysType
            {
                Name = name, ElectricalPhase = phase, ElectricalPhaseConfiguration = config, NumWires = numWire,
                VoltageLineToLine = volLineToLine, VoltageLineToGround = volLineToGround,
            });
        }

        public void RemoveDistributionSysType(DistributionSysType dst) => Document.Delete(dst.Id);

    }

    public partial class VoltageType : ElementType
    {
        /// <summary>In Revit's internal electrical potential units.</summary>
        public double ActualValue { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
    }

    public partial class DistributionSysType : ElementType
    {
        public ElectricalPhase ElectricalPhase { get; set; }
        public ElectricalPhaseConfiguration ElectricalPhaseConfiguration { get; set; }
        public int NumWires { get; set; }
        public VoltageType VoltageLineToLine { get; set; }
        public VoltageType VoltageLineToGround { get; set; }

        /// <summary>True when equipment in the document uses this system (its RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM).</summary>
        public bool IsInUse => Document != null && Document.AllElements.Any(e =>
            e.get_Parameter(BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM)?.AsElementId() == Id);
    }

    public partial class ElectricalDemandFactorValue
    {
        public ElectricalDemandFactorValue(double minRange, double maxRange, double factor)
        {
            MinRange = minRange; MaxRange = maxRange; Factor = factor;
        }

        public double MinRange { get; set; }
        public double MaxRange { get; set; }
        public double Factor { get; set; }
        public bool IsMaxRangeUnlimited { get; private set; }
        public void SetMaxRangeToUnlimited() { IsMaxRangeUnlimited = true; MaxRange = double.MaxValue; }
    }

    public partial class ElectricalDemandFactorDefinition : Element
    {
        private List<ElectricalDemandFactorValue> values = new List<ElectricalDemandFactorValue>();

        public static ElectricalDemandFactorDefinition Create(Document doc, string name)
        {
            doc.CheckModifiable();
            return doc.AddElement(new ElectricalDemandFactorDefinition { Name = name });
        }

        public ElectricalDemandFactorRule RuleType { get; set; }
        public bool IncludeAdditionalLoad { get; set; }
        /// <summary>In Revit's internal power units.</summary>
        public double AdditionalLoad { get; set; }
        public IList<ElectricalDemandFactorValue> GetValues() => values.ToList();
        public void SetValues(IList<ElectricalDemandFactorValue> newValues) => values = newValues.ToList();
    }

    public partial class ElectricalLoadClassification : Element
    {
        public static ElectricalLoadClassification Create(Document doc, string name)
        {
            doc.CheckModifiable();
            return doc.AddElement(new ElectricalLoadClassification { Name = name });
        }

        public string Abbreviation { get; set; } = "";
        public ElementId DemandFactorId { get; set; } = ElementId.InvalidElementId;
    }
}
