using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using System;
using Autodesk.Revit.DB.Electrical;
using static ZallaNix.GenerateSingleLine.GenerateSettings;

using Document = Autodesk.Revit.DB.Document;
#if REVIT2023 || REVIT2024 || REVIT2025 || REVIT2026
using ElementId = Autodesk.Revit.DB.ElementId;
#endif

namespace ZallaNix
{
/// <summary>
/// Helpers for One-line Diagram Generation and Linking
/// </summary>
  public static partial class OneLineDiagram
  {
/// <summary>
/// Unset parameters in an FamilyInstance of the OneLine Details (not Linked).
/// </summary>
/// <param name="fiOneLineNotLinked">One Line Family instance</param>
    public static void ClearData(FamilyInstance fiOneLineNotLinked)
    {
      foreach (Parameter parameter in fiOneLineNotLinked.Parameters)
      {
        if (parameter.IsShared && !parameter.IsReadOnly)
        {
          Definition definition = parameter.Definition;
          if ((definition is InternalDefinition internalDefinition) && internalDefinition.BuiltInParameter == BuiltInParameter.INVALID && internalDefinition.GetGroupTypeId().IsValidObject)
          {
            if (parameter.StorageType == StorageType.Integer)
            {
              parameter.Set(0);
              continue;
            }
            if (parameter.StorageType == StorageType.Double)
            {
              parameter.Set(0.0);
              continue;
            }
            if (parameter.StorageType == StorageType.String)
            {
              if (!(!(internalDefinition.Name == "DMER_Panel_Name") && !(internalDefinition.Name == "DMET_Instance_CircuitDescription") && !(internalDefinition.Name == "DMER_Panel")) || internalDefinition.Name == "DMER_Circuit_Number")
              {
                string sName = parameter.AsString() ?? "";
                if ((sName.Length == 0 || sName.First() != '?') || sName.Last() != '?')
                  parameter.Set("? " + sName + " ?");
                continue;
              }
              parameter.Set("?");
            }
          }
        }
      }
    }

    /// <summary>
    /// Find a non-shared parameter by name.
    /// </summary>
    static Parameter FindNonSharedByName(Element oneLineDetail, string sName, StorageType stSource, ref Dictionary<string, Parameter> dictByName)
    {
      if(dictByName == null )
      {
        dictByName = new Dictionary<string, Parameter>();
        // Scan all parameters on the Revit Object.
        // For parameters that are not built-in, add a name and parameter to the dictionary.
        foreach (Parameter parameter in oneLineDetail.Parameters)
        {
          if (parameter.Definition is InternalDefinition internalDefinition
          && internalDefinition.BuiltInParameter == BuiltInParameter.INVALID)
          {
            if (!dictByName.ContainsKey(internalDefinition.Name))
            {
              dictByName.Add(internalDefinition.Name, parameter);
            }
          }
        }
      }
      Parameter param;
      if (dictByName.TryGetValue(sName, out param))
      {
        if (param.StorageType == stSource)
        {
          return param;
        }
      }

      return null;
    }

/// <summary>
/// Transfer data from a model object to a "One-line diagram details" view details element.
/// First designed for I/O Links to Revit elements.
/// </summary>
/// <param name="model">Source model object, usually an ElectricalSystem, but can also be a Panel</param>
/// <param name="oneLineDetail">Designed to be a "One-line diagram details" view detail group, but can be any Revit Element.</param>
/// <param name="bEquipment">True will do a special back-transfer of ElectricalEquipment to a One-line device. False is for an ElectricalSystem.</param>
    public static void TransferData(Element model, Element oneLineDetail, bool bEquipment)
    {
      if (!model.IsValidObject)
      {
        return;
      }

      // No transfer of One-line Diagram Details cached in Revit document
      if (!oneLineDetail.CanModifyOrReport())
        return;

      // Model as a FamilyInstance, for its type parameters
      FamilyInstance fiObj = model as FamilyInstance;

      // Some parameters are not shared, use this for a fast lookup by name
      Dictionary<string, Parameter> dictByName = null;

      // Loop over all parameters of the source object, using this to find and transfer all matching
      // parameters in the One-line details group view detail.
      foreach (Parameter param in model.Parameters)
      {
        Definition definition = param.Definition;
        Parameter paramDetail = null;
        if (definition is InternalDefinition internalDefinition)
        {
          // Parameters that are not built-in are matched by GUID when shared, otherwise by name.
          if (internalDefinition.BuiltInParameter == BuiltInParameter.INVALID)
          {
            if (param.IsShared)
            {
              // Transfer Shared Parameters
              paramDetail = oneLineDetail.get_Parameter(param.GUID);
            }
            else
            {
              paramDetail = FindNonSharedByName(oneLineDetail, definition.Name, param.StorageType, ref dictByName);
            }
          }
          else if (bEquipment)
          {
            switch (internalDefinition.BuiltInParameter)
            {
              case BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS:
                paramDetail = oneLineDetail.get_Parameter(DMP.Comments);
                break;
              case BuiltInParameter.INSTANCE_ELEVATION_PARAM:
                paramDetail = oneLineDetail.get_Parameter(DMP.Elevation_from_Level);
                break;
              case BuiltInParameter.RBS_ELEC_ENCLOSURE:
                paramDetail = oneLineDetail.get_Parameter(DMP.Enclosure);
                break;
              case BuiltInParameter.FAMILY_HEIGHT_PARAM:
                paramDetail = oneLineDetail.get_Parameter(DMP.Height);
                break;
              case BuiltInParameter.RBS_ELEC_PANEL_LOCATION_PARAM:
                paramDetail = oneLineDetail.get_Parameter(DMP.Location);
                break;
              case BuiltInParameter.ALL_MODEL_MARK:
                paramDetail = oneLineDetail.get_Parameter(DMP.Mark);
                break;
              case BuiltInParameter.RBS_ELEC_MODIFICATIONS:
                paramDetail = oneLineDetail.get_Parameter(DMP.Modifications);
                break;
              case BuiltInParameter.RBS_ELEC_MOUNTING:
                paramDetail = oneLineDetail.get_Parameter(DMP.Mounting);
                break;
              case BuiltInParameter.RBS_ELEC_PANEL_NAME:
                paramDetail = oneLineDetail.get_Parameter(DMP.Panel_Name);
                break;
              case BuiltInParameter.RBS_ELEC_PANEL_SCHEDULE_FOOTER_NOTES_PARAM:
                paramDetail = oneLineDetail.get_Parameter(DMP.Schedule_Footer_Notes);
                break;
              case BuiltInParameter.RBS_ELEC_PANEL_SCHEDULE_HEADER_NOTES_PARAM:
                paramDetail = oneLineDetail.get_Parameter(DMP.Schedule_Header_Notes);
                break;
              case BuiltInParameter.RBS_ELEC_PANEL_SUPPLY_FROM_PARAM:
                paramDetail = oneLineDetail.get_Parameter(DMP.Supply_From);
                break;
              case BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM:
                paramDetail = oneLineDetail.get_Parameter(DMP.Panel);
                break;
              case BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER:
                paramDetail = oneLineDetail.get_Parameter(DMP.Circuit_Number);
                break;
              default:
                TransferDataImpl_Equipment(fiObj, oneLineDetail, internalDefinition, ref paramDetail);
                break;
            }
          }

          if (paramDetail != null && !paramDetail.IsReadOnly)
          {
            if (paramDetail.StorageType == StorageType.Integer)
            {
              paramDetail.Set(param.AsInteger());
            }
            else if (paramDetail.StorageType == StorageType.Double)
            {
              paramDetail.Set(param.AsDouble());
            }
            else if (paramDetail.StorageType == StorageType.String)
            {
              paramDetail.Set(paramDetail.IsShared ? DMLicense.DemoValue(paramDetail.GUID, param.AsString()) : param.AsString());
            }
          }
        }
      }

      // Transfer the type parameters of the family symbol.
      if (fiObj != null)
      {
        FamilySymbol familySymbol = fiObj.Symbol;
        foreach (Parameter param in familySymbol.Parameters)
        {
          Definition definition = param.Definition;
          Parameter paramDetail = null;
          if (definition is InternalDefinition internalDefinition)
          {
            if (internalDefinition.BuiltInParameter == BuiltInParameter.INVALID)
            {
              if (param.IsShared)
              {
                // Transfer Shared Parameters
                paramDetail = oneLineDetail.get_Parameter(param.GUID);
              }
              else
              {
                paramDetail = FindNonSharedByName(oneLineDetail, definition.Name, param.StorageType, ref dictByName);
              }
            }
            else if (bEquipment)
            {
              switch (internalDefinition.BuiltInParameter)
              {
                case BuiltInParameter.ALL_MODEL_TYPE_COMMENTS:
                  paramDetail = oneLineDetail.get_Parameter(DMP.Type_Comments);
                  break;
                case BuiltInParameter.ALL_MODEL_TYPE_MARK:
                  paramDetail = oneLineDetail.get_Parameter(DMP.Type_Mark);
                  break;
              }
            }

            if (paramDetail != null && !paramDetail.IsReadOnly)
            {
              if (paramDetail.StorageType == StorageType.Integer)
              {
                paramDetail.Set(param.AsInteger());
              }
              else if (paramDetail.StorageType == StorageType.Double)
              {
                paramDetail.Set(param.AsDouble());
              }
              else if (paramDetail.StorageType == StorageType.String)
              {
                paramDetail.Set(param.AsString());
              }
            }
          }
        }
      }

      // Set parameters created by Revit 
      if (oneLineDetail.get_Parameter(DMP.PhaseCreatedIndex) != null)
      {
        DMUtil.SetParam(oneLineDetail, DMP.PhaseCreatedIndex, GetPhaseIndex(model.CreatedPhaseId, model.Document));
      }
      if (oneLineDetail.get_Parameter(DMP.PhaseCreatedName) != null)
      {
        if (model.Document.GetElement(model.CreatedPhaseId) is Phase phase)
        {
          DMUtil.SetParam(oneLineDetail, DMP.PhaseCreatedName, phase.Name, true);
        }
        else
        {
          DMUtil.SetParam(oneLineDetail, DMP.PhaseCreatedName, "", true);
        }
      }
      if (oneLineDetail.get_Parameter(DMP.PhaseDemolishedIndex) != null)
      {
        DMUtil.SetParam(oneLineDetail, DMP.PhaseDemolishedIndex, GetPhaseIndex(model.DemolishedPhaseId, model.Document));
      }
      if (oneLineDetail.get_Parameter(DMP.PhaseDemolishedName) != null)
      {
        if (model.Document.GetElement(model.DemolishedPhaseId) is Phase phase)
        {
          DMUtil.SetParam(oneLineDetail, DMP.PhaseDemolishedName, phase.Name, true);
        }
        else
        {
          DMUtil.SetParam(oneLineDetail, DMP.PhaseDemolishedName, "", true);
        }
      }

      if (model is ElectricalSystem elecSystem)
      {
        if (elecSystem.BaseEquipment != null)
        {
          // Ensure One-line Diagram gets drawn below the SwitchBoard, not above in the DC feed.
          DMUtil.SetParam(oneLineDetail, DMP.Panel, elecSystem.BaseEquipment.Name, true);
        }
        else
        {
          DMUtil.SetParam(oneLineDetail, DMP.Panel, DMUtil.GetParamString(model, BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM), true);
        }
        DMUtil.SetParam(oneLineDetail, DMP.Number_of_Elements, DMUtil.GetParamInt(model, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER_OF_ELEMENTS_PARAM));
        DMUtil.SetParam(oneLineDetail, DMP.Schedule_Circuit_Notes, DMUtil.GetParamString(model, BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES_PARAM), true);
        DMUtil.SetParam(oneLineDetail, DMP.Comments, DMUtil.GetParamString(model, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS), true);
        DMUtil.SetParam(oneLineDetail, DMP.Length, DMUtil.GetParamDouble(model, BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM));
        DMUtil.SetParam(oneLineDetail, DMP.Circuit_Number, elecSystem.CircuitNumber, true);

        if (elecSystem.CircuitType == CircuitType.Space || elecSystem.CircuitType == CircuitType.Spare)
        {
          foreach (Guid circuit_Text_Guid in DMP.circuit_Text_Guid_List)
          {
            DMUtil.SetParam(oneLineDetail, circuit_Text_Guid, "", true);
          }
          foreach (Guid circuit_Number_Guid in DMP.circuit_Number_Guid_List)
          {
            DMUtil.SetParam(oneLineDetail, circuit_Number_Guid, 0);
          }
        }
      }
    }

    public static void UpdateCircuit(ElectricalSystem es)
    {
      if (es == null || !es.IsValidObject)
        return;

      using (Transaction trans = new Transaction(es.Document, "Saved circuit information"))
      {
        trans.Start();
        List<FamilyInstance> listInfo = OneLineDiagram.FeederFromCircuit(es, null);
        foreach (FamilyInstance fiInfo in listInfo)
        {
          OneLineDiagram.TransferData(es, fiInfo, false);
        }
        trans.Commit();
      }
    }

/// <summary>
/// Convert a phase to an integer value.
/// </summary>
/// <param name="idPhase">Id of the phase</param>
/// <param name="doc">Revit document to find the phase in</param>
/// <returns>1-based index into phases</returns>
    private static int GetPhaseIndex(ElementId idPhase, Document doc)
    {
      if (idPhase != null)
      {
        int nResult = 0;
        foreach (object obj in doc.Phases)
        {
          nResult++;
          if (((Element)obj).Id == idPhase)
          {
            return nResult;
          }
        }
      }
      return -1;
    }

/// <summary>
/// Convert Revit Model object to a One-line device that references it
/// </summary>
/// <param name="doc">Revit document that references the element</param>
/// <param name="idModel">Id of the element in the document</param>
/// <param name="idViewToCheckOn">View that should hold the OneLine family instance</param>
/// <returns>One-line device FamilyInstance</returns>
    public static FamilyInstance DeviceFromModel(Document doc, ElementId idModel, ElementId idViewToCheckOn)
    {
      if (idModel != null)
      {
        FamilyInstance fiModel = doc.GetElement(idModel) as FamilyInstance;
        return OneLineDiagram.DeviceFromModel(fiModel, idViewToCheckOn);
      }
      return null;
    }

/// <summary>
/// Save a custom one-line family to the panel
/// </summary>
/// <param name="doc">Document containing panel</param>
/// <param name="panel">Panel to store the update on</param>
/// <param name="olGraphic">Graphic for one-line diagram</param>
/// <param name="olType">One-line type (required for residential)</param>
    public static void SaveGraphicsToPanel(Document doc, FamilyInstance panel, string olGraphic, string olType)
    {
      if (doc != null && panel != null && !string.IsNullOrEmpty(olGraphic))
      {
        if (olType == null)
          olType = "";

        // Are the changes different than what is stored?
        DMElementInfo eiPanel = ElementInfo.GetPanelInfo(panel);
        string sStored = eiPanel.GetString(PanelFields.sRiserFamily0);
        if (olGraphic != sStored)
        {
          List<FamilyInstance> downstreamPanels = DistributionEquipment.FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentName, true, false);

          int nLanguage = 0;
          nLanguage = eiPanel.GetInt(PanelFields.iRiserFamily0);
          if (nLanguage == -1)
          {
            olGraphic = "";
            olType = "";
          }

          using (Transaction t = new Transaction(doc, "Set " + panel.Name + " one-line graphics"))
          {
            bool bTransactionStarted = DmExtensions.StartIfModifiable(t, doc);
            eiPanel.SetInt(PanelFields.iRiserFamily0, nLanguage);
            eiPanel.SetString(PanelFields.sRiserFamily0, olGraphic);
            eiPanel.SetString(PanelFields.sRiserType0, olType);
            eiPanel.SaveDuringTransaction();
            if (bTransactionStarted)
            {
              DmExtensions.CommitIfStarted(t, doc, true);
            }
          }
        }
      }
    }

/// <summary>
/// Save custom one-line graphic settings to the panel
/// </summary>
/// <param name="doc">document</param>
/// <param name="settings">one-line family settings</param>
/// <param name="panel">panel</param>
/// <param name="olGraphic">riser graphic</param>
/// <param name="olType">riser type</param>
    public static void SaveGraphicsToPanel(Document doc, GenerateOneLineFamilySettings settings, FamilyInstance panel, string olGraphic, string olType)
    {
      if (doc != null && panel != null && !string.IsNullOrEmpty(olGraphic))
      {
        if (olType == null)
          olType = "";

        // Are the changes different than what is stored?
        DMElementInfo eiPanel = ElementInfo.GetPanelInfo(panel);
        string sStored = eiPanel.GetString("sCustomOneLineFamily");
        if (olGraphic != sStored)
        {
          List<FamilyInstance> downstreamPanels = DistributionEquipment.FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentName, true, false);

          bool bIsCustom = olGraphic != settings.Panel0Graphic;
          if (downstreamPanels.Count == 1)
          {
            bIsCustom = olGraphic != settings.Panel1Graphic;
          }
          else if (downstreamPanels.Count >= 2)
          {
            bIsCustom = olGraphic != settings.Panel2Graphic;
          }
          if (!bIsCustom)
          {
            olGraphic = "";
            olType = "";
          }
          using (Transaction t = new Transaction(doc, "Set " + panel.Name + " one-line graphics"))
          {
            bool bTransactionStarted = DmExtensions.StartIfModifiable(t, doc);
            eiPanel.SetBool("bCustomOneLineFamily", bIsCustom);
            eiPanel.SetString("sCustomOneLineFamily", olGraphic);
            eiPanel.SetString("sCustomOneLineType", olType);
            eiPanel.SaveDuringTransaction();
            if (bTransactionStarted)
            {
              DmExtensions.CommitIfStarted(t, doc, true);
            }
          }
        }
      }
    }

/// <summary>
/// Create an electrical component base on a selected equipment element in Revit.
/// </summary>
/// <param name="commandData">command data</param>
/// <param name="errorName">The name of the symbol, for error messages</param>
    public static void CreateDevice(ExternalCommandData commandData, string errorName)
    {
      CreateDeviceImpl(commandData, errorName);
    }

/// <summary>
/// Add reference to One-line Diagram Symbol.
/// </summary>
/// <param name="fiOneLine">OneLine device family instance</param>
/// <param name="fiModel">Model family instance</param>
/// <param name="Graphic_GroupId">One-line component's group id</param>
/// <param name="Graphic_File">Plan or One-line symbol file name</param>
/// <param name="bCalculate">true to run calculation, false to just connect</param>
    public static void InitOneLineInstance(FamilyInstance fiOneLine, FamilyInstance fiModel, int Graphic_GroupId, string Graphic_File, bool bCalculate)
    {
      // Reference between the diagram item and the model
      DMElementInfo eiOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiOneLine);
      eiOneLine.SetBool("bOneLineDevice", true);
      eiOneLine.SetId("idOneLineDevice", fiModel.Id);
      eiOneLine.SetInt("Graphic_GroupId", Graphic_GroupId);
      eiOneLine.SetString("Graphic_File", Graphic_File);
      eiOneLine.SaveDuringTransaction();
      OneLineDiagram.InitOneLineInstanceImpl(fiOneLine, fiModel, Graphic_GroupId, Graphic_File, bCalculate);

      // Connect to the model's instance
      DMElementInfo eiModel = ElementInfo.GetPanelOrFamilyInstanceInfo(fiModel);
      eiModel.SetIdList("OL_Device", fiOneLine.Id);
      eiModel.SaveDuringTransaction();
    }

/// <summary>
/// Init device that is an end-of-line marker.
/// </summary>
    public static void InitOneLineEOLInstance(FamilyInstance fiEOL, int Graphic_GroupId, string Graphic_File)
    {
      // Reference between the diagram item and the model
      DMElementInfo eiOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiEOL);
      eiOneLine.SetBool("bOneLineDevice", true);
      eiOneLine.SetBool("bEOL", true);
      eiOneLine.SetInt("Graphic_GroupId", Graphic_GroupId);
      eiOneLine.SetString("Graphic_File", Graphic_File);
      eiOneLine.SaveDuringTransaction();
    }

/// <summary>
/// Create a new electrical model device with a location on the "DM Electrical Equipment" level.
/// </summary>
/// <param name="familySymbolModel">Electrical model device symbol</param>
/// <param name="doc">Revit document</param>
/// <param name="insertLevel">Level to create the equipment on - must support hosted families</param>
/// <returns>An activated equipment component</returns>
    internal static FamilyInstance CreateModelDevice(FamilySymbol familySymbolModel, Document doc, Level insertLevel)
    {
      if (!familySymbolModel.IsActive)
        familySymbolModel.Activate();

      // Create the equipment family instance
      FamilyInstance fiModel = null;
      if (insertLevel == null || !insertLevel.IsValidObject)
      {
        insertLevel = GetLevel(doc, false);
      }

      if (familySymbolModel.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased)
      {
        fiModel = doc.Create.NewFamilyInstance(OneLineDiagram.GetCreationInsertion(doc, false, insertLevel), familySymbolModel, insertLevel, StructuralType.NonStructural);
      }
      else if (familySymbolModel.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased)
      {
        Reference plane = insertLevel.GetPlaneReference();

        fiModel = doc.Create.NewFamilyInstance(plane, OneLineDiagram.GetCreationInsertion(doc, true, insertLevel), new XYZ(0, 1, 0), familySymbolModel);
      }

      DMUtil.MarkEditable(fiModel);
      return fiModel;
    }

/// <summary>
/// Arrange to put a level off to the side to tag equipment with "Height" and have it work.
/// </summary>
/// <param name="doc">Revit document</param>
/// <param name="DoTransaction">Execute the transaction to create this level</param>
/// <returns>Level where equipment is arranged</returns>
    public static Level GetLevel(Document doc, bool DoTransaction)
    {
      FilteredElementCollector filteredElements = new FilteredElementCollector(doc);
      filteredElements.OfClass(typeof(Level));
      double dMaxY = 0.0;
      foreach (Element element in filteredElements.ToElements())
      {
        Level level = (Level)element;
        if (level.Name == DefaultLevelName)
        {
          return level;
        }

        dMaxY = Math.Max(dMaxY, level.Elevation);
      }

      Level levelDefault = null;
      using (Transaction t = new Transaction(doc, "Created " + DefaultLevelName + " Level"))
      {
        if (DoTransaction)
        {
          t.Start();
        }
        levelDefault = Level.Create(doc, dMaxY + 100.0f);
        levelDefault.Name = DefaultLevelName;
        Parameter elevationBase = levelDefault.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
        if (elevationBase != null && !elevationBase.IsReadOnly)
        {
          elevationBase.Set(0);
        }
        if (DoTransaction)
        {
          t.Commit();
        }
      }
      return levelDefault;
    }

    /// <summary>
    /// Find the box for hosting equipment.
    /// </summary>
    static Outline GetOutline(this Level selectLevel)
    {
      // Keep outline information on the Revit document for fast lookup.
      DMElementInfo eiLevel = ElementInfo.GetLevelInfo(selectLevel);
      if (eiLevel.GetBool("DoesOutlineExist"))
      {
        XYZ ptMin = new XYZ(eiLevel.GetDouble("X1"), eiLevel.GetDouble("Y1"), eiLevel.GetDouble("Z1"));
        XYZ ptMax = new XYZ(eiLevel.GetDouble("X2"), Math.Max(eiLevel.GetDouble("Y2"), ptMin.Y + 10000.0), eiLevel.GetDouble("Z2"));
        return new Outline(ptMin, ptMax);
      }

      // Known "Hosting" level outline
      if (selectLevel.Name == DefaultLevelName)
      {
        XYZ ptMin = new XYZ(0.0, 0.0, selectLevel.Elevation);
        XYZ ptMax = new XYZ(150.0, 10000.0, selectLevel.Elevation + 1000.0);
        eiLevel.SetDouble("X1", ptMin.X);
        eiLevel.SetDouble("Y1", ptMin.Y);
        eiLevel.SetDouble("Z1", ptMin.Z);
        eiLevel.SetDouble("X2", ptMax.X);
        eiLevel.SetDouble("Y2", ptMax.Y);
        eiLevel.SetDouble("Z2", ptMax.Z);
        eiLevel.SetBool("DoesOutlineExist", true);
        eiLevel.SaveDuringTransaction();
        return new Outline(ptMin, ptMax);
      };

      LevelOutline levelOutline = new LevelOutline(selectLevel);
      levelOutline.FindOutline();
      if (levelOutline.outline != null) return levelOutline.outline;

      return new Outline(new XYZ(0.0, 0.0, selectLevel.Elevation), new XYZ(150.0, 10000.0, selectLevel.Elevation + 1000.0));
    }

    /// <summary>
    /// Name of default hosting level for panels.
    /// </summary>
    public static string DefaultLevelName
    {
      get
      {
        return "DM Electrical Equipment";
      }
    }

    /// <summary>
    /// Position for insertion of a new equipment family instance.
    /// </summary>
    /// <param name="doc">Revit document</param>
    /// <param name="bSetElevation">Add elevation setting</param>
    /// <param name="lEquipment">Level to lay out equipment on</param>
    /// <returns>XYZ insert point</returns>
    static XYZ GetCreationInsertion(Document doc, bool bSetElevation, Level lEquipment)
    {
      // Bounding Box
      Outline outline = GetOutline(lEquipment);
      BoundingBoxIntersectsFilter bbif = new BoundingBoxIntersectsFilter(outline);
      double dX = outline.MinimumPoint.X;
      double dY = outline.MinimumPoint.Y;

      // Search equipment hosted on the same level to find the next insertion position.
      List<BuiltInCategory> listEquipment = new List<BuiltInCategory>();
      listEquipment.Add(BuiltInCategory.OST_ElectricalEquipment);
      listEquipment.Add(BuiltInCategory.OST_ElectricalFixtures);
      listEquipment.Add(BuiltInCategory.OST_MechanicalEquipment);
      listEquipment.Add(BuiltInCategory.OST_SpecialityEquipment);
      listEquipment.Add(BuiltInCategory.OST_FireProtection);
      foreach (BuiltInCategory category in listEquipment)
      {
        FilteredElementCollector fec = new FilteredElementCollector(doc);
        fec.OfCategory(category);
        fec.OfClass(typeof(FamilyInstance));
        foreach (FamilyInstance fi in fec.WherePasses(bbif).ToElements())
        {
          // Test to see if the same Level Equals lEquipment
          bool bTestHostLevel = fi.Host != null && fi.Host.Id == lEquipment.Id;
          bool bTestLevelId = fi.LevelId != null && fi.LevelId == lEquipment.Id;
          if (bTestHostLevel || bTestLevelId)
          {
            // Find last piece of equipment along X
            XYZ pt = fi.InsertionPoint();

            View3D view3D = null;
            FilteredElementCollector fecView3D = new FilteredElementCollector(doc);
            fecView3D.OfClass(typeof(View3D));
            foreach (View3D testView3D in fecView3D)
            {
              if (testView3D != null && !testView3D.IsTemplate)
              {
                view3D = testView3D;
                break;
              }
            }
            if (view3D != null)
            {
              XYZ ptMax = fi.BoundingBoxNotNull(view3D).Max;
              double dX2 = pt.X;
              double dY2 = pt.Y;
              while (dX2 + 10 < ptMax.X)
                dX2 += 10;
              while (dY2 + 10 < ptMax.Y)
                dY2 += 10;
              pt = new XYZ(dX2, dY2, 0f);
            }

            if (DMUtil.EqualY(pt, dY))
            {
              dX = Math.Max(dX, pt.X);
            }
            else if (pt.Y > dY)
            {
              dY = pt.Y;
              dX = pt.X;
            }
          }
        }
      }

      // Start new row, at the end of existing rows
      if (dX >= 90)
      {
        dY += 10;
        dX = outline.MinimumPoint.X;
      }
      else
      {
        dX += 10;
      }

      double dZ = 0.0;
      if (bSetElevation)
      {
        dZ = lEquipment.Elevation;
      }

      return new XYZ(dX, dY, dZ);
    }

/// <summary>
/// Use the active drafting view as the default view
/// </summary>
/// <param name="doc">Revit Document</param>
/// <param name="view">Drafting view</param>
    public static void SetAsDefaultDraftingView(Document doc, ViewDrafting view)
    {
      using (Transaction t = new Transaction(doc, "SetAsDefaultDraftingView"))
      {
        t.Start();
        ViewWrapper viewWrapper = new ViewWrapper(view);
        DMElementInfo eiDoc = ElementInfo.GetDocumentInfo(doc);
        // If the setting is not configured, ask the user if they are okay setting this diagram as the default.
        if (eiDoc.GetBool("OLD_ask_user_to_store_default_view_Fire"))
        {
          if (eiDoc.GetString("OLD_drafting_view_Fire") == "None")
          {
            if (DMUtil.DoTaskDialog("Use \"" + viewWrapper.ToString() + "\" as the default " + ViewLabelName + " diagram view during \"Link\" commands?",
              "This setting can be changed later in the \"Project Options\" command.",
              "Yes, go to this view automatically", "No, continue to prompt for the view to use", 2, false) == 1)
            {
              eiDoc.SetString("OLD_drafting_view_Fire", viewWrapper.ToString());
            }
          }
          eiDoc.SetBool("OLD_ask_user_to_store_default_view_Fire", false);
          eiDoc.SaveDuringTransaction();
        }
        t.Commit();
      }
    }

/// <summary>
/// Check view constraints for a one-line generation request
/// </summary>
/// <param name="doc">Document</param>
/// <returns>true to continue generation</returns>
    public static bool CheckView(Document doc)
    {
      return DMUtil.IsDraftingView(doc) && CheckScale(doc);
    }
  }
}
