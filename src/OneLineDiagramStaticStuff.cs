/*
 * Lays out branch circuits in a Revit one-line diagram view, alongside small helper types for
 * equality, fixed field keys, bounding-box ordering and failure capture. AutoCircuit works out one
 * insertion input per circuit from an explicit point, from picks the user makes, or from automatic
 * spacing past the circuits already drawn for the panel, and offsets every later circuit one
 * spacing along the feeder stacking axis. GenerateAll must run after it: it draws each circuit in
 * order and, when stacking by Y, measures the real extent and shifts and redraws any circuit that
 * crowds the earlier ones. Both methods overwrite the shared static GenerateSingleLine.settings,
 * and GenerateAll also sets bSuppressShiftNeighborsOnRedraw for the duration of the run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Events;
using View = Autodesk.Revit.DB.View;

namespace ZallaNix
{
  public static partial class OneLineDiagram
  {
    public partial class FeederGraphics
    {
      public partial class Group : IEquatable<Group>
      {
        /// <summary>
        /// If either side is null, object.Equals decides, and it is true only when both are null;
        /// the casts to object keep this operator from calling itself; otherwise the Group's own
        /// Equals decides.
        /// </summary>
        public static bool operator ==(Group info1, Group info2)
        {
          if (((object)info1 == null) || ((object)info2 == null))
            return object.Equals(info1, info2);

          return info1.Equals(info2);
        }

        /// <summary>
        /// Exact negation of operator ==, with the same null handling, so the two operators never
        /// disagree.
        /// </summary>
        public static bool operator !=(Group info1, Group info2)
        {
          if (((object)info1 == null) || ((object)info2 == null))
            return !object.Equals(info1, info2);

          return !(info1.Equals(info2));
        }

        public enum GroupType
        {
          SEGMENT,
          OTHER
        }
      }

      /// <summary>
      /// Equality and hashing use Name only, so File and GroupId play no part; Equals also returns
      /// true for a plain string equal to Name, but string.Equals is not symmetric with it and
      /// returns false when given a OneLine.
      /// </summary>
      public class OneLine
      {
        public string Name;
        public string File;
        public int GroupId;
        public override string ToString()
        {
          return Name;
        }
        public override bool Equals(Object obj)
        {
          if (obj is OneLine && Name == (obj as OneLine).Name)
          {
            return true;
          }
          else if (obj is string && Name == obj as string)
          {
            return true;
          }
          else
          {
            return false;
          }
        }
        /// <summary>
        /// Hash comes from Name alone, consistent with Equals, so two OneLine objects with the same
        /// Name but different File land in the same hash bucket and match.
        /// </summary>
        public override int GetHashCode()
        {
          return Name.GetHashCode();
        }
      }
    }

    // names of the possible sources of the one line for a device
    public class OneLineFieldValue
    {
      /// <summary>
      /// Fixed integer codes returned by getters: default is 0, custom is 1 and project is 2.
      /// </summary>
      public static int iDefault { get { return 0; } }
      public static int iCustom { get { return 1; } }
      public static int iProject { get { return 2; } }
    }

    /// <summary>
    /// Sorts boxes left to right by Min.X, then top to bottom by Max.Y; for example, two boxes with
    /// equal Min.X and Max.Y of 5 and 3 give -1, so the one at 5 comes first.
    /// </summary>
    public class BoundingBoxComparer : IComparer<BoundingBoxXYZ>
    {
      public int Compare(BoundingBoxXYZ left, BoundingBoxXYZ right)
      {
        return OverlapCompare(left, right);
      }

      /// <summary>
      /// Uses exact double comparisons with no tolerance; after Min.X and Max.Y, a higher Min.Y
      /// comes first and then a smaller Max.X, and 0 is returned only when all four values match.
      /// </summary>
      public static int OverlapCompare(BoundingBoxXYZ left, BoundingBoxXYZ right)
      {
        if (left.Min.X < right.Min.X)
        {
          return -1;
        }
        else if (left.Min.X > right.Min.X)
        {
          return 1;
        }
        else if (left.Max.Y > right.Max.Y)  // flipped because Revit y is bottom left, not top left.
        {
          return -1;
        }
        else if (left.Max.Y < right.Max.Y)  // flipped because Revit y is bottom left, not top left.
        {
          return 1;
        }
        else if (left.Min.Y != right.Min.Y)
        {
          return ((left.Min.Y > right.Min.Y) ? -1 : 1);
        }
        else if (left.Max.X != right.Max.X)
        {
          return ((left.Max.X < right.Max.X) ? -1 : 1);
        }
        else
        {
          // otherwise equal for our simple purposes
          return 0;
        }
      }
    }

    /// <summary>
    /// Records every failure as "Severity: description" in Messages and never resolves or deletes
    /// failures itself; reusing one instance across transactions keeps adding to the same list.
    /// </summary>
    internal sealed class FailureObserver : IFailuresPreprocessor
    {
      public readonly List<string> Messages = new List<string>();

      public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
      {
        foreach (FailureMessageAccessor msg in fa.GetFailureMessages())
        {
          String text;
          try
          {
            // Any exception from reading the description is swallowed and replaced with a
            // placeholder, so one unreadable message does not stop the rest from being collected.
            text = msg.GetDescriptionText();
          }
          catch
          {
            text = "(no description)";
          }

          Messages.Add(msg.GetSeverity().ToString() + ": " + text);
        }

        // let the transaction continue
        return FailureProcessingResult.Continue;
      }

      /// <summary>
      /// The options are read, changed and written back with SetFailureHandlingOptions, because
      /// setting the preprocessor on the options object alone does not apply it to the transaction.
      /// </summary>
      public void Attach(Transaction t)
      {
        FailureHandlingOptions options = t.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(this);
        t.SetFailureHandlingOptions(options);
      }
    }

    /// <summary>
    /// Fixed key strings returned by getters, grouped in threes for the one-line family, the riser
    /// family and the resistor graphic.
    /// </summary>
    public class OneLineFieldName
    {
      public static string iOneLineFamily0 { get { return "iOneLineFamilyFire0"; } }
      public static string sOneLineFamily0 { get { return "sOneLineFamilyFire0"; } }
      public static string sOneLineType0 { get { return "sOneLineTypeFire0"; } }

      public static string iRiserFamily0 { get { return "iRiserFamilyFire0"; } }
      public static string sRiserFamily0 { get { return "sRiserFamilyFire0"; } }
      public static string sRiserType0 { get { return "sRiserFireType0"; } }

      public static string iResistorGraphic0 { get { return "iResistorGraphicFire0"; } }
      public static string sResistorGraphic0 { get { return "sResistorGraphicFire0"; } }
      public static string sResistorType0 { get { return "sResistorTypeFire0"; } }
    }

    /// <summary>
    /// Pairs a circuit with the generation input that AutoCircuit computed for it; GenerateAll
    /// later changes input.pInsertion in place.
    /// </summary>
    private class InsertCircuitHelper
    {
      public ElectricalSystem circuit { get; private set; }
      public GenerateBranchCircuit.Input input { get; private set; }

      public InsertCircuitHelper(ElectricalSystem circuit, GenerateBranchCircuit.Input input)
      {
        this.circuit = circuit;
        this.input = input;
      }

      /// <summary>
      /// The circuits list must be non-empty because index 0 is always read; the method returns
      /// null when the user cancels a pick it requires, and otherwise returns one helper per
      /// circuit in list order.
      /// </summary>
      public static List<InsertCircuitHelper> AutoCircuit(List<ElectricalSystem> circuits, FamilyInstance panel, bool bUp, UIDocument uiDoc, XYZ explicitInsertion = null, XYZ explicitWrapPoint = null)
      {
        List<InsertCircuitHelper> ret = new List<InsertCircuitHelper>();

        Document doc = uiDoc.Document;
        View viewOneLine = doc.ActiveView;

        List<ElectricalSystem> circuitsToInsert = new List<ElectricalSystem>(circuits);

        // auto-insert point in case there are existing circuits in this view
        GenerateBranchCircuit.Input existingInput = null;
        List<GenerateBranchCircuit.Input> attachedInputs = new List<GenerateBranchCircuit.Input>();
        // Collects inputs for the panel's circuits that CreateInput recognises in this view; the
        // first one becomes the reference for width, side and direction.
        if (panel.MEPModel != null)
        {
          foreach (ElectricalSystem existingCircuit in panel.MEPModel.GetAssignedElectricalSystems())
          {
            GenerateBranchCircuit.Input exInput = GenerateBranchCircuit.CreateInput(viewOneLine, existingCircuit);
            if (exInput != null)
            {
              attachedInputs.Add(exInput);
              if (existingInput == null)
                existingInput = exInput;
            }
          }
        }

        // Replaces the static settings that GenerateSingleLine shares, and CircuitVerticalSpacing
        // is then used as the step on both axes.
        GenerateSingleLine.settings = new GenerateSingleLine.GenerateSettings(viewOneLine, true);
        double circuitSpacing = GenerateSingleLine.settings.CircuitVerticalSpacing;

        // figure out feeder direction so we can auto-insert to the same side as existing circuits
        FamilyInstance panelOneLine = DeviceFromModel(panel, viewOneLine.Id);
        bool feederStacksByY;
        bool feederStacksPositive;
        GetFeederStackingDirection(panelOneLine, viewOneLine, out feederStacksByY, out feederStacksPositive);

        // get the bounding box of all existing inserted circuits so we can auto-space the new circuit
        BoundingBoxXYZ existingBounds = null;
        // Bounds are gathered only when at least one circuit is already drawn; otherwise
        // AutoSpaceInsertionPoint is never reached.
        if (existingInput != null)
        {
          existingBounds = GetInsertedCircuitsBounds(panel, viewOneLine);
        }

        GenerateBranchCircuit.Input thisInput = null;
        // There are three cases: an explicit point needs no picks; no existing circuits requires
        // two picks, and cancelling either returns null; existing circuits make the insertion pick
        // optional.
        if (explicitInsertion != null)
        {
          thisInput = new GenerateBranchCircuit.Input(explicitInsertion);
          thisInput.bUp = bUp;
          if (explicitWrapPoint != null)
          {
            // The wrap point sets width and side; for example, insertion X=10 and wrap X=4 give
            // dMaxWidth 6 and bRight false.
            thisInput.dMaxWidth = Math.Abs(explicitWrapPoint.X - explicitInsertion.X);
            thisInput.bRight = explicitWrapPoint.X >= explicitInsertion.X;
          }
          else if (existingInput != null)
          {
            thisInput.dMaxWidth = existingInput.dMaxWidth;
            thisInput.bRight = existingInput.bRight;
          }
          // Here and in the no-existing-circuits branch, auto-insert is on only for several
          // circuits, while the existing-circuits branch always turns it on.
          thisInput.bAutoInsert = (circuitsToInsert.Count > 1);  // multiple circuits being generated
        }
        else if (existingInput == null)
        {
          XYZ pointInsertion;
          try { pointInsertion = uiDoc.Selection.PickPoint("Specify insertion point:"); }
          catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }

          XYZ pointWrap;
          try { pointWrap = uiDoc.Selection.PickPoint("Specify wrap point and circuit direction relative to insertion point:"); }
          catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }

          thisInput = new GenerateBranchCircuit.Input(pointInsertion);
          thisInput.bUp = bUp;
          thisInput.dMaxWidth = Math.Abs(pointWrap.X - pointInsertion.X);
          thisInput.bRight = pointWrap.X >= pointInsertion.X;
          if (circuitsToInsert.Count > 1)
          {
            // trigger auto-insert if we can for multiple circuits
            thisInput.bAutoInsert = true;
          }
        }
        else
        {
          XYZ pointExplicit = null;  // picked insertion point
          bool bCanceled = false;
          // Esc here does not abort; it switches to automatic spacing from the existing circuits.
          try { pointExplicit = uiDoc.Selection.PickPoint("Specify insertion point (ESC to auto-insert based upon existing circuits):"); }
          catch (Autodesk.Revit.Exceptions.OperationCanceledException) { bCanceled = true; }

          if (bCanceled)
          {
            // Takes direction, width and side from the reference circuit so that the new circuit
            // matches the ones already drawn.
            thisInput = new GenerateBranchCircuit.Input(AutoSpaceInsertionPoint(
              existingInput, existingBounds, feederStacksByY, feederStacksPositive, circuitSpacing));
            thisInput.bUp = existingInput.bUp;
            thisInput.dMaxWidth = existingInput.dMaxWidth;
            thisInput.bRight = existingInput.bRight;
            thisInput.bAutoInsert = true;
          }
          else
          {
            XYZ panelInsertion = DMUtil.InsertionPoint(panelOneLine);
            // The side is chosen by which side of the panel's insertion point the picked X falls
            // on.
            bool bWantRight = pointExplicit.X >= panelInsertion.X;

            // try to find an existing circuit on the same side
            GenerateBranchCircuit.Input sameSideAttached = null;
            foreach (GenerateBranchCircuit.Input attached in attachedInputs)
            {
              if (attached.bRight == bWantRight)
              {
                sameSideAttached = attached;
                break;
              }
            }

            if (sameSideAttached != null)
            {
              // same side exists — use its X coordinate, no wrap point pick
              XYZ snapPoint = new XYZ(sameSideAttached.pInsertion.X, pointExplicit.Y, 0);
              thisInput = new GenerateBranchCircuit.Input(snapPoint);
              thisInput.bUp = sameSideAttached.bUp;
              thisInput.dMaxWidth = sameSideAttached.dMaxWidth;
              thisInput.bRight = sameSideAttached.bRight;
              thisInput.bAutoInsert = true;
            }
            else
            {
              // no existing circuit on this side — pick wrap point
              XYZ pointWrap;
              // Only this path asks for a wrap point, because no circuit on this side can supply
              // width and direction.
              try { pointWrap = uiDoc.Selection.PickPoint("Specify wrap point and circuit direction relative to insertion point:"); }
              catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }

              thisInput = new GenerateBranchCircuit.Input(pointExplicit);
              thisInput.bUp = bUp;
              thisInput.dMaxWidth = Math.Abs(pointWrap.X - pointExplicit.X);
              thisInput.bRight = pointWrap.X >= pointExplicit.X;
              thisInput.bAutoInsert = true;
            }
          }
        }

        ret.Add(new InsertCircuitHelper(circuitsToInsert[0], thisInput));

        // primary insertion point for each circuit being inserted
        XYZ pFirstInsertion = thisInput.pInsertion;
        // Each later circuit is stepped one spacing from the previous one; with spacing 2,
        // negative Y stacking and a first point of (0,10), the next points are (0,8) and then
        // (0,6). GenerateAll may revise these Y values.
        for (int iCircuit = 1; iCircuit < circuitsToInsert.Count; iCircuit++)
        {
          XYZ pInsert;
          if (feederStacksByY)
          {
            double dSign = (feederStacksPositive ? circuitSpacing : -circuitSpacing);
            pInsert = new XYZ(pFirstInsertion.X, pFirstInsertion.Y + dSign, 0);
          }
          else
          {
            double dSign = (feederStacksPositive ? circuitSpacing : -circuitSpacing);
            pInsert = new XYZ(pFirstInsertion.X + dSign, pFirstInsertion.Y, 0);
          }

          GenerateBranchCircuit.Input input2 = new GenerateBranchCircuit.Input(pInsert);
          input2.bUp = thisInput.bUp;

          input2.dMaxWidth = thisInput.dMaxWidth;
          input2.bRight = thisInput.bRight;
          input2.bAutoInsert = thisInput.bAutoInsert;
          ret.Add(new InsertCircuitHelper(circuitsToInsert[iCircuit], input2));
          pFirstInsertion = pInsert;
        }

        return ret;
      }

      /// <summary>
      /// Helpers are handled in list order; when stacking by Y, every circuit after the first
      /// measurable one is moved just past the running extent, drawn, measured, and redrawn if it
      /// still crowds the earlier circuits.
      /// </summary>
      public static void GenerateAll(View viewOneLine, FamilyInstance panel, List<InsertCircuitHelper> helpers)
      {
        GenerateSingleLine.settings = new GenerateSingleLine.GenerateSettings(viewOneLine, true);
        double circuitSpacing = GenerateSingleLine.settings.CircuitVerticalSpacing;
        FamilyInstance panelOneLine = DeviceFromModel(panel, viewOneLine.Id);
        bool feederStacksByY;
        bool feederStacksPositive;
        GetFeederStackingDirection(panelOneLine, viewOneLine, out feederStacksByY, out feederStacksPositive);
        // track actual geometry of each generated circuit so subsequent insertions
        // are spaced from the prior circuit's real extent, not just an abstract offset.
        bool haveCircuitExtent = false;
        double generatedMin = 0;
        double generatedMax = 0;
        // suppress neighbor shifting while the circuits are generated
        bool prevSuppressShift = bSuppressShiftNeighborsOnRedraw;
        bSuppressShiftNeighborsOnRedraw = true;
        try
        {
          foreach (InsertCircuitHelper helper in helpers)
          {
            // place each subsequent circuit past the extent of those already generated
            if (haveCircuitExtent && feederStacksByY)
            {
              // This is a pre-placement based on the real extent so far: with positive stacking,
              // generatedMax 20 and spacing 2, Y becomes 22. X is left unchanged.
              helper.input.pInsertion = new XYZ(
                helper.input.pInsertion.X,
                feederStacksPositive ? (generatedMax + circuitSpacing) : (generatedMin - circuitSpacing),
                0);
            }
            bool bRotationSameAsParent = true;
            Device.SetDeviceInfoOnCircuit(helper.circuit);
            GenerateBranchCircuit.DoGenerate(viewOneLine, helper.circuit, helper.input, ref bRotationSameAsParent);
            // For horizontal stacking, the offsets from AutoCircuit stand as they are and no
            // extent is tracked.
            if (!feederStacksByY) continue;  // extents are only tracked for vertical stacking
            double circMin, circMax;
            // A circuit whose extent cannot be measured is skipped and does not widen the running
            // extent.
            if (!GetCircuitRowExtents(helper.circuit, viewOneLine, out circMin, out circMax)) continue;
            if (haveCircuitExtent)
            {
              // feederStacksByY branch here is always Y-stacking (guarded earlier)
              double desiredGap = feederStacksPositive ? (generatedMax + circuitSpacing - circMin) : (generatedMin - circuitSpacing - circMax);
              if (feederStacksPositive ? (desiredGap > .0001) : (desiredGap < -.0001))
              {
                helper.input.pInsertion = new XYZ(helper.input.pInsertion.X,
                  helper.input.pInsertion.Y + desiredGap, 0);
                // The old graphics must be erased before redrawing at the shifted point, or the
                // circuit would be drawn twice; the extents are then measured again.
                EraseCircuitFromView(helper.circuit, viewOneLine);
                Device.SetDeviceInfoOnCircuit(helper.circuit);
                GenerateBranchCircuit.DoGenerate(viewOneLine, helper.circuit, helper.input, ref bRotationSameAsParent);
                if (!GetCircuitRowExtents(helper.circuit, viewOneLine, out circMin, out circMax)) continue;
              }
            }
            // Keeps the union of all measured circuit extents along Y, so the next circuit clears
            // every earlier one and not just the last.
            generatedMin = haveCircuitExtent ? Math.Min(generatedMin, circMin) : circMin;
            generatedMax = haveCircuitExtent ? Math.Max(generatedMax, circMax) : circMax;
            haveCircuitExtent = true;
          }
        }
        finally
        {
          bSuppressShiftNeighborsOnRedraw = prevSuppressShift;
        }
      }

      // erase a single circuit's generated elements from the view before we regenerate.
      private static void EraseCircuitFromView(ElectricalSystem circuit, View viewOneLine)
      {
        // Feeder and branch elements are erased whenever they are owned by this view, while
        // devices also need this circuit as their PrimaryCircuit, so devices owned by other
        // circuits survive.
        Document doc = circuit.Document;
        DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);
        List<ElementId> ids = info.GetIdList("OL_Feeder");
        ids.AddRange(info.GetIdList("OL_BranchCircuit"));
        List<ElementId> ids2 = info.GetIdList("OL_Device");
        ids2.AddRange(info.GetIdList("OL_EOL"));

        List<ElementId> eraseIds = new List<ElementId>();
        foreach (ElementId id in ids)
        {
          FamilyInstance fi = doc.GetElement(id) as FamilyInstance;
          if (fi == null || !fi.IsValidObject) continue;
          if (fi.OwnerViewId != viewOneLine.Id) continue;
          eraseIds.Add(id);
        }
        foreach (ElementId id in ids2)
        {
          FamilyInstance fi = doc.GetElement(id) as FamilyInstance;
          if (fi == null || !fi.IsValidObject) continue;
          if (fi.OwnerViewId != viewOneLine.Id) continue;
          // only erase devices whose primary circuit is this circuit
          if (ElementInfo.GetOneLineInstanceDeviceInfo(fi).GetId("PrimaryCircuit") != circuit.Id) continue;
          eraseIds.Add(id);
        }
        // Removes ids that appear in more than one list, so each element is passed to Delete only
        // once.
        eraseIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(eraseIds));
        if (eraseIds.Count == 0) return;
        // The deletion runs in its own committed transaction, so the elements are gone before
        // DoGenerate redraws.
        using (Transaction tx = new Transaction(doc, "Erase circuit for relayout"))
        {
          tx.Start();
          doc.Delete(eraseIds);
          tx.Commit();
        }
      }

      private static void GetFeederStackingDirection(FamilyInstance panelOneLine, View viewOneLine, out bool stacksByY, out bool stacksPositive)
      {
        // The defaults are Y stacking in the negative direction; they stand when the panel is
        // missing or no qualifying feeder exists.
        stacksByY = true;
        stacksPositive = false;

        if (panelOneLine == null || !panelOneLine.IsValidObject)
          return;

        List<CircuitFeederOrderInfo> feederOrder = GetCircuitFeederOrder(panelOneLine, viewOneLine);

        // exclude Power Supply (fire-panel-only) circuits from influencing stacking —
        // when a Power Supply exists, circuits without anchored output channels produce
        // degenerate feeder start points (equal to panelInsertion) causing a negated vote.
        Document docStacking = panelOneLine.Document;
        feederOrder = feederOrder
          .Where(f =>
          {
            // A circuit id that no longer resolves to an ElectricalSystem is kept rather than
            // filtered out.
            ElectricalSystem afci = docStacking.GetElement(f.idCircuit) as ElectricalSystem;
            return afci == null || !OneLineDiagram.IsPanelOnlyFireAlarmCircuit(afci);
          })
          .ToList();

        if (feederOrder.Count == 0)
          return;

        // first feeder defines the initial stacking axis
        CircuitFeederOrderInfo first = feederOrder[0];
        double dx = Math.Abs(first.pFeederEnd.X - first.pFeederStart.X);
        double dy = Math.Abs(first.pFeederEnd.Y - first.pFeederStart.Y);

        // A tie such as dx = dy = 3 counts as horizontal, so circuits stack by Y; for example, a
        // feeder from (0,0) to (5,1) with the first device at Y=-3 below a panel at Y=0 gives
        // negative Y stacking.
        if (dx >= dy)
        {
          stacksByY = true;  // horizontal feeder → stack circuits vertically
          // derive direction from where the first device goes, not from the feeder
          // endpoint. compare the first device's Y against the panel's Y — new
          // circuits extend outward from the panel toward the first device.
          if (first.pFirstDevice != null)
          {
            XYZ panelInsertion = DMUtil.InsertionPoint(panelOneLine);
            stacksPositive = first.pFirstDevice.Y > panelInsertion.Y;
          }
          else
          {
            stacksPositive = first.pFeederEnd.Y > first.pFeederStart.Y;
          }
        }
        else
        {
          stacksByY = false;  // vertical feeder → stack circuits horizontally
          if (first.pFirstDevice != null)
          {
            XYZ panelInsertion = DMUtil.InsertionPoint(panelOneLine);
            stacksPositive = first.pFirstDevice.X > panelInsertion.X;
          }
          else
          {
            stacksPositive = first.pFeederEnd.X > first.pFeederStart.X;
          }
        }
        // At least two feeders must remain after filtering before the device-order pass may
        // override the direction found so far.
        if (feederOrder.Count < 2)
          return;

        // second pass: sort by in-box device position to detect inside-box layout direction
        List<CircuitFeederOrderInfo> byDevice = GetCircuitFirstDeviceOrder(panelOneLine, viewOneLine);
        if (byDevice.Count < 2)
          return;

        // Only the sign is overridden: the axis from the first feeder is kept, and the direction
        // comes from whether the last device in device order lies beyond the first one.
        CircuitFeederOrderInfo extremeFirst = byDevice[0];
        CircuitFeederOrderInfo extremeLast = byDevice[byDevice.Count - 1];

        // extreme circuits define how the stacking axis compares to the device axis:
        // if the last (extreme) device sits on the positive side, circuits at that
        // extreme should also stack positive — consistent with existing layout
        if (stacksByY)
        {
          stacksPositive = (extremeLast.pFirstDevice.Y > extremeFirst.pFirstDevice.Y);
        }
        else
        {
          stacksPositive = (extremeLast.pFirstDevice.X > extremeFirst.pFirstDevice.X);
        }
      }

      // compute the insertion point for a new circuit relative to existing circuits.
      private static XYZ AutoSpaceInsertionPoint(
        GenerateBranchCircuit.Input existingInput,
        BoundingBoxXYZ existingBounds,
        bool feederStacksByY,
        bool feederStacksPositive,
        double circuitSpacing)
      {
        // With no measured bounds, the step is one spacing from the reference insertion point; for
        // example, (4,10) with spacing 2 and negative Y stacking gives (4,8,0).
        if (existingBounds == null)
        {
          // no elements -- spacing anchor only, use the input insertion point
          if (feederStacksByY)
          {
            double dSign = (feederStacksPositive ? circuitSpacing : -circuitSpacing);
            return new XYZ(existingInput.pInsertion.X, existingInput.pInsertion.Y + dSign, 0);
          }
          else
          {
            double dSign = (feederStacksPositive ? circuitSpacing : -circuitSpacing);
            return new XYZ(existingInput.pInsertion.X + dSign, existingInput.pInsertion.Y, 0);
          }
        }

        // With bounds, the new point clears the outermost edge on the stacking side and keeps the
        // reference coordinate on the other axis; for example, Min.Y 4 and spacing 2 with negative
        // stacking give Y=2.
        if (feederStacksByY)
        {
          if (feederStacksPositive)
          {
            // circuits grow upward -- new one goes above the furthest upper extent
            return new XYZ(
              existingInput.pInsertion.X,
              existingBounds.Max.Y + circuitSpacing,
              0);
          }
          else
          {
            // circuits grow downward -- new one goes below the furthest lower extent
            return new XYZ(
              existingInput.pInsertion.X,
              existingBounds.Min.Y - circuitSpacing,
              0);
          }
        }
        else
        {
          if (feederStacksPositive)
          {
            // circuits grow rightward -- new one goes right of the furthest right extent
            return new XYZ(
              existingBounds.Max.X + circuitSpacing,
              existingInput.pInsertion.Y,
              0);
          }
          else
          {
            // circuits grow leftward -- new one goes left of the furthest left extent
            return new XYZ(
              existingBounds.Min.X - circuitSpacing,
              existingInput.pInsertion.Y,
              0);
          }
        }
      }

      // return the bounding box encompassing all currently-inserted circuits
      // across every feeder on this panel, filtering to only elements owned by
      // the current view
      private static BoundingBoxXYZ GetInsertedCircuitsBounds(FamilyInstance panel, View viewOneLine)
      {
        // Returns null when the panel has no MEP model, no circuit set or no measurable element;
        // merged boxes force Z to 0, since only X and Y are used.
        Document doc = panel.Document;
        BoundingBoxXYZ bounds = null;

        if (panel.MEPModel == null)
          return null;

        ISet<ElectricalSystem> circuits = panel.MEPModel.GetAssignedElectricalSystems();
        if (circuits == null)
          return null;

        foreach (ElectricalSystem circuit in circuits)
        {
          // skip fire-panel-only circuits, they should not factor into spacing
          if (OneLineDiagram.IsPanelOnlyFireAlarmCircuit(circuit))
            continue;

          // only count circuits that have been inserted into the one-line diagram
          GenerateBranchCircuit.Input exInput = GenerateBranchCircuit.CreateInput(viewOneLine, circuit);
          // Circuits that CreateInput cannot find in this view are not drawn there and are left
          // out of the bounds.
          if (exInput == null)
            continue;

          // gather branch circuit devices + feeder
          List<Tuple<FamilyInstance, FamilyInstance>> devs = GetDevicesOnCircuitInOneLine(circuit, viewOneLine.Id);

          foreach (Tuple<FamilyInstance, FamilyInstance> item in devs)
          {
            // Only the one-line instance is measured, and the paired model element in Item1 is
            // ignored.
            FamilyInstance dev = item.Item2;  // one-line device
            if (dev == null || !dev.IsValidObject)
              continue;

            BoundingBoxXYZ bb = DMUtil.BoundingBoxNotNull(dev, viewOneLine);
            if (bb == null)
              continue;

            if (bounds == null)
            {
              bounds = new BoundingBoxXYZ();
              bounds.Min = bb.Min;
              bounds.Max = bb.Max;
            }
            else
            {
              bounds.Min = new XYZ(Math.Min(bounds.Min.X, bb.Min.X), Math.Min(bounds.Min.Y, bb.Min.Y), 0);
              bounds.Max = new XYZ(Math.Max(bounds.Max.X, bb.Max.X), Math.Max(bounds.Max.Y, bb.Max.Y), 0);
            }
          }

          // Feeder graphics are added to the same union, so the spacing clears feeder lines as
          // well as devices.
          List<FamilyInstance> feeders = FeederFromCircuit(circuit, viewOneLine.Id);

          foreach (FamilyInstance feeder in feeders)
          {
            if (feeder == null || !feeder.IsValidObject)
              continue;

            BoundingBoxXYZ bb = DMUtil.BoundingBoxNotNull(feeder, viewOneLine);
            if (bb == null)
              continue;

            if (bounds == null)
            {
              bounds = new BoundingBoxXYZ();
              bounds.Min = bb.Min;
              bounds.Max = bb.Max;
            }
            else
            {
              bounds.Min = new XYZ(Math.Min(bounds.Min.X, bb.Min.X), Math.Min(bounds.Min.Y, bb.Min.Y), 0);
              bounds.Max = new XYZ(Math.Max(bounds.Max.X, bb.Max.X), Math.Max(bounds.Max.Y, bb.Max.Y), 0);
            }
          }
        }

        return bounds;
      }
    }

    public enum EndSecondaryDirection
    {
      None,
      Up,
      Down,
      Left,
      Right
    }
  }
}
