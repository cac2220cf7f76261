/*
 * Each class is a Revit external command whose Execute runs inside a DMAnalytics.BeginCommand
 * scope, checks the active document, then hands the work to OneLineDiagram, ElectricalSchemas,
 * DMLicense or a UIForm dialog. Where a command has guards (project or family document, license,
 * view), DMAnalytics.ArmCommand runs only after they pass. A guard that fails ends the command
 * quietly, and most commands then still report Succeeded. Riser commands open
 * OneLineDiagram.Caches and DMUtil.WorkeshareCaches scopes that live only as long as the call they
 * wrap. Every Execute catches exceptions, passes them to DMCommand.HandleException with a display
 * title, and returns Failed.
 */
using System;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
namespace ZallaNix;

/// <summary>
/// Manual transaction mode means Revit opens no transaction for the command, so any model change
/// has to happen inside transactions or transaction groups that the called code starts itself.
/// </summary>
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_Riser_2_2_PanelMove : IExternalCommand
{
	/// <summary>
	/// The embedded newline splits the label over two lines. Where single-line text is needed, such
	/// as a transaction group name, this document strips it with DMUtil.RemoveLinebreaks.
	/// </summary>
	public static string name = "Panel\nMove";

	/// <summary>
	/// Static initializers run in textual order, so name is already set when RiserErrorName reads
	/// it. Moving this line above name would pass null. The value is computed once, so a later
	/// change to name does not reach errorName.
	/// </summary>
	public static string errorName = DMCommand.RiserErrorName(name);

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		// The using block disposes the analytics scope on every exit, both the return inside try
		// and the one in catch.
		using (DMAnalytics.BeginCommand())
		{
			try
			{
				// The && short-circuits, so CheckView only reads the active document after
				// CheckProjectDocument has accepted it. If either check fails, no work is done and
				// the method falls through to Succeeded.
				if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
				{
					// ArmCommand is called only after both guards pass, so a rejected run never
					// reaches it.
					DMAnalytics.ArmCommand(name);
					// Unlike the segment and circuit commands, this call is not wrapped in
					// OneLineDiagram.Caches or WorkeshareCaches scopes.
					OneLineDiagram.EquipmentMoveCommand(commandData.Application.ActiveUIDocument, errorName);
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				// The message parameter is never set. All reporting goes through HandleException
				// under the riser error title, and the command returns Failed.
				DMCommand.HandleException(errorName, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_Riser_4_04_SegmentMove : IExternalCommand
{
	public static string name = "Segment\nMove";

	public static string errorName = DMCommand.RiserErrorName(name);

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			try
			{
				if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
				{
					DMAnalytics.ArmCommand(name);
					// OneLineDiagram.Caches is the outer scope and WorkeshareCaches the inner one.
					// Disposal runs inner first, and both end as soon as SegmentMoveCommand
					// returns or throws.
					using (new OneLineDiagram.Caches())
					{
						using (new DMUtil.WorkeshareCaches())
						{
							OneLineDiagram.SegmentMoveCommand(commandData.Application.ActiveUIDocument, errorName);
						}
					}
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception e)
			{
				DMCommand.HandleException(errorName, commandData.Application.Application, e);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_Riser_4_09_SegmentTrimExtend : IExternalCommand
{
	public static string name = "Segment\nTrim/Extend";

	public static string errorName = DMCommand.RiserErrorName(name);

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			try
			{
				if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
				{
					DMAnalytics.ArmCommand(name);
					using (new OneLineDiagram.Caches())
					{
						using (new DMUtil.WorkeshareCaches())
						{
							// Trim/extend is carried out by FilletFeeder inside the same pair of
							// cache scopes as Segment Move.
							OneLineDiagram.FilletFeeder(commandData.Application.ActiveUIDocument, errorName);
						}
					}
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception e)
			{
				DMCommand.HandleException(errorName, commandData.Application.Application, e);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_Family_1_2_InsertConPt : IExternalCommand
{
	public static string name = "Insert\nConnection Point";

	/// <summary>
	/// This family-document command still builds its error title with RiserErrorName, like the
	/// riser commands.
	/// </summary>
	public static string errorName = DMCommand.RiserErrorName(name);

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			try
			{
				// This command needs a family document rather than a project. With showMessage
				// false, a failed license check gives no prompt, and the command returns Succeeded
				// having done nothing.
				if (commandData.Application.ActiveUIDocument.Document.IsFamilyDocument && DMLicense.CheckJustLicense(showMessage: false, commandData.Application.ActiveUIDocument, Main.releaseDate))
				{
					DMAnalytics.ArmCommand(name);
					// InsertConnectionPoint receives the whole UIApplication, not the active
					// UIDocument that the other commands pass.
					OneLineDiagram.InsertConnectionPoint(commandData.Application, errorName);
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(errorName, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd__ZZZ_1_ViewModelDataListsFromOneLine : IExternalCommand
{
	/// <summary>
	/// This command has no name field and never calls ArmCommand. Its error title is a literal
	/// string.
	/// </summary>
	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			// The shared static DMThread.currentForm is cleared at the start, so any form
			// reference left by an earlier command is gone before this one runs.
			DMThread.currentForm = null;
			try
			{
				// In a family document nothing happens and Succeeded is returned.
				if (!commandData.Application.ActiveUIDocument.Document.IsFamilyDocument)
				{
					ElectricalSchemas.ViewModelDataLists(commandData.Application.ActiveUIDocument);
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException("View Model Data Lists", commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd__ZZZ_2_ViewDataLists : IExternalCommand
{
	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				// The two ifs test opposite values of IsFamilyDocument on the same document, so
				// exactly one of the viewers runs.
				if (!commandData.Application.ActiveUIDocument.Document.IsFamilyDocument)
				{
					ElectricalSchemas.ViewDataLists(commandData.Application.ActiveUIDocument);
				}
				if (commandData.Application.ActiveUIDocument.Document.IsFamilyDocument)
				{
					ElectricalSchemas.ViewFamilyDataLists(commandData.Application.ActiveUIDocument);
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException("View Data Lists", commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_X_01_Custom_UserOptions : IExternalCommand
{
	public static string name = "User Options";

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				// There are no document or license guards, so this dialog opens even when no
				// project is active.
				DMAnalytics.ArmCommand(name);
				// The model is created first and passed through the view model to the view. Edits
				// made in the dialog therefore land on this same model instance.
				UIForm.UserOptionsFireModel userOptionsFireModel = new UIForm.UserOptionsFireModel();
				UIForm.UserOptionsFireViewModel userOptionsFireViewModel = new UIForm.UserOptionsFireViewModel(userOptionsFireModel);
				UIForm.UserOptionsFireView userOptionsFireView = new UIForm.UserOptionsFireView(userOptionsFireViewModel);
				// ShowDialog returns a nullable bool, so only an explicit true saves. False, or
				// closing the window, discards the edits.
				if (userOptionsFireView.ShowDialog() == true)
				{
					userOptionsFireModel.Save();
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(name, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_X_02_Custom_ProjectOptions : IExternalCommand
{
	public static string name = "Project Options";

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				// Only the project-document check is made here; there is no license check.
				if (DMCommand.CheckProjectDocument(commandData))
				{
					DMAnalytics.ArmCommand(name);
					using (new OneLineDiagram.Caches())
					{
						// The group is named with the newline removed. Every transaction the
						// dialog commits is gathered into this group.
						using (Autodesk.Revit.DB.TransactionGroup transactionGroup = new Autodesk.Revit.DB.TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name)))
						{
							transactionGroup.Start();
							UIForm.FireProjectOptionsView fireProjectOptionsView = new UIForm.FireProjectOptionsView(commandData.Application.ActiveUIDocument);
							// If the dialog does not return true, the group is disposed without
							// Assimilate, and Revit rolls back the transactions it collected.
							if (fireProjectOptionsView.ShowDialog() == true)
							{
								// Assimilate merges the dialog's committed transactions into one
								// undo entry named after the command.
								transactionGroup.Assimilate();
							}
						}
					}
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(name, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_Family_1_1_FamilyEdit : IExternalCommand
{
	public static string name = "Family\nEdit";

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				// The checks below run in order and stop at the first failure. Most failures
				// return Failed, while a false from EnsureFamilyNotSingleMatchingType returns
				// Cancelled.
				Autodesk.Revit.DB.Document document = commandData.Application.ActiveUIDocument.Document;
				if (document.IsFamilyDocument && DMLicense.CheckJustLicense(showMessage: false, commandData.Application.ActiveUIDocument, Main.releaseDate))
				{
					DMAnalytics.ArmCommand(name);
					// GetIntValue comes from ZallaNix.Utilities.Extensions. A family whose
					// category id equals this value is rejected with the detail-item message.
					if (document.OwnerFamily.FamilyCategory.Id.GetIntValue() == -2002000L)
					{
						DMUtil.MessageBox("This command does not work in detail item families.\n\nYou most likely are trying to run this command on a riser diagram graphic family. Make those changes using standard Revit functions.\n\nUse this command in the model family instead.");
						return Autodesk.Revit.UI.Result.Failed;
					}
					// The out value familyClassifier is kept, because it later decides between the
					// device and panel editors. When the check fails, the command ends with Failed
					// and shows no message of its own here.
					if (!Utilities.Shared.FamilyClassifierUtil.IsFireSupported(document.OwnerFamily, out var familyClassifier, true))
					{
						return Autodesk.Revit.UI.Result.Failed;
					}
					// ConfigureFamilyDuringCommand runs before the type checks, so those checks
					// see the family after it has been configured.
					if (!Main.ConfigureFamilyDuringCommand(document))
					{
						return Autodesk.Revit.UI.Result.Failed;
					}
					if (!Utilities.Shared.EditFamilyShared.EnsureFamilyNotSingleMatchingType(document))
					{
						return Autodesk.Revit.UI.Result.Cancelled;
					}
					// This check reads the document again through commandData. It is the same
					// document held in the local variable above.
					if (!Utilities.Shared.EditFamilyShared.HasValidTypes(commandData.Application.ActiveUIDocument.Document))
					{
						DMUtil.MessageBox("This family does not have any types. The \"" + DMUtil.RemoveLinebreaks(name) + "\" command requires types to function properly.\n\nUse the Revit \"Create->Properties->Family Types\" command to add types to this family.");
						return Autodesk.Revit.UI.Result.Failed;
					}
					using (Autodesk.Revit.DB.TransactionGroup transactionGroup = new Autodesk.Revit.DB.TransactionGroup(document, DMUtil.RemoveLinebreaks(name)))
					{
						transactionGroup.Start();
						// The shared-parameter call and the editor both run inside the group, so
						// parameters added here are merged with the dialog's edits.
						if (familyClassifier.IsFireDevice)
						{
							// Only device families get the device parameters. Panel
							// families take the default set.
							DMParameters.AddFamilySharedParameters(document, deviceNotPanel: true);
							UIForm.EditFamilyFireDeviceView editFamilyFireDeviceView = new UIForm.EditFamilyFireDeviceView(document);
							editFamilyFireDeviceView.ShowDialog();
						}
						else
						{
							DMParameters.AddFamilySharedParameters(document);
							UIForm.EditFamilyFirePanelView editFamilyFirePanelView = new UIForm.EditFamilyFirePanelView(document);
							editFamilyFirePanelView.ShowDialog();
						}
						// Assimilate runs whatever the dialog returns. Parameters added and
						// anything the editor commits stay in the model as one undo step.
						transactionGroup.Assimilate();
					}
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(name, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_Design_1_6_FamilyEdit : IExternalCommand
{
	/// <summary>
	/// This short label is passed to the shared in-project edit routine. Analytics and error
	/// reporting use namePulldown instead.
	/// </summary>
	public static string name = "Family\nEdit";

	public static string namePulldown = "Family Edit in Project";

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				// Both a project document and a license are required. A failed check is silent and
				// still returns Succeeded.
				if (DMCommand.CheckProjectDocument(commandData) && DMLicense.CheckJustLicense(showMessage: false, commandData.Application.ActiveUIDocument, Main.releaseDate))
				{
					DMAnalytics.ArmCommand(namePulldown);
					// All of the work, including any transactions, happens inside
					// FamilyEditInProjectCommand, which receives the full commandData.
					Utilities.Shared.EditFamilyInProjectShared.FamilyEditInProjectCommand(commandData, name);
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(namePulldown, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_X_05_Custom_DeviceGraphics : IExternalCommand
{
	public static string name = "Riser Diagram Device Graphics";

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				if (DMCommand.CheckProjectDocument(commandData))
				{
					DMAnalytics.ArmCommand(name);
					// The dialog's result is ignored. Whatever it changes is handled inside the
					// view itself.
					UIForm.FileOneLineGraphicsFireView fileOneLineGraphicsFireView = new UIForm.FileOneLineGraphicsFireView(commandData.Application.ActiveUIDocument);
					fileOneLineGraphicsFireView.ShowDialog();
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(name, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_X_06_Custom_WireGraphics : IExternalCommand
{
	public static string name = "Riser Diagram Wire Graphics";

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				if (DMCommand.CheckProjectDocument(commandData))
				{
					DMAnalytics.ArmCommand(name);
					// As with the device graphics command, the dialog result is not inspected, and
					// Succeeded is returned once the dialog closes.
					UIForm.FileOneLineFeederFireView fileOneLineFeederFireView = new UIForm.FileOneLineFeederFireView(commandData.Application.ActiveUIDocument);
					fileOneLineFeederFireView.ShowDialog();
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(name, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_X_04_Custom_CircuitTypes : IExternalCommand
{
	public static string name = "Circuit Types";

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				if (DMCommand.CheckProjectDocument(commandData))
				{
					DMAnalytics.ArmCommand(name);
					// Only the worksharing cache wraps this dialog; there is no
					// OneLineDiagram.Caches scope.
					using (new DMUtil.WorkeshareCaches())
					{
						UIForm.CircuitTypesView circuitTypesView = new UIForm.CircuitTypesView(commandData.Application.ActiveUIDocument);
						circuitTypesView.ShowDialog();
					}
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(name, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_Riser_3_3_CircuitUpdate : IExternalCommand
{
	public static string name = "Circuit\nUpdate";

	public static string errorName = DMCommand.RiserErrorName(name);

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				if (DMCommand.CheckProjectDocument(commandData))
				{
					DMAnalytics.ArmCommand(name);
					// Both cache scopes wrap UpdateCircuit, and the returns below leave through
					// them. The caches are therefore disposed before Revit receives the result.
					using (new OneLineDiagram.Caches())
					{
						using (new DMUtil.WorkeshareCaches())
						{
							// The bool from UpdateCircuit becomes the command result directly:
							// true gives Succeeded and false gives Failed.
							if (OneLineDiagram.UpdateCircuit(commandData.Application.ActiveUIDocument, errorName))
							{
								return Autodesk.Revit.UI.Result.Succeeded;
							}
							return Autodesk.Revit.UI.Result.Failed;
						}
					}
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(name, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_Riser_3_4_CircuitRemove : IExternalCommand
{
	public static string name = "Circuit\nRemove";

	public static string errorName = DMCommand.RiserErrorName(name);

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				if (DMCommand.CheckProjectDocument(commandData))
				{
					// Arming happens before the cache scopes open, so an exception during cache
					// setup still goes through HandleException after arming.
					DMAnalytics.ArmCommand(name);
					using (new OneLineDiagram.Caches())
					{
						using (new DMUtil.WorkeshareCaches())
						{
							// EraseCircuit's bool decides the result the same way as Circuit
							// Update, inside the same pair of cache scopes.
							if (OneLineDiagram.EraseCircuit(commandData.Application.ActiveUIDocument, errorName))
							{
								return Autodesk.Revit.UI.Result.Succeeded;
							}
							return Autodesk.Revit.UI.Result.Failed;
						}
					}
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(name, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_Riser_3_2_CircuitModify : IExternalCommand
{
	public static string name = "Circuit\nModify";

	public static string errorName = DMCommand.RiserErrorName(name);

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				if (DMCommand.CheckProjectDocument(commandData))
				{
					DMAnalytics.ArmCommand(name);
					using (new OneLineDiagram.Caches())
					{
						using (new DMUtil.WorkeshareCaches())
						{
							// Here the editing is done by the UIForm.EditRiserCircuit helper
							// rather than a OneLineDiagram method. Its bool becomes Succeeded or
							// Failed.
							if (UIForm.EditRiserCircuit.EditCircuitFromCommand(commandData.Application.ActiveUIDocument))
							{
								return Autodesk.Revit.UI.Result.Succeeded;
							}
							return Autodesk.Revit.UI.Result.Failed;
						}
					}
				}
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(name, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_Riser_3_1_CircuitInsert : IExternalCommand
{
	public static string name = "Circuit\nInsert";

	public static string errorName = DMCommand.RiserErrorName(name);

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				if (DMCommand.CheckProjectDocument(commandData))
				{
					DMAnalytics.ArmCommand(name);
					using (new OneLineDiagram.Caches())
					{
						using (new DMUtil.WorkeshareCaches())
						{
							// The equipment caches start empty, so insertion never
							// sees equipment data cached by an earlier command. The family info
							// cache is innermost and is disposed first.
							using (new DistributionEquipment.Caches(true))
							{
								using (new ElementInfo.FamilyInfoCache())
								{
									// InsertCircuit runs within four nested scopes. They are
									// disposed from the family info cache outward before the
									// result reaches Revit.
									if (OneLineDiagram.InsertCircuit(commandData.Application.ActiveUIDocument, errorName))
									{
										return Autodesk.Revit.UI.Result.Succeeded;
									}
									return Autodesk.Revit.UI.Result.Failed;
								}
							}
						}
					}
				}
				// This line is reached only when CheckProjectDocument rejects the document, and in
				// that case this command reports Failed.
				return Autodesk.Revit.UI.Result.Failed;
			}
			catch (Exception ex)
			{
				// Errors here are reported under the riser error title, errorName, rather than the
				// plain name.
				DMCommand.HandleException(errorName, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_Z_05_Help_UL : IExternalCommand
{
	public static string name = "Update License";

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				// License activation runs without any document or license guard, so it also works
				// with no project open.
				DMAnalytics.ArmCommand(name);
				// Activate receives the UIApplication, so it does not depend on an active
				// document.
				DMLicense.Activate(commandData.Application);
				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(name, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
		}
	}
}

[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class cmd_AI_ConfigureAgent : IExternalCommand
{
	public static string name = "Configure AI Agent";

	public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
	{
		using (DMAnalytics.BeginCommand())
		{
			DMThread.currentForm = null;
			try
			{
				// ActiveUIDocument is read once and null-checked, because the license check below
				// needs an open document.
				Autodesk.Revit.UI.UIDocument uiDoc = commandData.Application.ActiveUIDocument;
				if (uiDoc == null || uiDoc.Document == null)
				{
					// When no document is open, the user sees this message and the method still
					// reaches the Succeeded return at the end.
					DMUtil.MessageBox("Open a project before configuring an AI agent.\n\nFireBIM checks your license when this command runs, and that requires an open project.");
				}
				else if (DMLicense.CheckJustLicense(false, uiDoc, Main.releaseDate))
				{
					// Arming and the dialog happen only after the license check passes. A failed
					// check shows nothing, because showMessage is false.
					DMAnalytics.ArmCommand(name);
					ZallaNix.AI.AIConfigureAgentDialog dialog = new ZallaNix.AI.AIConfigureAgentDialog();
					dialog.ShowDialog();
				}
			}
			catch (Exception ex)
			{
				DMCommand.HandleException(name, commandData.Application.Application, ex);
				return Autodesk.Revit.UI.Result.Failed;
			}
			// Every path that does not throw ends here, including a missing document and a failed
			// license check, so Revit always receives Succeeded from them.
			return Autodesk.Revit.UI.Result.Succeeded;
		}
	}
}
