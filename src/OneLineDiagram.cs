/*
 * Decides which single-line diagram graphics are feeders or connections, and opens the diagram's
 * project and family files, with an optional per-name cache for project files. It also drives the
 * Edit command and the interactive step that links a new device to upstream equipment or a
 * circuit. That step updates the model in its own transactions, then draws feeder graphics. The
 * last part draws feeder segment lines point by point, and works out whether each segment is
 * vertical. It then links each segment both ways to its upstream device, downstream device,
 * circuit and panels, through element info records.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;
using ZallaNix;
using ZallaNix.UIForm;
using System.Diagnostics;
using System.Windows.Forms;
using System.Data;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using System.Text;

#endregion // Namespaces

namespace ZallaNix
{
  /// <summary>
  /// One-Line Diagram.
  /// </summary>
  public static partial class OneLineDiagram
  {
    #region Public Methods

    public static bool IsFeederSegment( FamilyInstance fi )
    {
      // Reads the device info stored on the instance itself, not on a related model element, so
      // only segments that were flagged when they were initialized count as feeders.
      DMElementInfo deviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo( fi );
      return deviceInfo.GetBool( "bOneLineFeeder" ); // Without this, Branch circuits would also return true, 
                                                     // since they have similar the same family/symbol.
    }

    /// <summary>
    /// Return true if the given graphic instance, fi, is the connection between an upstream feeder and this feeder.
    /// </summary>
    public static bool IsDownstreamConnection( FamilyInstance fi, string conFamily )
    {
      // Matches only when the family name equals the passed connection family and the type name
      // starts with "Down", such as "Down" or "DownA".
      return fi.Symbol.Family.Name == conFamily
          && fi.Symbol.Name.Substring( 0, 4 ) == "Down";
    }

    /// <summary>
    /// Return true if the given graphic instance, fi, is the connection between the upstream device and this feeder.
    /// </summary>
    public static bool IsUpstreamConnection( FamilyInstance fi, int iConnectionNumber )
    {
      // The family is taken from ConnectionFamily, not from a parameter. For "Up" types,
      // connection 1 matches names not ending in "2", and connection 2 matches names ending in
      // "2". So "Up" is connection 1 and "Up2" is connection 2, and any other connection number
      // gives false.
      return fi.Symbol.Family.Name == ConnectionFamily
          && fi.Symbol.Name.Substring( 0, 2 ) == "Up"
          && ((iConnectionNumber == 1 && !fi.Symbol.Name.EndsWith( "2" )) || (iConnectionNumber == 2 && fi.Symbol.Name.EndsWith( "2" )));
    }

    /// <summary>
    /// Return true if the given graphic instance, fi, is the connection between the upstream device/feeder and this branch circuit.
    /// </summary>
    public static bool IsBranchCircuitConnection( FamilyInstance fi )
    {
      // Only the family name is compared, so every type of the branch circuit connection family
      // matches.
      return fi.Symbol.Family.Name == ConnectionFamilyBranchCircuit;
    }

    #endregion // Public Methods

    #region Diagram Graphic File Utilities

    /// <summary>
    /// If OpenedGraphicProjectCache is null, calls OpenProjectFile. Otherwise, opens the document, caches it, and returns it.
    /// </summary>
    public static Document OpenProjectFileCached( string sProjectFileName, Document doc )
    {
      // With no cache dictionary, each call opens the file again and nothing is stored.
      if (OpenedGraphicProjectCache == null )
      {
        return OpenProjectFile( sProjectFileName, doc );
      }
      else
      {
        // If already cached and still valid, reuse.
        if (OpenedGraphicProjectCache.TryGetValue( sProjectFileName, out Document cachedGraphicDoc ))
        {
          // An entry whose document is still valid is reused. A null entry is also returned as it
          // is, so a failed open stays cached as null for that name. An invalid, closed document
          // is dropped so it can be reopened.
          if (cachedGraphicDoc == null || cachedGraphicDoc.IsValidObject )
            return cachedGraphicDoc;

          // Otherwise, fall through and reopen.
          OpenedGraphicProjectCache.Remove( sProjectFileName );
        }

        // Open new graphic document.
        Document docGraphic = OpenProjectFile( sProjectFileName, doc );

        // Cache the opened document for future calls.
        OpenedGraphicProjectCache[ sProjectFileName ] = docGraphic;

        // The key is the name as passed in, before OpenProjectFile resolves it to a full path, so
        // different spellings of the same file get separate entries.
        return docGraphic;
      }
    }

    /// <summary>
    /// Built again on every read from ViewLabelName, so it follows any change to the label.
    /// </summary>
    public static string InsertedOnDiagramPlaceholder
    {
      // For example, a label of "one-line" gives "Inserted on one-line".
      get { return "Inserted on " + ViewLabelName; }
    }

    /// <summary>
    /// Resolves the name to a versioned path in the application data folder, opens it, and returns
    /// null when the file is missing, the user cancels, or opening fails.
    /// </summary>
    public static Document OpenProjectFile( string sProjectFileName, Document doc )
    {
      // The name becomes a full ".rvt" path. An empty result means no path could be resolved.
      sProjectFileName = FileVersioning.AppDataFilePath( doc, sProjectFileName, ".rvt", true );
      // A missing file gives null without any message, unlike OpenFamilyFile, which can warn.
      if (sProjectFileName == "" || !File.Exists( sProjectFileName ) )
        return null;

      Document docGraphic;
      try
      {
        // The document is opened through the application of the calling document, so it shares
        // that Revit session.
        docGraphic = doc.Application.OpenDocumentFile( sProjectFileName );
      }
      catch (Autodesk.Revit.Exceptions.OperationCanceledException )
      {
        // A cancel is treated as a normal no-result, with no error report.
        return null;
      }
      catch (Exception exl)
      {
        // The resolved path is attached as "file_name" to the exception report, so the report
        // names the file that was actually tried.
        Segment.Model.Properties props = new Segment.Model.Properties();
        props[ "file_name" ] = sProjectFileName;
        DMCommand.HandleExceptionMessage( "Error opening " + ViewLabelName + " diagram project file.\n\nFile Name: " + sProjectFileName,
            "Open Project File\nError opening " + sProjectFileName, doc.Application, "OpenProjectFile", exl, props );
        // Callers must handle null, because every failure path gives null instead of throwing.
        return null;
      }

      return docGraphic;
    }

    /// <summary>
    /// Works like OpenProjectFile, but resolves an ".rfa" family path and can show a message when
    /// the file is missing.
    /// </summary>
    public static Document OpenFamilyFile( string sFamilyFileName, Document doc, bool bErrorIfNotFound )
    {
      // Resolved the same way as project files: a versioned application data path with the family
      // extension.
      sFamilyFileName = FileVersioning.AppDataFilePath( doc, sFamilyFileName, ".rfa", true );

      if (sFamilyFileName == "" || !File.Exists( sFamilyFileName ) )
      {
        // The message is shown only on request, so callers that probe for optional families stay
        // silent.
        if (bErrorIfNotFound)
          DMUtil.MessageBox( DmExtensions.CapitalizeFirstLetter( ViewLabelName ) + " diagram family file does not exist.\n" + sFamilyFileName );
        return null;
      }

      Document docFamily;
      try
      {
        docFamily = doc.Application.OpenDocumentFile( sFamilyFileName );
      }
      catch (Autodesk.Revit.Exceptions.OperationCanceledException )
      {
        // A cancel returns null with no message.
        return null;
      }
      catch (Exception exl)
      {
        Segment.Model.Properties props = new Segment.Model.Properties();
        props[ "file_name" ] = sFamilyFileName;
        // Unlike the project file path, the title passed here does not repeat the file name.
        DMCommand.HandleExceptionMessage( "Error opening " + ViewLabelName + " diagram family file.\n\nFile Name: " + sFamilyFileName,
            "Open Family File", doc.Application, "OpenFamilyFile", exl, props );
        return null;
      }

      return docFamily;
    }

    /// <summary>
    /// Open a family file whose full path is known.
    /// </summary>
    public static Document OpenFamilyFileCustomPath( string sFamilyFileName, Document doc, bool bErrorIfNotFound )
    {
      // The path is used exactly as given, with no application data resolution, so it must already
      // be a full path.
      if (!File.Exists( sFamilyFileName ) )
      {
        // The message uses ViewLabelNameSentenceCase, while OpenFamilyFile capitalizes
        // ViewLabelName itself.
        if (bErrorIfNotFound)
          DMUtil.MessageBox( ViewLabelNameSentenceCase + " diagram family file does not exist.\n" + sFamilyFileName );
        return null;
      }

      Document docFamily;
      try
      {
        // Opened in the same application session as the calling document.
        docFamily = doc.Application.OpenDocumentFile( sFamilyFileName );
      }
      catch (Autodesk.Revit.Exceptions.OperationCanceledException )
      {
        return null;
      }
      catch (Exception exl)
      {
        // The report shows only the file name without its folder or extension, and passes no extra
        // properties.
        DMCommand.HandleExceptionMessage( $"Error opening {ViewLabelName} diagram family file.\n\nFile Name: " + Path.GetFileNameWithoutExtension( sFamilyFileName ),
            "Open Family File Custom Path", doc.Application, "OpenFamilyFileCustomPath", exl, null );
        return null;
      }

      return docFamily;
    }

    public static FamilySymbol LoadDefaultFeederSegmentGraphic( ElectricalSystem es, bool bDisplayWarning )
    {
      // Passes straight to the implementation that starts from the circuit, so both overloads
      // share the same warning flag behavior.
      return LoadDefaultFeederSegmentGraphicImpl( es, bDisplayWarning );
    }

    public static FamilySymbol LoadDefaultFeederSegmentGraphic( Document doc, bool bDisplayWarning )
    { 
      // The default family and type names are project-level settings stored in the document's info
      // record.
      DMElementInfo docInfo = ElementInfo.GetDocumentInfo( doc );
      // The family comes from "OLD_feeder_default_Fire" and the type from
      // "OLD_feederType_default_Fire". The warning text points the user to the Project Options
      // settings. The last argument asks LoadFamily to use the customization path.
      return LoadFamily( doc
                       , docInfo.GetString( "OLD_feeder_default_Fire" )
                       , docInfo.GetString( "OLD_feederType_default_Fire" )
                       , "\n\nTrying to load the default feeder segment.\n\nRun the \"Project Options\" command." + "\nCheck the \"Default feeder segment graphic\" option." + "\nCheck the \"Default feeder segment type\" option."
                       , bDisplayWarning
                       , true );
    }

    public static string DefaultFeederSegmentFamily( Document doc )
    {
      DMElementInfo docInfo = ElementInfo.GetDocumentInfo( doc );
      // Reads the same setting that LoadDefaultFeederSegmentGraphic uses as the family name, so
      // both stay in step.
      return docInfo.GetString( "OLD_feeder_default_Fire" );
    }

    #endregion // Diagram Graphic File Utilities

    #region Graphic Utilities
    /// <summary>
    /// Loads a family symbol from a given family name or symbol name in the graph document.
    /// </summary>
    /// <param name="docGraphic">The graph document containing the family.</param>
    /// <param name="sGraphicName">The name of the family to load.</param>
    /// <param name="doc">The main document.</param>
    /// <param name="sSymbolName">The name of the symbol within the family.</param>
    /// <param name="bDisplayWarning">Whether to display a warning if the load fails.</param>
    /// <returns>The loaded FamilySymbol, or null if loading fails.</returns>
    public static FamilySymbol LoadGraphic( Document docGraphic, string sGraphicName, Document doc, string sSymbolName, bool bDisplayWarning )
    {
        // The placed instance from the fuller overload is discarded, and only the loaded type is
        // returned.
        FamilyInstance familyInstance;
        return LoadGraphic( docGraphic, sGraphicName, doc, sSymbolName, bDisplayWarning, out familyInstance );
    }
    #endregion // Graphic Utilities

    #region Edit

    /// <summary>
    /// Perform the Edit command: on a drafting view, edit the selected diagram items; elsewhere, edit instances.
    /// </summary>
    public static void Edit( ExternalCommandData commandData, string commandName )
    {
      // Works on the active document and its active view, so the command's behavior depends on
      // which view is current.
      UIDocument uidoc = commandData.Application.ActiveUIDocument;
      Document doc = uidoc.Document;
      Autodesk.Revit.DB.View view = doc.ActiveView;

      // Edit not on diagram.
      if (view.ViewType != ViewType.DraftingView )
      {
        // Outside a drafting view, diagram editing does not apply, and the general instance editor
        // takes over entirely.
        EditInstance.InstanceEditCommand( commandData, commandName );
        return;
      }

      // Pick diagram elements
      List<FamilyInstance> deviceList = new List<FamilyInstance>();
      List<FamilyInstance> panelList = new List<FamilyInstance>();
      List<FamilyInstance> esCircuitList = new List<FamilyInstance>();
      // The selection is sorted into devices, panels and circuits. If nothing is selected or the
      // pick is cancelled, the command ends.
      if (!SelectOneLineElements( "Select " + ViewLabelName + " diagram item to edit:", uidoc, out deviceList, out panelList, out esCircuitList ) )
        return;

      // Check for different types
      Edit_CheckListForDifferentTypeClass checkList = new Edit_CheckListForDifferentTypeClass( uidoc.Document, deviceList, panelList, esCircuitList );
      // When the check finds items that are not linked to model elements, no editor runs.
      if (checkList.NotLinked)
        return;
      if (checkList.UseEditPanel)
      {
        // The panel edits run inside one transaction group, and Assimilate merges them into one
        // undo entry named after the command.
        using (TransactionGroup transG = new TransactionGroup( uidoc.Document, commandName ))
        {
          transG.Start();

          // Only the panel ids collected by the check are passed, not the raw selection.
          PanelEditImpl( uidoc, checkList.panelEditIdList );

          transG.Assimilate();
        }
      }

      // The panel, instance and circuit branches are independent, so a mixed selection can open
      // more than one editor in turn.
      if (checkList.UseEditInstance)
        EditInstance.InstanceEditCommandWithDeviceIdList( uidoc.Document, checkList.instanceEditIdList );

      // Circuit editing gets the UI document, because the circuit editor is called with the whole
      // UI document rather than only the Document.
      if (checkList.UseEditCircuit)
        EditCircuits.EditCircuitCommandWithCircuitList( uidoc, "Circuit" + "\n" + "Edit", checkList.esCircuitList );
    }

    #endregion // Edit

    #region Create and Connect Graphics
    /// <summary>
    /// The circuits that were connected are thrown away. The caller only learns whether any
    /// connection was made.
    /// </summary>
    private static bool ConnectAfterCreation( FamilyInstance fiDeviceModel,
                                              FamilyInstance fiDeviceOneLine,
                                              UIDocument uidoc,
                                              Autodesk.Revit.DB.View viewOneLine )
    {
      ElectricalSystem es1;
      ElectricalSystem es2;
      // Passes the diagram device through, so feeder graphics are drawn for each connection made.
      return ConnectAfterCreation( fiDeviceModel, fiDeviceOneLine, uidoc, viewOneLine, out es1, out es2 );
    }

    private static bool ConnectAfterCreation( FamilyInstance fiDeviceModel,
                                              UIDocument uidoc,
                                              Autodesk.Revit.DB.View viewOneLine,
                                              out ElectricalSystem es1,
                                              out ElectricalSystem es2 )
    {
      // Passes no diagram device, so the model is connected but no feeder graphic is drawn and no
      // second feeder is asked for.
      return ConnectAfterCreation( fiDeviceModel, null, uidoc, viewOneLine, out es1, out es2 );
    }

    /// <summary>
    /// Connect a device to an upstream service, panel, or circuit. Limited to two feeders.
    /// </summary>
    private static bool ConnectAfterCreation( FamilyInstance fiDeviceModel,
                                              FamilyInstance fiDeviceOneLine,
                                              UIDocument uidoc,
                                              Autodesk.Revit.DB.View viewOneLine,
                                              out ElectricalSystem es1,
                                              out ElectricalSystem es2 )
    {
      // Both outputs start as null, so callers see null for any feeder that was not connected.
      es1 = null;
      es2 = null;
      ElementId id = null;
      try
      {
        // The user may pick either a diagram graphic or a model element. ESC or an invalid pick
        // leaves id null, which skips the connection and returns false.
        Reference selected = uidoc.Selection.PickObject( ObjectType.Element, "Select upstream distribution equipment or circuit to connect to or press ESC for no connection:" );
        id = selected.ElementId;
      }
      catch (Autodesk.Revit.Exceptions.OperationCanceledException )
      {
      }
      catch (Autodesk.Revit.Exceptions.InvalidOperationException )
      {
      }
      if (id != null)
      {
        Element e2 = uidoc.Document.GetElement( id );
        FamilyInstance fiUpstreamModel = DMUtil.GetFamilyInstanceFromElement( e2 );
        // The picked element is turned into a model device or a model circuit. Which of the two is
        // non-null decides the connection path below.
        FamilyInstance fiDistributionEquipment = DeviceModelFromOneLine( fiUpstreamModel );
        ElectricalSystem es = CircuitModelFromOneLine( fiUpstreamModel );

        // Set by Connect when the device was joined to the first of two possible circuits, which
        // prompts a second pick for a second feeder.
        bool bConnectToFirstCircuit = false;
        if (fiDistributionEquipment != null)
        {
          // Check if the geometry is allowed for the distribution equipment
          if (!DistributionEquipment.CanConnect( fiDistributionEquipment, fiDeviceModel ))
            return ConnectAfterCreation( fiDeviceModel, fiDeviceOneLine, uidoc, viewOneLine, out es1, out es2 );

          // Connecting to equipment makes the new feeder circuit, and es1 holds it.
          es1 = DistributionEquipment.Connect( fiDistributionEquipment, fiDeviceModel, out bConnectToFirstCircuit );
        }
        else if (es != null)
        {
          // Connecting through a circuit makes the feeder from that circuit. The base equipment of
          // the result is then used as the upstream side.
          es1 = DistributionEquipment.Connect( es, fiDeviceModel, out bConnectToFirstCircuit );
          if (es1 != null)
          {
            fiDistributionEquipment = es1.BaseEquipment;
            if (fiDistributionEquipment != null)
              fiUpstreamModel = DeviceFromModel( fiDistributionEquipment, viewOneLine.Id );
          }
        }

        if (es1 != null)
        {
          // The model updates run in their own committed transaction before any graphic is drawn,
          // so the caller must not hold an open transaction here.
          using (Transaction trans = new Transaction( fiDeviceModel.Document, "Connect single-line" ))
          {
            trans.Start( );

            // Panels have their panel and feeder parameters updated. Other devices only have the
            // new circuit updated.
            if (DistributionEquipment.IsPanel( fiDeviceModel ))
            {
              // The flag is required by the call, and its result is not used here.
              bool bSwitchToCircuitTag = false;
              DistributionEquipment.UpdatePanelAndFeederParameters( fiDeviceModel, ref bSwitchToCircuitTag );
            }
            else
            {
              DistributionEquipment.UpdateCircuit( es1 );
            }

            trans.Commit( );
          }

          if (fiDeviceOneLine != null)
          {
            if (es1 != null)
            {
              // Draws the feeder graphic from the upstream graphic to the new diagram device for
              // the first circuit.
              InsertFeeder( fiUpstreamModel, fiDeviceOneLine, false, es1, false, false, false, viewOneLine );

              if (bConnectToFirstCircuit)
              {
                id = null;
                try
                {
                  // Only the second feeder prompt appears, and only after the first connection
                  // succeeded and asked for a second circuit.
                  Reference selected = uidoc.Selection.PickObject( ObjectType.Element, "Select upstream distribution equipment to connect second feeder to or press ESC for no connection:" );
                  id = selected.ElementId;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException )
                {
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException )
                {
                }
                if (id != null)
                {
                  // The upstream variables are reused for the second pick, so the first feeder's
                  // upstream values are overwritten.
                  e2 = uidoc.Document.GetElement( id );
                  fiUpstreamModel = DMUtil.GetFamilyInstanceFromElement( e2 );
                  fiDistributionEquipment = DeviceModelFromOneLine( fiUpstreamModel );
                  es = CircuitModelFromOneLine( fiUpstreamModel );
                  if (fiDistributionEquipment != null)
                  {
                    // Check if the geometry is allowed for the distribution equipment
                    if (!DistributionEquipment.CanConnect( fiDistributionEquipment, fiDeviceModel ))
                      return true;
                    
                    // This overload has no first-circuit output, so there can be no third feeder.
                    es2 = DistributionEquipment.Connect( fiDistributionEquipment, fiDeviceModel );
                  }
                  else if (es != null)
                  {
                    es2 = DistributionEquipment.Connect( es, fiDeviceModel );
                    if (es2 != null)
                    {
                      fiDistributionEquipment = es2.BaseEquipment;
                      if (fiDistributionEquipment != null)
                        fiUpstreamModel = DeviceFromModel( fiDistributionEquipment, viewOneLine.Id );
                    }
                  }

                  if (es2 != null)
                  {
                    // The second connection gets its own committed transaction, separate from the
                    // first.
                    using (Transaction trans = new Transaction( fiDeviceModel.Document, "Connect single-line" ))
                    {
                      trans.Start( );

                      if (DistributionEquipment.IsPanel( fiDeviceModel ))
                      {
                        bool bSwitchToCircuitTag = false;
                        DistributionEquipment.UpdatePanelAndFeederParameters( fiDeviceModel, ref bSwitchToCircuitTag );
                      }
                      else
                      {
                        DistributionEquipment.UpdateCircuit( es2 );
                      }

                      trans.Commit( );
                    }

                    if (fiDeviceOneLine != null)
                    {
                      if (es2 != null)
                        InsertFeeder( fiUpstreamModel, fiDeviceOneLine, false, es2, false, false, false, viewOneLine );
                    }
                  }
                }
              }
            }
          }
          // True means at least the first connection succeeded, whatever happened with the second.
          return true;
        }
      }
      // Reached when the pick was cancelled or the chosen element gave no connection.
      return false;
    }
    #endregion // Create and Connect Graphics

    #region Create and Connect One-Line Feeder

    public static FamilySymbol LoadFamily( Document doc, string sFamilyName, string sWarning, bool bDisplayWarning )
    {
      // Uses the customization path by default.
      return LoadFamily( doc, sFamilyName, sWarning, bDisplayWarning, true );
    }

    public static FamilySymbol LoadFamily( Document doc, string sFamilyName, string sWarning, bool bDisplayWarning,
        bool bUseCustomizationPath )
    {
      // Passes an empty type name, so the choice of type is left to the full overload.
      return LoadFamily( doc, sFamilyName, "", sWarning, bDisplayWarning, bUseCustomizationPath );
    }

    #region DorleRaEMEPOneLine.cs - Create Feeder Segment Lines - Update
    /// <summary>
    /// Create list of lines.
    /// </summary>
    public static List<FamilyInstance> InsertLines( Autodesk.Revit.DB.View viewToCreateOn, List<XYZ> pts, FamilySymbol fsLine, Transaction trans )
    {
      // Draws a polyline as separate line instances between consecutive points. Fewer than two
      // points gives an empty list.
      List<FamilyInstance> graphicLineInstanceList = new List<FamilyInstance>();
      if (pts.Count > 1)
      {
        XYZ p1 = pts[ 0 ];
        // The first point is removed from the passed list itself, so the caller's list is one
        // point shorter afterwards.
        pts.RemoveAt( 0 );
        foreach (XYZ p2 in pts)
        {
          // Points that DMUtil.Eq treats as equal are skipped, so repeated points give no
          // zero-length line. For points A, A, B, only one line, from A to B, is made.
          if (DMUtil.Eq( p1, p2 ) )
            continue;
          graphicLineInstanceList.Add( InsertLine( viewToCreateOn, p1, p2, fsLine, trans ) );
          // Each segment starts where the last one drawn ended, so skipped duplicates do not break
          // the chain.
          p1 = p2;
        }
      }
      return graphicLineInstanceList;
    }

    /// <summary>
    /// Create a line from p1 to p2.
    /// </summary>
    public static FamilyInstance InsertLine( Autodesk.Revit.DB.View viewToCreateOn, XYZ p1, XYZ p2, FamilySymbol fsLine, Transaction trans )
    {
      // Passes false for bCanFlip.
      return InsertLine( viewToCreateOn, p1, p2, fsLine, false, trans );
    }

    /// <summary>
    /// Create a line from p1 to p2.
    /// </summary>
    public static FamilyInstance InsertLine( Autodesk.Revit.DB.View viewToCreateOn, XYZ p1, XYZ p2, FamilySymbol fsLine, bool bCanFlip, Transaction trans )
    {
      // Timed under the "InsertLine" key. The matching ClockE below closes the timing.
      Clocks.ClockS( "InsertLine" );

      // A type must be active before instances of it can be placed, so activating here lets
      // callers pass a type that was just loaded.
      if (!fsLine.IsActive)
        fsLine.Activate();

      // The instance is placed at p1 in the view, and then stretched and rotated around that
      // point.
      FamilyInstance fiLine = viewToCreateOn.Document.Create.NewFamilyInstance( p1, fsLine, viewToCreateOn );
      DMUtil.MarkEditable( fiLine );

      // The length parameter carries the real distance. For example, p1 (0,0) and p2 (3,4) give a
      // length of 5.
      DMUtil.SetParam( fiLine, SegmentLength, p1.DistanceTo( p2 ) );

      double angle = DMUtil.Angle( p1, p2 );
      // The rotation axis is a vertical line through p1 (p1's X and Y, up to Z of 10), so the line
      // turns in plan about its start point, by the angle DMUtil.Angle gives from p1 to p2.
      ElementTransformUtils.RotateElement( viewToCreateOn.Document, fiLine.Id, Line.CreateBound( p1, new XYZ( p1.X, p1.Y, 10 ) ), angle );

      // Runs after the rotation, because the vertical test reads the instance's final rotation.
      SetVertical( fiLine, trans );

      Clocks.ClockE( "InsertLine" );

      return fiLine;
    }

    /// <summary>
    /// Set the symbol location to align with start and end points.
    /// </summary>
    public static bool SetVertical( FamilyInstance fi, Transaction trans )
    {
      // Determine if the segment is vertical.
      bool bVertical = IsSegmentVertical( fi );

      // Adjust the symbol location to align with start and end points.
      if (!bVertical)
      {
        // The symbol is only moved for horizontal segments that have a positive ID width and a
        // symbol location that is positive but less than half that width.
        double idWidth = DMUtil.GetParamDouble( fi, "DME_IDWidth" );
        if (idWidth > 0)
        {
          double symbolLocation = DMUtil.GetParamDouble( fi, SymbolLocation );
          if (symbolLocation > 0)
          {
            if (symbolLocation < idWidth * 0.5d )
            {
              double segmentLength = DMUtil.GetParamDouble( fi, SegmentLength );
              if (segmentLength > 0)
                SetSymbolLocation( fi, Math.Max( segmentLength * 0.5d, idWidth * 0.5d ), trans );
              else
                SetSymbolLocation( fi, idWidth * 0.5d, trans );
            }
          }
        }
      }

      // The vertical flag is written every time, even when the symbol location is left as it was.
      DMUtil.SetParam( fi, SegmentVertical, bVertical );
      return bVertical;
    }

    public static bool IsSegmentVertical( FamilyInstance fi )
    {
      // The segment is horizontal when the rotation is in [0, π/4), in (3π/4, 5π/4) or above 7π/4,
      // and vertical otherwise. For example, π/2 is vertical and π is horizontal. Exactly π/4 or
      // 3π/4 counts as vertical, and so does a negative value.
      double fRotation = DMUtil.GetRotation( fi );

      return !(fRotation >= 0 && fRotation < Math.PI * 0.25d)
          && !(fRotation > Math.PI * 0.75d && fRotation < Math.PI * 1.25d)
          && !(fRotation > Math.PI * 1.75d);
    }

    public static void InitializeLineToMatch( FamilyInstance fiFeederSegmentOneLine, FamilyInstance fiFeederSegmentToMatch, Autodesk.Revit.DB.View viewOneLine )
    {
      // Wraps the single segment in a list so both paths share one linking routine and one
      // AddFeederLinkIds pass.
      InitializeLinesToMatch( new List<FamilyInstance> { fiFeederSegmentOneLine }, fiFeederSegmentToMatch, viewOneLine );
    }

    /// <summary>
    /// Initialize the given feeder segments with the links of the feeder segment to match.
    /// </summary>
    public static void InitializeLinesToMatch( List<FamilyInstance> fiFeederSegmentOneLineList, FamilyInstance fiFeederSegmentToMatch, Autodesk.Revit.DB.View viewOneLine )
    {
      // Every link is read from the info of the segment being matched, so the new segments copy
      // its upstream, downstream and circuit links.
      Document doc = fiFeederSegmentToMatch.Document;
      DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo( fiFeederSegmentToMatch );

      FamilyInstance fiDownstreamDeviceOneLine = null;
      ElementId idDownstreamOneLine = info.GetId( "Link_Downstream" );
      // An invalid id leaves the device null. The as casts also give null when the element is not
      // the expected type.
      if (idDownstreamOneLine != ElementId.InvalidElementId)
        fiDownstreamDeviceOneLine = doc.GetElement( idDownstreamOneLine ) as FamilyInstance;

      FamilyInstance fiUpstreamDeviceOneLine = null;
      ElementId idUpstreamOneLine = info.GetId( "Link_Upstream" );
      if (idUpstreamOneLine != ElementId.InvalidElementId)
        fiUpstreamDeviceOneLine = doc.GetElement( idUpstreamOneLine ) as FamilyInstance;

      ElectricalSystem feederCircuitModel = null;
      ElementId idFeederCircuitOneLine = info.GetId( "Link_Circuit" );
      if (idFeederCircuitOneLine != ElementId.InvalidElementId)
        feederCircuitModel = doc.GetElement( idFeederCircuitOneLine ) as ElectricalSystem;

      // This is the model device id and connection number, copied as they are, and they are only
      // used by the feeder path.
      ElementId idDeviceDownstream = info.GetId( "idDeviceDownstream" );
      int iConnectionNumber = info.GetInt( "iConnectionNumber" );
      bool bOneLineBranchCircuit = info.GetBool( "bOneLineBranchCircuit" );

      // The starting list holds the segments of the matched feeder. The new segments are added so
      // AddFeederLinkIds links them all together.
      List<FamilyInstance> feederSegmentListModel = FeederFromFeederSegment( fiFeederSegmentToMatch );
      foreach (FamilyInstance fiFeederSegmentOneLine in fiFeederSegmentOneLineList)
      {
        // The two initializers take upstream and downstream in opposite order. The branch circuit
        // one takes upstream first, and InitializeLine takes downstream first.
        if (bOneLineBranchCircuit)
          InitializeBranchCircuitLine( fiFeederSegmentOneLine, fiUpstreamDeviceOneLine, fiDownstreamDeviceOneLine, feederCircuitModel, viewOneLine );
        else
          InitializeLine( fiFeederSegmentOneLine, fiDownstreamDeviceOneLine, fiUpstreamDeviceOneLine, feederCircuitModel, idDeviceDownstream, iConnectionNumber, viewOneLine );

        feederSegmentListModel.Add( fiFeederSegmentOneLine ); // Used only in AddFeederLinkIds.
      }

      AddFeederLinkIds( feederSegmentListModel, false );
    }

    /// <summary>
    /// Sync parameters for fiFeederSegmentOneLine.
    /// </summary>
    public static void InitializeLine( FamilyInstance fiFeederSegmentOneLine,
                                       FamilyInstance fiDownstreamDeviceOneLine,
                                       FamilyInstance fiUpstreamDeviceOneLine,
                                       ElectricalSystem feederCircuitModel,
                                       ElementId idPanelDownstreamModel,
                                       int iConnectionNumber,
                                       Autodesk.Revit.DB.View viewOneLine )
    {
      // With a view given, the segment is sent behind the other detail elements there. With null,
      // the draw order is left alone.
      if (viewOneLine != null)
      {
        // Changes the document, so an open transaction is needed from the caller.
        DetailElementOrderUtils.SendToBack( fiFeederSegmentOneLine.Document, viewOneLine, fiFeederSegmentOneLine.Id );
      }

      DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo( fiFeederSegmentOneLine );
      info.SetBool( "bOneLineFeeder", true ); // Without this, Branch circuits would also return true, 
                                              // since they have similar the same family/symbol.

      if (feederCircuitModel != null)
      {
        // The circuit, upstream panel, downstream device and connection number are all stored only
        // when a circuit is given.
        info.SetId( "idCircuit", feederCircuitModel.Id );

        // Panel upstream, CB or Switch
        if (feederCircuitModel.BaseEquipment != null)
        {
          // The upstream panel is the circuit's base equipment.
          info.SetId( "idPanelUpstream", feederCircuitModel.BaseEquipment.Id );

          FamilyInstance fi2 = fiFeederSegmentOneLine.Document.GetElement( feederCircuitModel.BaseEquipment.Id ) as FamilyInstance;
          if (fi2 != null)
          {
            DMElementInfo info2 = ElementInfo.GetPanelOrFamilyInstanceInfo( fi2 );
            // A back-link is added, so the upstream panel records this segment under "OL_Circuit".
            info2.SetIdList( "OL_Circuit", fiFeederSegmentOneLine.Id );
            info2.SaveDuringTransaction( );
          }
        }
        else
        {
          // A circuit with no base equipment clears any old upstream panel id.
          info.SetId( "idPanelUpstream", null );
        }

        // Panel downstream
        info.SetId( "idDeviceDownstream", idPanelDownstreamModel );
        info.SetInt( "iConnectionNumber", iConnectionNumber );
      }

      if (fiDownstreamDeviceOneLine != null)
      {
        // Links are written both ways: the segment points to the device, and the downstream device
        // lists the segment as a feeder coming from upstream.
        info.SetId( "Link_Downstream", fiDownstreamDeviceOneLine.Id );

        DMElementInfo info3 = ElementInfo.GetOneLineInstanceDeviceInfo( fiDownstreamDeviceOneLine );
        info3.SetIdList( "Link_FeederUpstream", fiFeederSegmentOneLine.Id );
        info3.SaveDuringTransaction();
      }
      if (fiUpstreamDeviceOneLine != null)
      {
        info.SetId( "Link_Upstream", fiUpstreamDeviceOneLine.Id );

        DMElementInfo info3 = ElementInfo.GetOneLineInstanceDeviceInfo( fiUpstreamDeviceOneLine );
        // The upstream device lists this segment as a feeder leaving it downstream.
        info3.SetIdList( "Link_FeederDownstream", fiFeederSegmentOneLine.Id );
        info3.SaveDuringTransaction();
      }

      // Circuit
      if (feederCircuitModel != null)
      {
        info.SetId( "Link_Circuit", feederCircuitModel.Id );

        // Circuit data is copied onto the diagram segment so it shows the circuit's values.
        TransferData( feederCircuitModel, fiFeederSegmentOneLine, false  );

        DMElementInfo info2 = ElementInfo.GetCircuitInfo( feederCircuitModel );
        // The circuit records the segment under "OL_Feeder", so the circuit can find its diagram
        // feeders.
        info2.SetIdList( "OL_Feeder", fiFeederSegmentOneLine.Id );
        info2.SaveDuringTransaction();
      }

      // The segment's own info is saved only after all its links are set, and before the
      // downstream panel is updated.
      info.SaveDuringTransaction();

      // Panel downstream
      if (idPanelDownstreamModel != null)
      {
        // This lookup is independent of the circuit check above, so a downstream panel id alone
        // still gets its "OL_Feeder" back-link.
        FamilyInstance fi2 = fiFeederSegmentOneLine.Document.GetElement( idPanelDownstreamModel ) as FamilyInstance;
        if (fi2 != null)
        {
          DMElementInfo info2 = ElementInfo.GetPanelOrFamilyInstanceInfo( fi2 );
          info2.SetIdList( "OL_Feeder", fiFeederSegmentOneLine.Id );
          info2.SaveDuringTransaction();
        }
      }
    }

    /// <summary>
    /// Connect the given feeder segment to the given upstream and downstream devices (single-line devices only).
    /// </summary>
    public static void InitializeBranchCircuitLine( List<FamilyInstance> feederSegmentInstances,
                                                    FamilyInstance fiUpstreamDeviceOneLine,
                                                    FamilyInstance fiDownstreamDeviceOneLine,
                                                    ElectricalSystem branchCircuitModel,
                                                    Autodesk.Revit.DB.View viewOneLine )
    {
      // Each segment gets the same upstream device, downstream device and circuit. An empty list
      // does nothing.
      foreach (FamilyInstance feederSegmentInstance in feederSegmentInstances)
      {
        InitializeBranchCircuitLine( feederSegmentInstance, fiUpstreamDeviceOneLine, fiDownstreamDeviceOneLine, branchCircuitModel, viewOneLine );
      }
    }
    #endregion // DorleRaEMEPOneLine.cs - Create Feeder Segment Lines - Update

    #endregion // Diagram Feeder

  }
}
