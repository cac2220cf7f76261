/*
 * Drives the schedule and calculation tools through MCP calls on the example model that
 * CalculationTests.ExampleModel builds, then checks the results by reading the text notes drawn on
 * view 401 and the values stored on circuits and in the project options. Most tests change a
 * project option such as the battery safety factor, call a tool, and compare the redrawn schedule
 * text with the expected numbers. Error cases check either the JSON-RPC invalid-params code -32602
 * or a named kind in the error data. Start runs in the constructor, which xUnit calls once for
 * each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Customization;
using ZallaNix.MCP;
using ZallaNix.UIForm;

namespace ZallaNix.Tests
{
    /// <summary>The schedule and calculation tools over HTTP, on the example model that CalculationTests prepares.</summary>
    [Collection("MCP server")]
    public class ScheduleToolsTests : McpSession
    {
        public ScheduleToolsTests()
        {
            Start(CalculationTests.ExampleModel());
        }

        // The recalculate tool the edit tools send the agent to runs CalculateRunner for the
        // whole project, or for one panel, and the schedules are redrawn with what changed.
        [Fact]
        public void RecalculateUpdatesTheWholeProjectAndPartOfItAndRedrawsTheirSchedules()
        {
            // A battery schedule is drawn first, so the recalculation has a Safety Factor cell to
            // redraw. A factor of 1.5 should then read 150%.
            CalculationTests.DrawBatterySchedule(doc);
            CalculationTests.SetProject(doc, "dBatterySafetyFactor", 1.5);
            // Null arguments ask for the whole project, which the reply reports as scope "whole".
            var whole = Content(Call("recalculate", null));
            Assert.Equal("whole", (string)whole["scope"]);
            Assert.Equal("150%", CalculationTests.After(doc, "Safety Factor"));
            Assert.Equal(0.2, ElementInfo.GetCircuitInfo((ElectricalSystem)doc.GetElement(new ElementId(3002L))).GetDouble(CircuitFields.dLoad), 6);   // two horn strobes

            CalculationTests.SetProject(doc, "dBatterySafetyFactor", 2);
            // With the factor raised to 2, recalculating only panel 2000 still redraws that
            // panel's schedule, which now reads 200%.
            var part = Content(Call("recalculate", new JObject { ["panelId"] = 2000 }));
            Assert.Equal(("part", 2000L), ((string)part["scope"], (long)part["panelId"]));
            Assert.Equal("200%", CalculationTests.After(doc, "Safety Factor"));

            // Element 2101 is not a panel, so the tool refuses it with the NotAPanel kind rather
            // than recalculating anything.
            var notAPanel = Call("recalculate", new JObject { ["panelId"] = 2101 });
            Assert.Equal("NotAPanel", (string)notAPanel["error"]["data"]["kind"]);
        }

        [Fact]
        public void BatteryScheduleIsInsertedOnADraftingViewListedAndRedrawnForItsPanel()
        {
            // the subtitle in a 3/32" text type
            doc.AddElement(new TextNoteType { Name = "SYVAREN 3/32\"" }).AddParameter(new Parameter(BuiltInParameter.TEXT_SIZE, StorageType.Double, 3.0 / 32 / 12));
            // The project options name the subtitle text type. Its TEXT_SIZE is in feet: 3/32 inch
            // divided by 12.
            DMElementInfo options = ElementInfo.GetDocumentInfo(doc);
            options.SetString("sBatterySubtitleTextType", "SYVAREN 3/32\"");
            options.Save();
            var inserted = Content(Call("insert_battery_schedule", new JObject
            {
                ["panelIds"] = new JArray(2000), ["viewId"] = 401, ["location"] = new JObject { ["x"] = 0, ["y"] = 0 },
            }));
            Assert.Equal("battery", (string)inserted["scheduleType"]);
            Assert.Equal(1, (int)inserted["graphNum"]);
            Assert.Equal("0.927 Ah", CalculationTests.After(doc, "Battery Capacity"));
            // the default subtitle "Panel {PANEL}" stands below the title, clear of it
            var view = (View)doc.GetElement(new ElementId(401L));
            // The two notes highest on the view are the title and then the subtitle. The
            // bounding-box check requires the subtitle's top to sit at or below the title's
            // bottom, so the two do not overlap.
            var top = new FilteredElementCollector(doc).OwnedByView(view.Id).OfClass(typeof(TextNote)).Cast<TextNote>().OrderByDescending(t => t.Coord.Y).Take(2).ToList();
            Assert.Equal("Panel FACP-1", top[1].Text);
            Assert.True(top[1].get_BoundingBox(view).Max.Y <= top[0].get_BoundingBox(view).Min.Y);

            // Filtering by panel must return exactly one schedule, on view 401 and tied only to
            // panel 2000.
            var listed = (JObject)Content(Call("list_schedules", new JObject { ["panelId"] = 2000 }));
            var schedule = Assert.Single((JArray)listed["schedules"]);
            Assert.Equal(401, (long)schedule["viewId"]);
            Assert.Equal(new JArray(2000L), schedule["panelIds"]);

            // The factor is saved outside any tool call. redraw_schedule by panelId then redraws
            // that panel's schedules, here one, giving 1.483 Ah.
            DMElementInfo project = ElementInfo.GetDocumentInfo(doc);
            project.SetDouble("dBatterySafetyFactor", 2);
            project.Save();
            var redrawn = Content(Call("redraw_schedule", new JObject { ["panelId"] = 2000 }));
            Assert.Equal(1, (int)redrawn["updatedCount"]);
            Assert.Equal("1.483 Ah", CalculationTests.After(doc, "Battery Capacity"));   // 0.7417 Ah x 2
        }

        // The voltage drop through the tool: the panel's circuits, each with its wire, drop and end-of-line voltage.
        [Fact]
        public void VoltageDropScheduleIsInsertedWithARowForEachCircuitThatCalculatesIt()
        {
            CalculationTests.Nac18(uiapp, upsize: false, fixedLength: 250);
            var inserted = Content(Call("insert_voltage_drop_schedule", new JObject
            {
                ["panelIds"] = new JArray(2000), ["viewId"] = 401, ["location"] = new JObject { ["x"] = 0, ["y"] = 0 },
            }));
            Assert.Equal(("voltageDrop", 1), ((string)inserted["scheduleType"], (int)inserted["graphNum"]));

            // only circuit 3002's type calculates a drop: 250 ft x 0.2 A x 6.5 ohms / 1000 ft x 2 = 0.65 V, leaving 19.75 V
            double y = CalculationTests.Note(doc, "18 AWG").Coord.Y;
            // The row is every note on view 401 whose Y matches the wire-size note's Y within
            // 1e-6. Ordering by X gives the columns from left to right.
            var row = new FilteredElementCollector(doc).OwnedByView(new ElementId(401L)).OfClass(typeof(TextNote)).Cast<TextNote>()
                .Where(t => Math.Abs(t.Coord.Y - y) < 1e-6).OrderBy(t => t.Coord.X).Select(t => t.Text);
            Assert.Equal(new[] { "DEMO", "250.00 ft (Fixed)", "0.2", "18 AWG", "1.63", "0.65", "19.75" }, row);
        }

        [Fact]
        public void SetCircuitWithRecomputeRecalculatesTheCircuitsVoltageDrop()
        {
            ElectricalSystem circuit = CalculationTests.Nac18(uiapp, upsize: false, fixedLength: 250);

            // Passing only recompute recalculates circuit 3002. It gives the same 0.65 V drop and
            // 19.75 V end-of-line voltage as the schedule test, and both are rounded to 6 places
            // to absorb floating-point error.
            var set = Content(Call("set_circuit", new JObject { ["circuitId"] = 3002, ["recompute"] = true }));
            Assert.Equal(1, (int)set["succeeded"]);
            DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);
            Assert.Equal((0.65, 19.75), (Math.Round(info.GetDouble(CircuitFields.dVoltageDrop), 6), Math.Round(info.GetDouble(CircuitFields.dEndOfLineVoltage), 6)));
        }

        // A data row whose cells are all empty is drawn as a blank row; the schedule is kept.
        [Fact]
        public void AScheduleWithABlankDataRowIsDrawn()
        {
            // ScheduleMaker is driven directly here. The lists of strings compile only because
            // CellInfo converts implicitly from string, and the all-empty second row must not stop
            // Draw from producing the Horn row.
            var maker = new ScheduleMaker(doc, (View)doc.GetElement(new ElementId(401L)));
            maker.AddColumn(2);
            maker.AddColumn(1);
            maker.InsertColumnHeaders(new List<string> { "Description", "Quantity" });
            maker.InsertData(new List<ScheduleMaker.CellInfo> { "Horn", "2" });
            maker.InsertData(new List<ScheduleMaker.CellInfo> { "", "" });
            maker.Draw();

            Assert.Equal("2", CalculationTests.After(doc, "Horn"));
        }

        [Fact]
        public void ScheduleToolsRefuseWhatIsNotAScheduleOrNotAsked()
        {
            // "lighting" is not an accepted schedule type, and redraw_schedule rejects getting
            // both scheduleId and panelId. Both are invalid-params errors rather than tool errors.
            Assert.Equal(-32602, (int)Call("list_schedules", new JObject { ["scheduleType"] = "lighting" })["error"]["code"]);
            Assert.Equal(-32602, (int)Call("redraw_schedule", new JObject { ["scheduleId"] = 2101, ["panelId"] = 2000 })["error"]["code"]);

            // Element 2101 is not a schedule. Panel 2000 has no schedule yet in this test's model,
            // so redrawing by panel reports PanelHasNoSchedules.
            var notSchedule = Call("edit_schedule", new JObject { ["scheduleId"] = 2101, ["title"] = "Batteries" });
            Assert.Equal("NotASchedule", (string)notSchedule["error"]["data"]["kind"]);
            var noSchedules = Call("redraw_schedule", new JObject { ["panelId"] = 2000 });
            Assert.Equal("PanelHasNoSchedules", (string)noSchedules["error"]["data"]["kind"]);
        }
    }
}
