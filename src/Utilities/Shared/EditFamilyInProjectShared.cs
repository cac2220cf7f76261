/*
 * Opens the family of a project device or panel for editing, runs the family editor's fire dialog
 * on it and loads the result back into the project. The element comes from the current selection
 * or, failing that, a single pick. Each gate (editability, fire support, configuration, types and
 * type matching) can end the command early. The family document is closed without saving on every
 * path.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Family Edit in a project: the family of the selected (or picked) device or panel is opened,
    /// edited with the same dialog and gates as the family editor's Family Edit, loaded back into
    /// the project and closed.
    /// </summary>
    public static class EditFamilyInProjectShared
    {
        public static void FamilyEditInProjectCommand(ExternalCommandData commandData, string commandName)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Only the first family instance in the selection is used; any other selected elements
            // are ignored.
            FamilyInstance fi = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id) as FamilyInstance)
                .FirstOrDefault(x => x != null);
            if (fi == null)
            {
                try
                {
                    Reference r = uidoc.Selection.PickObject(ObjectType.Element, "Select the device or panel whose family you want to edit");
                    fi = doc.GetElement(r.ElementId) as FamilyInstance;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // A cancelled pick ends the command without a message.
                    return;
                }
            }
            // A picked element that is not a family instance also lands here.
            if (fi == null)
            {
                DMUtil.MessageBox("Select a device or panel to edit its family.");
                return;
            }

            Family family = fi.Symbol.Family;
            if (!family.IsEditable)
            {
                DMUtil.MessageBox("The family \"" + family.Name + "\" cannot be edited.");
                return;
            }
            if (!FamilyClassifierUtil.IsFireSupported(family, out var familyClassifier, true))
            {
                // IsFireSupported has already told the user why, since bShowMessage is true.
                return;
            }

            Document famDoc = doc.EditFamily(family);
            try
            {
                // A return inside the try still runs the finally block, so a refused gate closes
                // the family unsaved and loads nothing back.
                if (!Main.ConfigureFamilyDuringCommand(famDoc)) return;
                if (!EditFamilyShared.EnsureFamilyNotSingleMatchingType(famDoc)) return;
                if (!EditFamilyShared.HasValidTypes(famDoc))
                {
                    DMUtil.MessageBox("This family does not have any types. The \"" + DMUtil.RemoveLinebreaks(commandName) + "\" command requires types to function properly.\n\nEdit the family and use the Revit \"Create->Properties->Family Types\" command to add types to it.");
                    return;
                }
                using (TransactionGroup transactionGroup = new TransactionGroup(famDoc, DMUtil.RemoveLinebreaks(commandName)))
                {
                    transactionGroup.Start();
                    // IsFireSupported lets through fire devices and every electrical-equipment
                    // panel, so the else branch takes any panel, whether fire-flagged or not.
                    if (familyClassifier.IsFireDevice)
                    {
                        DMParameters.AddFamilySharedParameters(famDoc, deviceNotPanel: true);
                        new UIForm.EditFamilyFireDeviceView(famDoc).ShowDialog();
                    }
                    else
                    {
                        DMParameters.AddFamilySharedParameters(famDoc);
                        new UIForm.EditFamilyFirePanelView(famDoc).ShowDialog();
                    }
                    // Assimilate merges the dialog's transactions into one, named after the
                    // command.
                    transactionGroup.Assimilate();
                }
                // The edits reach the project's instances only once the family is loaded back.
                famDoc.LoadFamily(doc, new ElementInfo.DMFamilyLoadOptions());
            }
            finally
            {
                // Closed without saving: only the LoadFamily call above carries the edits out, and
                // after an early return they are discarded.
                famDoc.Close(false);
            }
        }
    }
}
