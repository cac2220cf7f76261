using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// Riser generation: the layout settings of the view being drawn and the placement of one
    /// device (or a circuit's end-of-line graphic) on it.
    /// </summary>
    public static class GenerateSingleLine
    {
        /// <summary>
        /// Settings of the view being generated. Callers set it with
        /// <c>new GenerateSettings(view, true)</c> before they lay out a circuit or feeder.
        /// </summary>
        public static GenerateSettings settings;

        /// <summary>
        /// Layout distances read from the document's riser settings and scaled to the view.
        /// </summary>
        public class GenerateSettings
        {
            /// <summary>Gap between a feeder and the devices or feeders beside it.</summary>
            public double FeederOffset;
            /// <summary>Least horizontal distance between two devices on a circuit row.</summary>
            public double DeviceSpacing;
            /// <summary>Least vertical distance between two circuit rows.</summary>
            public double CircuitVerticalSpacing;

            /// <summary>
            /// A setting never saved reads its Options.Defaults value from the document's info
            /// (bUseDefaults adds nothing to that).
            /// </summary>
            public GenerateSettings(View view, bool bUseDefaults)
            {
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(view.Document);
                FeederOffset = DMUtil.Dimscale(view, docInfo.GetDouble(Options.OLD_feeder_offset));
                DeviceSpacing = DMUtil.Dimscale(view, docInfo.GetDouble(Options.OLD_device_spacing));
                CircuitVerticalSpacing = DMUtil.Dimscale(view, docInfo.GetDouble(Options.OLD_circuit_vertical_spacing));
            }

            /// <summary>
            /// Default riser graphics (family file and type) of the document for panels and for
            /// the devices on branch circuits.
            /// </summary>
            public class GenerateOneLineFamilySettings
            {
                public string Panel0Graphic;
                public string Panel0Type;
                /// <summary>
                /// Graphic of a panel feeding one or two and more panels. The project stores one
                /// panel default, so these are the panel default too.
                /// </summary>
                public string Panel1Graphic;
                public string Panel2Graphic;
                public string BranchCircuitGraphic;
                public string BranchCircuitType;

                /// <summary>
                /// A graphic never saved reads its Options.Defaults value from the document's info
                /// (bUseDefaults adds nothing to that).
                /// </summary>
                public GenerateOneLineFamilySettings(DMElementInfo docInfo, bool bUseDefaults)
                {
                    Panel0Graphic = docInfo.GetString(Options.Generate_Riser_defaultPanel0Graphic);
                    Panel0Type = docInfo.GetString(Options.Generate_Riser_defaultPanel0Type);
                    Panel1Graphic = Panel0Graphic;
                    Panel2Graphic = Panel0Graphic;
                    BranchCircuitGraphic = docInfo.GetString(Options.Generate_Riser_defaultBranchCircuitGraphic);
                    BranchCircuitType = docInfo.GetString(Options.Generate_Riser_defaultBranchCircuitType);
                }
            }
        }

        /// <summary>
        /// Places the riser graphic of a model device at pInsertion on viewOneLine and links it to
        /// the device, or returns the graphic already there (bAlreadyInserted). The graphic is the
        /// device's own riser graphic, else the document default for panels or for branch-circuit
        /// devices. Returns null when no graphic is known or the insert fails.
        /// </summary>
        /// <param name="downstreamDevices">number of panels the device feeds</param>
        /// <param name="bCalculate">true to run calculation when linking, false to just connect</param>
        public static FamilyInstance InsertDevice(FamilyInstance fiDevice, XYZ pInsertion, int downstreamDevices, View viewOneLine, bool bCalculate, out bool bAlreadyInserted, ref bool bDisplayError)
        {
            bAlreadyInserted = false;
            FamilyInstance fiOneLine = OneLineDiagram.DeviceFromModel(fiDevice, viewOneLine.Id);
            if (fiOneLine != null)
            {
                bAlreadyInserted = true;
                return fiOneLine;
            }

            Document doc = fiDevice.Document;
            GenerateSettings.GenerateOneLineFamilySettings familySettings = new GenerateSettings.GenerateOneLineFamilySettings(ElementInfo.GetDocumentInfo(doc), true);
            DistributionEquipment.GetOneLineGraphicType(fiDevice, familySettings, downstreamDevices, out string sGraphic, out string sType);
            if (string.IsNullOrEmpty(sGraphic))
                return null;

            fiOneLine = OneLineDiagram.InsertGraphicFamilyAtPoint(sGraphic, sType, pInsertion, viewOneLine, ref bDisplayError);
            if (fiOneLine == null || !fiOneLine.IsValidObject)
                return null;

            // The group id is that of the graphic in the loaded lists; 0 when it is not listed.
            OneLineDiagram.EquipmentGraphics.OneLine listed = OneLineDiagram.EquipmentGraphics.OneLineListDevice.Concat(OneLineDiagram.EquipmentGraphics.OneLineListPanel)
                .FirstOrDefault(o => o.File == sGraphic);
            int iGroupId = listed?.GroupId ?? 0;

            using (Transaction trans = new Transaction(doc, "Transferred data to riser diagram"))
            {
                bool bStarted = trans.StartIfModifiable(doc);
                OneLineDiagram.LinkNewGraphicToDistributionEquipmentImpl(fiDevice);
                OneLineDiagram.InitOneLineInstance(fiOneLine, fiDevice, iGroupId, sGraphic, bCalculate);
                OneLineDiagram.TransferData(fiDevice, fiOneLine, true);
                trans.CommitIfStarted(doc, bStarted);
            }
            return fiOneLine;
        }

        /// <summary>
        /// Places (or reuses) the circuit's end-of-line graphic on viewOneLine.
        /// </summary>
        public static FamilyInstance InsertEndOfLineGraphic(ElectricalSystem circuit, XYZ pInsertion, View viewOneLine, out bool bAlreadyInserted, ref bool bDisplayError)
        {
            return OneLineDiagram.InsertEndOfLineGraphicImpl(circuit, pInsertion, viewOneLine, out bAlreadyInserted, ref bDisplayError);
        }
    }
}
