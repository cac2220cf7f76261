using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Xunit;
using ZallaNix.UIForm;

namespace ZallaNix.Tests
{
    /// <summary>The Riser tab's wire jobs, each through its command's own Execute on the riser
    /// that RiserTests.DrawRiser draws, with the picks the command asks for queued on the selection.</summary>
    [Collection("Task dialogs")]
    public class RiserWireCommandTests
    {
        const string SegmentFamily = "SYVAREN WIRING Segment Simple";

        /// <summary>The riser with its wire drawn: the project and the circuit name the segment family,
        /// and the circuit is redrawn through the riser code, which draws one segment from the panel (0,0) to the detector (1.25,0).</summary>
        static RiserTests.DrawnRiser Wired()
        {
            var r = RiserTests.DrawRiser();
            var doc = r.uidoc.Document;
            using (var t = new Transaction(doc, "Segments"))
            {
                t.Start();
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);
                docInfo.SetString("OLD_feeder_default_Fire", SegmentFamily);
                docInfo.SetString("OLD_feederType_default_Fire", "New Solid");
                docInfo.SaveDuringTransaction();
                NameSegmentFamily(r.circuit);
                t.Commit();
            }
            bool displayError = false;
            OneLineDiagram.UpdateCircuitOnOneLine(r.circuit, ref displayError);
            return r;
        }

        // As the Edit Circuits window stores a chosen segment graphic.
        static void NameSegmentFamily(ElectricalSystem circuit)
        {
            DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);
            info.SetInt(CircuitFields.iFeederSegmentFamily, 2);
            info.SetString(CircuitFields.sFeederSegmentFamily, SegmentFamily);
            info.SetString(CircuitFields.sFeederSegmentType, "New Solid");
            info.SaveDuringTransaction();
        }

        /// <summary>A second detector on its own circuit from the same panel, inserted through the riser
        /// code: (0,-0.35)-(0.625,-0.35), (0.625,-0.35)-(0.625,-2), (0.625,-2)-(1.25,-2).</summary>
        static void SecondCircuit(RiserTests.DrawnRiser r)
        {
            var doc = r.uidoc.Document;
            ElectricalSystem circuit;
            using (var t = new Transaction(doc, "Model"))
            {
                t.Start();
                var device = RiserTests.ModelInstance(doc, BuiltInCategory.OST_FireAlarmDevices, "Smoke", new XYZ(10, -5, 0));
                circuit = ElectricalSystem.Create(doc, new List<ElementId> { device.Id }, ElectricalSystemType.FireAlarm);
                circuit.SelectPanel(r.panel);
                DMElementInfo info = ElementInfo.GetFamilyInstanceInfo(device);
                info.SetInt(InstanceFields.iShowOnOneLine, InstanceFields.Values.iYes);
                info.SaveDuringTransaction();
                NameSegmentFamily(circuit);
                t.Commit();
            }
            Assert.True(OneLineDiagram.InsertCircuitHeadless(r.uidoc, r.view, r.panel, new List<ElectricalSystem> { circuit },
                false, new XYZ(1, -2, 0), new XYZ(20, -2, 0), out _, out _, out string error), error);
        }

        static List<FamilyInstance> Segments(RiserTests.DrawnRiser r) =>
            new FilteredElementCollector(r.uidoc.Document, r.view.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(fi => ElementInfo.GetOneLineInstanceDeviceInfo(fi).GetBool("bOneLineFeeder")).ToList();

        /// <summary>Each segment's two ends, "(x1,y1)-(x2,y2)", in drawing order.</summary>
        static string[] Ends(RiserTests.DrawnRiser r) =>
            Segments(r).Select(fi => OneLineDiagram.GetFeederPoints(fi, out XYZ p1, out XYZ p2) ? Text(p1) + "-" + Text(p2) : "").ToArray();

        static string Text(XYZ p) => FormattableString.Invariant($"({System.Math.Round(p.X, 6) + 0.0},{System.Math.Round(p.Y, 6) + 0.0})");

        static void Run(IExternalCommand command, RiserTests.DrawnRiser r, params object[] picks)
        {
            var shown = new List<string>();
            TaskDialog.Responder = d => { shown.Add(d.MainInstruction); return TaskDialogResult.Ok; };
            try
            {
                foreach (object pick in picks) r.uidoc.Selection.Picks.Enqueue(pick);
                string message = "";
                Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData(r.uiapp), ref message, new ElementSet()));
            }
            finally { TaskDialog.Responder = null; }
            Assert.Empty(shown);
            Assert.Empty(r.uidoc.Selection.Picks);
        }

        static ElementId CircuitOf(FamilyInstance segment) => ElementInfo.GetOneLineInstanceElectricalSystemInfo(segment).GetId("idCircuit");

        [Fact]
        public void PathAutoDrawRedrawsThePickedCircuitsDefaultPath()
        {
            var r = Wired();
            FamilyInstance old = Segments(r).Single();
            // the start point is declined (Esc), so the default start is taken
            Run(new cmd_Riser_4_01_PathAutoDraw(), r, old);

            Assert.False(old.IsValidObject);
            Assert.Equal(new[] { "(0,0)-(1.25,0)" }, Ends(r));
            Assert.Equal(r.circuit.Id, CircuitOf(Segments(r).Single()));
        }

        [Fact]
        public void PathManualDrawReplacesTheSegmentsWithThePickedPath()
        {
            var r = Wired();
            FamilyInstance old = Segments(r).Single();
            Run(new cmd_Riser_4_02_PathManualDraw(), r, old, new XYZ(0, 0, 0), new XYZ(0, 2, 0), new XYZ(1.25, 2, 0), new XYZ(1.25, 0, 0));

            Assert.False(old.IsValidObject);
            Assert.Equal(new[] { "(0,0)-(0,2)", "(0,2)-(1.25,2)", "(1.25,2)-(1.25,0)" }, Ends(r));
            Assert.Equal(new[] { true, false, false },
                Segments(r).Select(fi => ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi).GetBool("IsFirstSegmentFromUpstream")));

            // Another feeder of the circuit toward a point up and mostly left of the corner at (0,2), along neither of its
            // segments, starts at that corner and leaves it to the left, with or without an upstream panel.
            foreach (FamilyInstance panel in new[] { r.panelGraphic, null })
            {
                XYZ start = OneLineDiagram.GetDefaultFeederStart(panel, r.circuit, r.panelGraphic, new XYZ(-3, 3.5, 0), r.view, false, false, false, out string outlet);
                Assert.Equal(("(0,2)", OneLineDiagram.Connection_ToLeftFromSegment), (Text(start), outlet));
            }
        }

        [Fact]
        public void PathSwapTradesTwoParallelSegmentsOfTwoCircuitsAndStretchesTheirNeighbours()
        {
            var r = Wired();
            SecondCircuit(r);
            var s = Segments(r);
            Run(new cmd_Riser_4_03_PathSwap(), r, s[0], s[1]);

            Assert.Equal(new[] { "(0,-0.35)-(1.25,-0.35)", "(0,0)-(0.625,0)", "(0.625,0)-(0.625,-2)", "(0.625,-2)-(1.25,-2)" }, Ends(r));
        }

        [Fact]
        public void PathSwapWalksBackTwoPairsAndSwapsTheFirstSegmentFromUpstream()
        {
            // the second circuit runs against the first, so the walk goes back along it to its panel: the vertical pair, then its first segment's pair
            var r = Wired();
            SecondCircuit(r);
            Run(new cmd_Riser_4_02_PathManualDraw(), r, Segments(r)[0], new XYZ(1.25, -1.5, 0), new XYZ(0.3, -1.5, 0), new XYZ(0.3, -0.8, 0), new XYZ(1, -0.8, 0), new XYZ(1, 0, 0));
            var s = Segments(r);
            Run(new cmd_Riser_4_03_PathSwap(), r, s[3], s[2]);

            Assert.Equal(new[] { "(0,-0.8)-(0.3,-0.8)", "(0.3,-0.8)-(0.3,-1.5)", "(0.3,-1.5)-(1.25,-1.5)",
                "(1.25,-2)-(0.625,-2)", "(0.625,-2)-(0.625,-0.35)", "(0.625,-0.35)-(1,-0.35)", "(1,-0.35)-(1,0)" }, Ends(r));
        }

        [Fact]
        public void SegmentMoveShiftsTheSegmentSidewaysToThePickedPoint()
        {
            var r = Wired();
            Run(new cmd_Riser_4_04_SegmentMove(), r, Segments(r).Single(), new XYZ(0.5, 1, 0));

            Assert.Equal(new[] { "(0,1)-(1.25,1)" }, Ends(r));
        }

        [Fact]
        public void SegmentInsertDrawsNewSegmentsOfThePickedSegmentsCircuit()
        {
            var r = Wired();
            Run(new cmd_Riser_4_05_SegmentInsert(), r, Segments(r).Single(), new XYZ(0, 0, 0), new XYZ(0, -2, 0), new XYZ(1, -2, 0));

            Assert.Equal(new[] { "(0,0)-(1.25,0)", "(0,0)-(0,-2)", "(0,-2)-(1,-2)" }, Ends(r));
            Assert.All(Segments(r), fi => Assert.Equal(r.circuit.Id, CircuitOf(fi)));
        }

        [Fact]
        public void SegmentBreakOffsetsThePickedSideAndJoinsItBack()
        {
            var r = Wired();
            // break at (0.5,0); the second point lies up and towards the start, so the start half moves up by 1
            Run(new cmd_Riser_4_06_SegmentBreak(), r, Segments(r).Single(), new XYZ(0.5, 0, 0), new XYZ(0.25, 1, 0));

            Assert.Equal(new[] { "(0,1)-(0.5,1)", "(0.5,1)-(0.5,0)", "(0.5,0)-(1.25,0)" }, Ends(r));
        }

        [Fact]
        public void SegmentOffsetPlacesAParallelSegmentOneSpacingFromTheFirstOnThePickedSide()
        {
            var r = Wired();
            SecondCircuit(r);
            var s = Segments(r);
            Run(new cmd_Riser_4_07_SegmentOffset(), r, s[0], s[3], new XYZ(0, -1, 0));

            // the spacing is the project's feeder offset, never set here: Options.Defaults' 0.1
            Assert.Equal(new[] { "(0,0)-(1.25,0)", "(0,-0.35)-(0.625,-0.35)", "(0.625,-0.35)-(0.625,-0.1)", "(0.625,-0.1)-(1.25,-0.1)" }, Ends(r));
        }

        [Fact]
        public void SegmentAlignMovesAParallelSegmentOntoTheFirstSegmentsLine()
        {
            var r = Wired();
            SecondCircuit(r);
            var s = Segments(r);
            Run(new cmd_Riser_4_08_SegmentAlign(), r, s[0], s[3]);

            Assert.Equal(new[] { "(0,0)-(1.25,0)", "(0,-0.35)-(0.625,-0.35)", "(0.625,-0.35)-(0.625,0)", "(0.625,0)-(1.25,0)" }, Ends(r));
        }

        [Fact]
        public void SegmentTrimExtendTrimsOneSegmentAndExtendsTheOtherToTheirCorner()
        {
            var r = Wired();
            SecondCircuit(r);
            var s = Segments(r);
            // the corner (0.625,0) lies inside the first segment, so a point inside the corner is asked for
            Run(new cmd_Riser_4_09_SegmentTrimExtend(), r, s[0], s[2], new XYZ(0.2, -0.3, 0));

            Assert.Equal(new[] { "(0,0)-(0.625,0)", "(0,-0.35)-(0.625,-0.35)", "(0.625,0)-(0.625,-2)", "(0.625,-2)-(1.25,-2)" }, Ends(r));
        }

        [Fact]
        public void SegmentDeleteRemovesASegmentWithNoNeighbours()
        {
            var r = Wired();
            FamilyInstance segment = Segments(r).Single();
            Run(new cmd_Riser_4_10_SegmentDelete(), r, segment);

            Assert.False(segment.IsValidObject);
            Assert.Empty(Segments(r));
        }
    }
}
