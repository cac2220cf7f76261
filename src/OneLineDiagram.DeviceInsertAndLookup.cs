using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
  public static partial class OneLineDiagram
  {
    #region INSERT ONE-LINE GRAPHIC

    public static void InsertDevice(UIDocument uidoc, string commandName, ElementId preSelectedPanelId = null)
    {
      Document currentDoc = uidoc.Document;
      Autodesk.Revit.DB.View viewBefore = uidoc.ActiveView;
      // Set when the command starts in a drafting view, so the scale check already done here is
      // not repeated near the end of the view-selection steps.
      bool activeViewIsOneLineGraphicsView = false;
      if (viewBefore.ViewType == ViewType.DraftingView)
      {
        // The scale check runs before the transaction group opens, so a failed check leaves
        // nothing to roll back.
        if (!CheckScale(currentDoc))
          return;
        activeViewIsOneLineGraphicsView = true;
      }
      FamilyInstance deviceModel = null;
      string graphic = "";
      string type = "";
      int nGroupId = 0;
      string fileName = "";
      bool isOneLineGraphicSaved = true;

      // Every sub-transaction made below is collected under one undo entry named after the
      // command; each exit path either rolls the group back or assimilates it.
      using (TransactionGroup t = new TransactionGroup(currentDoc, commandName))
      {
        t.Start();

        // Ask user to pick device and assemble list of elements under cursor
        // Find first FamilyInstance


        if (viewBefore.ViewType != ViewType.DraftingView)
        {
          try
          {
            // The first pick is offered only outside drafting views. ESC or an invalid operation
            // is swallowed and leaves deviceModel null, which sends the flow on to the list dialog
            // below.
            Reference r = uidoc.Selection.PickObject(ObjectType.Element, "Select device in model to insert in riser diagram or press ESC to select from a list:");
            ElementId id = r.ElementId;
            var el = currentDoc.GetElement(id);
            if (el != null)
            {
              deviceModel = el as FamilyInstance;
            }
          }
          catch (Autodesk.Revit.Exceptions.OperationCanceledException)
          {
          }
          catch (Autodesk.Revit.Exceptions.InvalidOperationException)
          {
          }
        }


        // Also reached when the picked element is not a FamilyInstance, because the "as" cast then
        // yields null.
        if (deviceModel == null || deviceModel.IsValidObject == false)
        {
          // UPDATED THIS FUNCTION TO ALSO SELECT DISTRIBUTION EQUIPMENT AND MOTOR LOADS, which then may or may not select a new one line graphic.

          using (new Caches())
          {
            UIForm.InsertDistributionEquipmentModel InsertDistributionEquipmentModel = null;
            UIForm.InsertDistributionEquipmentViewModel InsertDistributionEquipmentViewModel = null;
            UIForm.InsertDistributionEquipment cMapping = null;
            // The dialog's model and view model are built while these caches are alive; the caches
            // are disposed before the dialog is shown.
            using (new DistributionEquipment.Caches(true))
            {
              using (new ElementInfo.FamilyInfoCache())
              {
                InsertDistributionEquipmentModel = new UIForm.InsertDistributionEquipmentModel(currentDoc);
                // A panel passed in by the caller is preselected in the dialog; null and
                // InvalidElementId both mean no preselection.
                if (preSelectedPanelId != null && preSelectedPanelId != ElementId.InvalidElementId)
                {
                  InsertDistributionEquipmentModel.ID = preSelectedPanelId;
                }
                try
                {
                  InsertDistributionEquipmentViewModel = new UIForm.InsertDistributionEquipmentViewModel(InsertDistributionEquipmentModel, currentDoc);
                }
                catch (Exception)
                {
                  t.RollBack();
                  return;
                }
                cMapping = new UIForm.InsertDistributionEquipment(InsertDistributionEquipmentViewModel);
              }
            }
            // A cancelled dialog or a dialog that returns no element id cancels the whole command.
            if (cMapping == null || cMapping.ShowDialog() != true || InsertDistributionEquipmentModel.ID == null)
            {
              t.RollBack();
              return;
            }
            // The user can ask to pick in the model from the dialog. Unlike the first pick, ESC
            // here cancels the whole command.
            if (cMapping.SelectFromModel)
            {
              try
              {
                Reference r = uidoc.Selection.PickObject(ObjectType.Element, "Select device in model to insert in riser diagram:");
                ElementId id = r.ElementId;
                var el = currentDoc.GetElement(id);
                if (el != null)
                {
                  deviceModel = el as FamilyInstance;
                }
              }
              catch (Autodesk.Revit.Exceptions.OperationCanceledException)
              {
                t.RollBack();
                return;
              }
              catch (Autodesk.Revit.Exceptions.InvalidOperationException)
              {
                t.RollBack();
                return;
              }
            }
            else
            {
              // On the list path the graphic chosen in the dialog is kept. Clearing
              // isOneLineGraphicSaved skips the second graphic dialog further down. graphic and
              // fileName both come from the same File value, and a missing graphic leaves them "".
              graphic = InsertDistributionEquipmentModel.OneLineGraphic?.File ?? "";
              type = InsertDistributionEquipmentModel.OneLineType;
              nGroupId = InsertDistributionEquipmentModel.OneLineGraphic?.GroupId ?? 0; // Panels only
              fileName = InsertDistributionEquipmentModel.OneLineGraphic?.File ?? ""; // Taps only
              deviceModel = currentDoc.GetElement(InsertDistributionEquipmentModel.ID) as FamilyInstance;
              isOneLineGraphicSaved = false;
            }
            // Checks both paths. The starting view is restored before the message so the user is
            // not left in another view.
            if (deviceModel == null || deviceModel.IsValidObject == false)
            {
              uidoc.ActiveView = viewBefore;
              DMUtil.MessageBox("Wrong type of element selected.");

              t.RollBack();
              return;
            }
          }
        }

        // If current active view is not a riser diagram, ask user to select view to continue to.

        if (currentDoc.ActiveView.ViewType != ViewType.DraftingView)
        {

          // Get cached drafting view name

          DMElementInfo oInfo = ElementInfo.GetDocumentInfo(currentDoc);
          // A cached default drafting view name is read from document info; the value "None" skips
          // the automatic search.
          string sCachedDefaultViewName = oInfo.GetString("OLD_drafting_view_Fire");
          //Prjoect specific view if the parameter has value
          if (sCachedDefaultViewName != "None")
          {
            List<object> oCategoryLineStyleList = new List<object>();
            // Get Views by filter
            FilteredElementCollector collector = new FilteredElementCollector(currentDoc);
            collector.OfClass(typeof(ViewDrafting));
            foreach (Element elem in collector)
            {
              ViewDrafting vd = elem as ViewDrafting;
              ViewWrapper view = new ViewWrapper(vd);
              // Views are matched by the ViewWrapper text, the same text the selection list below
              // shows. Templates are excluded, and the first match becomes active.
              if (vd != null && view.ToString() == sCachedDefaultViewName && !vd.IsTemplate)
              {
                uidoc.ActiveView = vd;
                break;
              }
            }
          }

        }

        // Becomes true once the user's picked drafting view is stored as the default. From then
        // on, early exits assimilate instead of rolling back, so that setting is kept even when
        // nothing is inserted.
        bool bReapplyDefaultDraftingView = false;
        if (currentDoc.ActiveView.ViewType != ViewType.DraftingView)
        {
          // When the command started in a drafting view, it returns there rather than prompting
          // again.
          if (viewBefore.ViewType == ViewType.DraftingView)
          {
            uidoc.ActiveView = viewBefore;
          }
          else
          {
            // Ask user to pick element in view

            try
            {
              // The picked reference is not read; only the active view after the prompt is checked
              // below. Any exception, ESC included, falls through to that check.
              Reference r = uidoc.Selection.PickObject(ObjectType.Element, "Select element in riser diagram drafting view or press ESC to select view from a list:");
            }
            catch (System.Exception)
            {
              // DOING NOTHING
            }

            // If selected view is not a riser diagram, ask user to select view to continue to.

            if (currentDoc.ActiveView.ViewType != ViewType.DraftingView)
            {
              // Open all drafting view names for user to select

              List<object> oCategoryLineStyleList = new List<object>();
              FilteredElementCollector collector = new FilteredElementCollector(currentDoc);
              collector.OfClass(typeof(ViewDrafting));
              foreach (Element elem in collector)
              {
                ViewDrafting vd = elem as ViewDrafting;
                if (vd != null && vd.IsTemplate == false)
                {
                  oCategoryLineStyleList.Add(new ViewWrapper(vd));
                }
              }
              // Without any non-template drafting view there is nothing to insert into, so the
              // command ends with a message.
              if (oCategoryLineStyleList.Count == 0)
              {
                DMUtil.MessageBox("No drafting views exist in this model.");
                t.RollBack();
                return;
              }

              // The comparer is disposed once the list is sorted.
              using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
              {
                oCategoryLineStyleList.Sort(comparer);
              }

              var lineVM = new UIForm.SelectDraftingViewModel();
              var viewVM = new UIForm.SelectDraftingViewViewModel(
                  lineVM, oCategoryLineStyleList,
                  currentDoc, "Set as default " + ViewLabelName + " view");
              var lines = new UIForm.SelectDraftingView(viewVM, currentDoc);
              if (lines.ShowDialog() != true || lineVM.Item == null)
              {
                t.RollBack();
                return;
              }

              // A selection that is not a ViewWrapper is treated like a cancel.
              if (!(lineVM.Item is ViewWrapper xValue))
              {
                t.RollBack();
                return;
              }

              uidoc.ActiveView = xValue.v;
            }
            else
            {
              // The drafting view reached through the pick prompt is stored as the default, which
              // marks the group for assimilation on every later exit.
              bReapplyDefaultDraftingView = true;
              SetAsDefaultDraftingView(currentDoc, uidoc.ActiveView as ViewDrafting);
            }
          }

          // Check scale

          if (activeViewIsOneLineGraphicsView == false && CheckScale(currentDoc) == false)
          {
            t.RollBack();
            return;
          }
        }

        // From here viewBefore holds the target drafting view; the duplicate check and the circuit
        // redraw both use it.
        viewBefore = currentDoc.ActiveView;

        // Check to see if device is already on the current riser diagram

        FamilyInstance deviceFamilyInstance = DeviceFromModel(deviceModel, viewBefore.Id);
        // Each device may appear once per drafting view. The existing graphic is highlighted
        // instead of a second one being inserted.
        if (deviceFamilyInstance != null)
        {
          if (bReapplyDefaultDraftingView)
          {
            t.Assimilate();
          }
          else
          {
            t.RollBack();
          }
          DMUtil.HighlightDevice(uidoc, deviceFamilyInstance.Id, deviceModel.Name + " is already inserted in this drafting view. It cannot be inserted again.");
          return;
        }

        // Ask user to pick graphic and insertion point

        if (isOneLineGraphicSaved == true)
        {
          EquipmentGraphics.Group.GroupType equipmentType = EquipmentGraphics.Group.GetGroupType(deviceModel);
          using (new Caches())
          {
            UIForm.InsertDistributionEquipmentGraphicOnlyModel InsertDistributionEquipmentGraphicOnlyModel = new UIForm.InsertDistributionEquipmentGraphicOnlyModel(currentDoc, equipmentType);
            InsertDistributionEquipmentGraphicOnlyModel.SetFamily(deviceModel);

            UIForm.InsertDistributionEquipmentGraphicOnlyViewModel InsertDistributionEquipmentGraphicOnlyViewModel = new UIForm.InsertDistributionEquipmentGraphicOnlyViewModel();
            // Init returning false ends the command without showing the dialog.
            if (!InsertDistributionEquipmentGraphicOnlyViewModel.Init(InsertDistributionEquipmentGraphicOnlyModel, currentDoc))
            {
              if (bReapplyDefaultDraftingView)
              {
                t.Assimilate();
              }
              else
              {
                t.RollBack();
              }
              return;
            }
            UIForm.InsertDistributionEquipmentGraphicOnly cMapping = new UIForm.InsertDistributionEquipmentGraphicOnly(InsertDistributionEquipmentGraphicOnlyViewModel);
            if (cMapping.ShowDialog() != true)
            {
              if (bReapplyDefaultDraftingView)
              {
                t.Assimilate();
              }
              else
              {
                t.RollBack();
              }
              return;
            }
            graphic = InsertDistributionEquipmentGraphicOnlyModel.OneLineGraphic.File;
            type = InsertDistributionEquipmentGraphicOnlyModel.OneLineType;
            nGroupId = InsertDistributionEquipmentGraphicOnlyModel.OneLineGraphic.GroupId; // Panels only
            fileName = InsertDistributionEquipmentGraphicOnlyModel.OneLineGraphic.File; // Taps only
          }
        }
        // An empty graphic path means no graphic file was chosen, so there is nothing to place.
        if (graphic == "")
        {
          if (bReapplyDefaultDraftingView)
          {
            t.Assimilate();
          }
          else
          {
            t.RollBack();
          }
          return;
        }

        // A null or invalid result means no graphic was placed, and the command ends without
        // linking anything.
        deviceFamilyInstance = InsertGraphicFamilyPrompt(graphic, type, uidoc.Application);
        if (deviceFamilyInstance == null || deviceFamilyInstance.IsValidObject == false)
        {
          if (bReapplyDefaultDraftingView)
          {
            t.Assimilate();
          }
          else
          {
            t.RollBack();
          }
          return;
        }

        // UPDATING SHARED PARAMETERS IN DEVICE FAMILY INSTANCE OR DISTRIBUTION EQUIPMENT SCHEMA MAPPINGS

        LinkNewGraphicToDistributionEquipment(deviceModel, deviceFamilyInstance, nGroupId, fileName);

        // AFTER INSERTING DEVICE, ERASE CIRCUIT ON CURRENT DRAFTING VIEW, THEN INSERT ALL CIRCUITS AGAIN

        EraseCircuitsAndFeeders(deviceModel, viewBefore);
        // The device's circuits are erased first and then redrawn, so they connect to the new
        // graphic instead of being drawn twice.
        InsertCircuitsAndFeeders(deviceModel, deviceFamilyInstance, viewBefore);

        t.Assimilate();
      }
    }

    #endregion

    #region Instance Queries

    #region Main Units of Interest (Instances !!!!)


    /// <summary>
    /// Resolves a one-line graphic to its model device through the info stored on the graphic. It
    /// returns null for a null or deleted graphic, for a graphic not flagged "bOneLineDevice", and
    /// when the stored id no longer resolves to a FamilyInstance.
    /// </summary>
    public static FamilyInstance DeviceModelFromOneLine(FamilyInstance deviceOneLine)
    {
      if (deviceOneLine == null || deviceOneLine.IsValidObject == false)
      {
        return null;
      }

      // 1 - Get Stored Parameters

      DMElementInfo oInfo = ElementInfo.GetOneLineInstanceDeviceInfo(deviceOneLine);
      if (!oInfo.GetBool("bOneLineDevice"))
      {
        return null;
      }
      Element e = deviceOneLine.Document.GetElement(oInfo.GetId("idOneLineDevice"));
      return e as FamilyInstance;
    }

    /// <summary>
    /// Resolves a one-line circuit graphic to its ElectricalSystem. The graphic must carry the
    /// feeder flag or the branch-circuit flag, and otherwise null is returned.
    /// </summary>
    public static ElectricalSystem CircuitModelFromOneLine(FamilyInstance circuitOneLine)
    {
      if (circuitOneLine == null || circuitOneLine.IsValidObject == false)
      {
        return null;
      }

      // 1 - Get Stored Parameters

      DMElementInfo oInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(circuitOneLine);
      if (oInfo.GetBool("bOneLineFeeder") == false && oInfo.GetBool("bOneLineBranchCircuit") == false)
      {
        return null;
      }
      Element e = circuitOneLine.Document.GetElement(oInfo.GetId("idCircuit"));
      return e as ElectricalSystem;
    }

    /// <summary>
    /// Unlike CircuitModelFromOneLine, no feeder or branch flag is checked; whatever the stored
    /// "idCircuit" resolves to is returned if it is an ElectricalSystem.
    /// </summary>
    public static ElectricalSystem BranchCircuitModelFromOneLine(FamilyInstance circuitOneLine)
    {
      if (circuitOneLine == null || circuitOneLine.IsValidObject == false)
      {
        return null;
      }

      // 1 - Get Stored Parameters

      DMElementInfo oInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(circuitOneLine);
      Element e = circuitOneLine.Document.GetElement(oInfo.GetId("idCircuit"));

      return e as ElectricalSystem;
    }

    /// <summary>
    /// Finds the graphic for a model device on one view in two stages. The ids stored on the device
    /// under "OL_Device" are tried first, each accepted only if that view owns it. If none match,
    /// every detail component FamilyInstance in the view is mapped back through
    /// DeviceModelFromOneLine and compared by id. The first match wins, and a null device returns
    /// null.
    /// </summary>
    public static FamilyInstance DeviceFromModel(FamilyInstance deviceModel, ElementId idViewToCheckOn)
    {
      if (deviceModel != null)
      {
        Document doc = deviceModel.Document;

        // 1 - Check PanelInfoMap

        DMElementInfo oDeviceInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(deviceModel);
        foreach (ElementId id in oDeviceInfo.GetIdList("OL_Device"))
        {
          FamilyInstance fi = doc.GetElement(id) as FamilyInstance;
          if (fi != null && fi.OwnerViewId == idViewToCheckOn)
          {
            return fi;
          }
        }

        // 2 - Check all FamilyInstances

        FilteredElementCollector oOneLineCollector = new FilteredElementCollector(doc, idViewToCheckOn);
        oOneLineCollector.OfCategory(BuiltInCategory.OST_DetailComponents);
        oOneLineCollector.OfClass(typeof(FamilyInstance));

        foreach (FamilyInstance oFamilyInstance in oOneLineCollector.Cast<FamilyInstance>())
        {
          FamilyInstance fam = DeviceModelFromOneLine(oFamilyInstance);
          if (fam != null && fam.Id == deviceModel.Id)
          {
            return oFamilyInstance;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Only the ids stored on the circuit under "OL_EOL" are searched; unlike DeviceFromModel,
    /// there is no fallback scan of the view.
    /// </summary>
    public static FamilyInstance GetEOLDevice(ElectricalSystem circuit, ElementId idViewToCheckOn)
    {
      if (circuit != null)
      {
        Document doc = circuit.Document;

        // 1 - Check ElectricalSystemInfo

        DMElementInfo oCircuitInfo = ElementInfo.GetCircuitInfo(circuit);
        foreach (ElementId id in oCircuitInfo.GetIdList("OL_EOL"))
        {
          FamilyInstance fi = doc.GetElement(id) as FamilyInstance;
          if (fi != null && fi.OwnerViewId == idViewToCheckOn)
          {
            return fi;
          }
        }
      }
      return null;
    }

    #endregion

    #region Insert From External File

    /// <summary>
    /// Loads a graphic file's family type into the current document and places one instance. If
    /// pInsertion is null, placement goes through DMUtil.InsertSingleFamilyInstance; otherwise the
    /// instance is created at pInsertion on viewToCreateOn. Parameters and tags are then copied
    /// from the graphic file. It returns the new instance or null.
    /// </summary>
    public static FamilyInstance InsertGraphicFamily(string sGraphic,
                                                      string sType,
                                                      Autodesk.Revit.UI.UIApplication uiapp,
                                                      XYZ pInsertion,
                                                      View viewToCreateOn,
                                                      ref bool bDisplayError)
    {
      // Look for one-line graphic element type in current document (no linked)
      // Insert graphic instance

      Document doc;
      // The document comes from the UI application when one is given; the view's document is used
      // only when uiapp is null.
      if (uiapp != null)
      {
        doc = uiapp.ActiveUIDocument.Document;
      }
      else if (viewToCreateOn != null)
      {
        doc = viewToCreateOn.Document;
      }
      else
      {
        return null; // We shouldn't ever have a situation where both are null
      }

      // 1 - Load one-line graphic family into current model

      Clocks.ClockS("InsertGraphicFamily.Open");

      // cachedList will be non-null if an editor is active (true) and we want to open/close in that case.
      // Otherwise, the user may have opened a one-line project file for sake of editing the one-line project file.
      bool bHasEditorCache = false;
      // A non-null project cache means the opened graphic documents belong to that cache, so none
      // of the Close calls below run.
      if (OpenedGraphicProjectCache != null)
      {
        bHasEditorCache = true;
      }
      Document graphicDoc = OpenProjectFileCached(sGraphic, doc);
      try
      {
        // Tags go on viewToCreateOn only when an explicit point and view are both given; otherwise
        // they go on the active view.
        View viewForTags = (pInsertion != null && viewToCreateOn != null) ? viewToCreateOn : doc.ActiveView;

        FamilyInstance graphicTemplate;
        FamilySymbol graphicType = LoadGraphic(graphicDoc, sGraphic, doc, sType, bDisplayError, out graphicTemplate);

        Clocks.ClockE("InsertGraphicFamily.Open");

        // If the type cannot be loaded, the graphic document is closed without saving and the
        // caller's ref flag is cleared.
        if (graphicType == null || graphicType.IsValidObject == false)
        {
          if (graphicDoc != null && bHasEditorCache == false)
          {
            graphicDoc.Close(false);
          }
          bDisplayError = false;
          return null;
        }

        // 2 - Insert graphic instance

        FamilyInstance graphicFoundOrInserted = null;
        if (pInsertion == null)
        {
          graphicFoundOrInserted = DMUtil.InsertSingleFamilyInstance(graphicType, uiapp);
          if (graphicFoundOrInserted == null || graphicFoundOrInserted.IsValidObject == false)
          {
            if (graphicDoc != null && bHasEditorCache == false)
            {
              graphicDoc.Close(false);
            }
            return null;
          }
        }
        else
        {
          // Insert new instance of one-line graphic

          Clocks.ClockS("InsertGraphicFamily.NewFamilyInstance");
          using (Transaction t = new Transaction(doc, "NewFamilyInstance"))
          {
            bool hasTransaction = t.StartIfModifiable(doc);
            // Revit requires a family type to be activated before instances of it are created.
            if (graphicType.IsActive == false)
            {
              graphicType.Activate();
            }
            graphicFoundOrInserted = viewToCreateOn.Document.Create.NewFamilyInstance(pInsertion, graphicType, viewToCreateOn);
            // The flag returned by StartIfModifiable is handed to CommitIfStarted, and the same
            // pair is used for each later step.
            t.CommitIfStarted(doc, hasTransaction);
          }
          Clocks.ClockE("InsertGraphicFamily.NewFamilyInstance");
        }

        // 3 - Copy Parameter Values, and insert proper tags.

        if (graphicDoc != null)
        {
          FilteredElementCollector oInstanceCollector = new FilteredElementCollector(graphicDoc);
          oInstanceCollector.OfCategory(BuiltInCategory.OST_DetailComponents);
          oInstanceCollector.OfClass(typeof(FamilyInstance));

          if (oInstanceCollector.Count() != 0)
          {
            // The first detail component in the graphic file serves as the template. It replaces
            // the template returned by LoadGraphic and is the source of copied parameters and of
            // the tag origin.
            Element e = oInstanceCollector.First();
            graphicTemplate = e as FamilyInstance;
            if (graphicTemplate != null)
            {
              Clocks.ClockS("InsertGraphicFamily.CopyParameters");
              using (Transaction t = new Transaction(doc, "CopyParameters"))
              {
                bool hasTransaction = t.StartIfModifiable(doc);
                DMUtil.CopySharedAndFamilyParameters(graphicFoundOrInserted, graphicTemplate);
                t.CommitIfStarted(doc, hasTransaction);
              }
              Clocks.ClockE("InsertGraphicFamily.CopyParameters");
            }
          }

          Clocks.ClockS("InsertGraphicFamily.TagLoop");

          List<TagInfoCacheEntry> tagsInOneLineToCreate;
          // With no cache, tag layouts are read from the file on every call. With a cache, a
          // graphic path is read once and reused.
          if (GraphicFileTagsCache == null ||
              !GraphicFileTagsCache.TryGetValue(sGraphic, out tagsInOneLineToCreate))
          {
            tagsInOneLineToCreate = new List<TagInfoCacheEntry>();

            // For each tag not tagging an invalid element on a line,
            // create same tag type on device inside the graphic's view, with same offset from device.

            XYZ insertPoint = DMUtil.InsertionPoint(graphicTemplate);

            FilteredElementCollector tagCollector = new FilteredElementCollector(graphicDoc);
            tagCollector.OfCategory(BuiltInCategory.OST_DetailComponentTags);
            tagCollector.OfClass(typeof(IndependentTag));
            foreach (Element elemTag in tagCollector)
            {
              IndependentTag itGraphicTemplate = elemTag as IndependentTag;
              if (itGraphicTemplate != null)
              {
                // The tag's type is read through its type parameter, and its family is loaded into
                // the current document by family and type name. Tags whose family cannot be loaded
                // are skipped.
                FamilySymbol tagGraphicType = (FamilySymbol)graphicDoc.GetElement(DMUtil.GetParamId(itGraphicTemplate, BuiltInParameter.ELEM_TYPE_PARAM));
                FamilySymbol fsTag = LoadFamily(doc, tagGraphicType.Family.Name, tagGraphicType.Name, "", false, true);
                if (fsTag != null)
                {
                  // The offset is the tag head minus the template's insertion point. For example,
                  // a template at (10,5,0) with a tag head at (12,8,0) gives (2,3,0).
                  var cacheEntry = new TagInfoCacheEntry()
                  {
                    familySymbolTag = fsTag,
                    tagOffsetFromGraphic = itGraphicTemplate.TagHeadPosition - insertPoint,
                    itGraphicTemplate = itGraphicTemplate
                  };
                  tagsInOneLineToCreate.Add(cacheEntry);
                }
              }
            }

            if (GraphicFileTagsCache != null)
            {
              GraphicFileTagsCache[sGraphic] = tagsInOneLineToCreate;
            }
          }

          XYZ graphicFoundOrInsertedPoint = DMUtil.InsertionPoint(graphicFoundOrInserted);

          foreach (TagInfoCacheEntry cacheEntry in tagsInOneLineToCreate)
          {
            // Revit 2015 needs to have a transaction everytime it creates a new tag in a
            // currently activeview.
            using (Transaction t = new Transaction(doc, "Insert Single-Line Graphic"))
            {
              bool hasTransaction = t.StartIfModifiable(doc);
              // The new tag is placed at the new instance's insertion point plus the stored
              // offset. With the offset (2,3,0) and an instance at (100,50,0), the tag head goes
              // to (102,53,0).
              CreateTag(doc,
                viewForTags.Id,
                graphicFoundOrInserted,
                cacheEntry.familySymbolTag.Id,
                graphicFoundOrInsertedPoint + cacheEntry.tagOffsetFromGraphic,
                cacheEntry.itGraphicTemplate);
              t.CommitIfStarted(doc, hasTransaction);
            }
          }
          Clocks.ClockE("InsertGraphicFamily.TagLoop");

          // 4 - Close temp project

          Clocks.ClockS("InsertGraphicFamily.Close");
          // Close(false) discards changes to the graphic file. It is skipped when the editor cache
          // owns the document.
          if (bHasEditorCache == false)
          {
            graphicDoc.Close(false);
          }
          Clocks.ClockE("InsertGraphicFamily.Close");
        }

        return graphicFoundOrInserted; // Return new one-line graphic instance (on drafting view)
      }
      finally
      {
        // A fallback for early returns and exceptions: the graphic document is closed only if it
        // is still valid, and a failure while closing is ignored.
        if (bHasEditorCache == false && graphicDoc != null && graphicDoc.IsValidObject)
        {
          try
          {
            graphicDoc.Close(false);
          }
          catch
          {
          }
        }
      }
    }

    /// <summary>
    /// Swaps an existing graphic instance to the type loaded from a graphic file, then recopies
    /// parameters and rebuilds tags. It returns true only when the type actually changed; the same
    /// type, a failed load, or an element that cannot be modified all return false.
    /// </summary>
    public static bool UpdateGraphicFamily(FamilyInstance instanceToUpdate,
                                                string sGraphic,
                                                string sType)
    {
      Document model = instanceToUpdate.Document;

      if (instanceToUpdate.CanModifyOrReport() == false)
      {
        return false;
      }

      // 1 - Load one-line graphic family into current model

      bool bHasOneLineGraphicsFamilyChanged = false;

      bool bHasEditorCache = false;
      if (OpenedGraphicProjectCache != null)
      {
        bHasEditorCache = true;
      }
      Document graphicDoc = OpenProjectFileCached(sGraphic, model);
      try
      {
        View viewForTags = model.ActiveView;
        // Tags are rebuilt on the instance's owner view when it is view-specific, and otherwise on
        // the active view.
        if (instanceToUpdate.ViewSpecific && instanceToUpdate.OwnerViewId != ElementId.InvalidElementId)
        {
          viewForTags = model.GetElement(instanceToUpdate.OwnerViewId) as View;
        }

        FamilyInstance graphicTemplate;
        FamilySymbol graphicType = LoadGraphic(graphicDoc, sGraphic, model, sType, true, out graphicTemplate);
        if (graphicType != null && graphicType.IsValidObject == true)
        {
          // Types are compared by integer id. An instance already using the loaded type is left
          // untouched, and the method returns false.
          if (instanceToUpdate.Symbol.Id.GetIntValue() != graphicType.Id.GetIntValue())
          {
            DMElementInfo oInstanceInfo = ElementInfo.GetElementInfoReadOnly(instanceToUpdate);

            // Replace graphic type with valid-project type

            using (Transaction t = new Transaction(model, "UpdateGraphicFamily"))
            {
              // Start is called directly, unlike the StartIfModifiable calls in
              // InsertGraphicFamily, so no other transaction may be open on the document when this
              // runs.
              t.Start();
              if (graphicType.IsActive == false)
              {
                graphicType.Activate();
              }
              instanceToUpdate.Symbol = graphicType;

              // DELETE ANY OVERHANGING TAGS ON OLD ONE-LINE GRAPHIC (DUE TO IT OVERHANGING IN THE PREVIOUS ADAPTIVE COMPONENTS)

              ICollection<ElementId> ids = instanceToUpdate.GetDependentElements(
                  new ElementClassFilter(typeof(IndependentTag)));
              foreach (ElementId idTemp in ids)
              {
                Element elemTag = model.GetElement(idTemp);
                IndependentTag itTag = elemTag as IndependentTag;
                if (itTag != null)
                {
                  try
                  {
                    // A tag that cannot be deleted raises ArgumentException, which is ignored so
                    // the remaining tags are still processed.
                    model.Delete(idTemp);
                  }
                  catch (System.ArgumentException)
                  {
                    // DO NOTHING
                  }
                }
              }

              t.Commit();
            }

            if (graphicDoc != null)
            {
              // 3 - Copy Parameter Values, and insert proper tags.

              FilteredElementCollector oInstanceCollector = new FilteredElementCollector(graphicDoc);
              oInstanceCollector.OfCategory(BuiltInCategory.OST_DetailComponents);
              oInstanceCollector.OfClass(typeof(FamilyInstance));

              if (oInstanceCollector.Count() != 0)
              {
                Element e = oInstanceCollector.First();
                graphicTemplate = e as FamilyInstance;
                if (graphicTemplate != null)
                {
                  using (Transaction t = new Transaction(model, "CopyParameters"))
                  {
                    t.Start();
                    DMUtil.CopySharedAndFamilyParameters(instanceToUpdate, graphicTemplate);
                    t.Commit();
                  }
                }
              }

              FilteredElementCollector temp = new FilteredElementCollector(model);
              temp.OfClass(typeof(Family));

              FilteredElementCollector oCollector = new FilteredElementCollector(graphicDoc);
              oCollector.OfCategory(BuiltInCategory.OST_DetailComponentTags);
              oCollector.OfClass(typeof(IndependentTag));
              IndependentTag itFamilyGraphicTag = null;
              // No tag cache is used here, so the graphic file's tags are read on every update.
              foreach (Element elemTag in oCollector)
              {
                itFamilyGraphicTag = elemTag as IndependentTag;

                if (itFamilyGraphicTag != null)
                {
                  FamilySymbol fsGraphicTag = (FamilySymbol)graphicDoc.GetElement(DMUtil.GetParamId(itFamilyGraphicTag, BuiltInParameter.ELEM_TYPE_PARAM));
                  FamilySymbol fsModelTag = LoadFamily(model, fsGraphicTag.Family.Name, fsGraphicTag.Name, "", false, true);

                  if (fsModelTag != null)
                  {
                    using (Transaction t = new Transaction(model, "Insert Single-Line Graphic"))
                    {
                      t.Start();
                      // The new tag is placed at the instance's insertion point plus the tag's
                      // offset from the template inside the graphic file, the same rule
                      // InsertGraphicFamily uses.
                      CreateTag(model,
                                viewForTags.Id,
                                instanceToUpdate,
                                fsModelTag.Id,
                                DMUtil.InsertionPoint(instanceToUpdate) + (itFamilyGraphicTag.TagHeadPosition - DMUtil.InsertionPoint(graphicTemplate)),
                                itFamilyGraphicTag);
                      t.Commit();
                    }
                  }
                }
              }
            }
            // Set after the type swap whether or not the graphic document was available to copy
            // parameters and tags from.
            bHasOneLineGraphicsFamilyChanged = true;
          }
        }
      }
      finally
      {
        if (bHasEditorCache == false && graphicDoc != null && graphicDoc.IsValidObject)
        {
          try
          {
            graphicDoc.Close(false);
          }
          catch
          {
          }
        }
      }
      return bHasOneLineGraphicsFamilyChanged;
    }

    #endregion

    #endregion
  }
}
