using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
	class DMParameters
	{
		/// <summary>
		/// Resolved relative to the folder of the executing add-in assembly.
		/// </summary>
		public static string SharedParametersFilename = "FireBIM Shared Parameters.txt";

		public static string AddProjectSharedParameters(Document doc)
		{
			// Make sure this is a project document.
			if (doc.IsFamilyDocument)
				return "";

			// Get the original path so that we can put it back when we are done.
			string originalPath = doc.Application.SharedParametersFilename;

			// Assign the path.
			string strFilename = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;
			// Revit reads shared parameters through this application-wide setting. It is pointed
			// at the file next to the add-in assembly, and the original path is restored after the
			// commit below.
			doc.Application.SharedParametersFilename = strFilename;

			// Open the file.
			DefinitionFile source = DMUtil.OpenSharedParameterFile(doc.Application, "Configure Document");
			if (source == null)
			{
				doc.Application.SharedParametersFilename = originalPath;
				return "Configuration error.\nUnable to open shared parameters file.\n\nFile Location: " + System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;
			}

			// Device group
			DefinitionGroup DeviceGroup = source.Groups["Device"];
			if (DeviceGroup == null)
			{
				doc.Application.SharedParametersFilename = originalPath;
				return "Configuration error.\nDevice group missing from shared parameters file.";
			}

			// Circuit group
			DefinitionGroup CircuitGroup = source.Groups["Circuit"];
			if (CircuitGroup == null)
			{
				doc.Application.SharedParametersFilename = originalPath;
				return "Configuration error.\nCircuit group missing from shared parameters file.";
			}

			// Other group
			DefinitionGroup OtherGroup = source.Groups["Other"];
			if (OtherGroup == null)
			{
				doc.Application.SharedParametersFilename = originalPath;
				return "Configuration error.\nOther group missing from shared parameters file.";
			}

			// Create binding categoryset
			CategorySet deviceCategorySet = doc.Application.Create.NewCategorySet();
			Category deviceCategory = doc.Settings.Categories[BuiltInCategory.OST_ElectricalCircuit];
			deviceCategorySet.Insert(deviceCategory);
			InstanceBinding deviceInstanceBinding = doc.Application.Create.NewInstanceBinding(deviceCategorySet);

			// Create binding categoryset
			CategorySet panelCategorySet = doc.Application.Create.NewCategorySet();
			Category panelCategory = doc.Settings.Categories[BuiltInCategory.OST_ElectricalInternalCircuits];
			panelCategorySet.Insert(panelCategory);
			InstanceBinding panelInstanceBinding = doc.Application.Create.NewInstanceBinding(panelCategorySet);

			using (Transaction transaction = new Transaction(doc, "Added FireBIM shared parameters"))
			{
				transaction.Start();

				string sUpdateError = "";
				string sCreateError = "";

				// Circuit parameters.
				List<string> sCircuitParameters = new List<string> {
					"SYVAREN_Length",
					"SYVAREN_Type",
					"SYVAREN_Cable",
					"SYVAREN_Conductor",
					"SYVAREN_EndOfLineLabel",
					"SYVAREN_Class",
					"SYVAREN_Class_Index"
				};

				foreach (string sParameter in sCircuitParameters)
				{
					Definition def = CircuitGroup.Definitions[sParameter];
					if (def == null)
					{
						DMUtil.MessageBox(sParameter + " is null");
						continue;
					}

					// Failures are only collected here. They are reported only if the whole
					// transaction fails to commit.
					BindParameter(doc, sParameter, def, deviceCategory, deviceInstanceBinding, GroupTypeId.FireProtection, ref sCreateError, ref sUpdateError);
				}

				List<string> sDeviceParameters = new List<string>
				{
					"SYVAREN_AlarmLoad",
					"SYVAREN_StandbyLoad"
				};

				foreach (string sDeviceParameter in sDeviceParameters)
				{
					Definition def = DeviceGroup.Definitions[sDeviceParameter];
					if (def == null)
					{
						DMUtil.MessageBox(sDeviceParameter + " is null");
						continue;
					}

					BindParameter(doc, sDeviceParameter, def, deviceCategory, deviceInstanceBinding, GroupTypeId.FireProtection, ref sCreateError, ref sUpdateError);
				}

				List<string> sOtherParameters = new List<string>
				{
					"SYVAREN_LastModified"
				};

				foreach (string sOtherParameter in sOtherParameters)
				{
					Definition def = OtherGroup.Definitions[sOtherParameter];
					if (def == null)
					{
						DMUtil.MessageBox(sOtherParameter + " is null");
						continue;
					}

					BindParameter(doc, sOtherParameter, def, deviceCategory, deviceInstanceBinding, GroupTypeId.IdentityData, ref sCreateError, ref sUpdateError);
				}

				List<string> sPanelParameters = new List<string>
				{
					"SYVAREN_Length",
					"SYVAREN_Type",
					"SYVAREN_Cable",
					"SYVAREN_Conductor"
				};

				foreach (string sParameter in sPanelParameters)
				{
					Definition def = CircuitGroup.Definitions[sParameter];
					if (def == null)
					{
						DMUtil.MessageBox(sParameter + " is null");
						continue;
					}

					// These definitions were already bound to circuits above, so BindParameter
					// takes the existing-binding path and adds the internal-circuit category to
					// that binding.
					BindParameter(doc, sParameter, def, panelCategory, panelInstanceBinding, GroupTypeId.FireProtection, ref sCreateError, ref sUpdateError);
				}

				var status = transaction.Commit();

				// The path is restored whether or not the commit succeeded.
				doc.Application.SharedParametersFilename = originalPath;

				// The accumulated update and create lists are reported only when the commit itself
				// fails.
				if (status != TransactionStatus.Committed)
				{
					string sError = "Error configuring shared parameters.\n\nRevit should have displayed some additional errors. These errors need to be resolved. Often running the \"Synchronize with Central\" command is necessary.\n\nOnce you have fixed the errors, run a FireBIM command. If no errors occur, you are set. If errors continue to occur, there is something else that needs to be fixed.";
					if (sUpdateError != "")
					{
						sError += "\nError updating shared parameters:" + sUpdateError;
					}

					if (sCreateError != "")
					{
						sError += "\nError creating shared parameters:" + sCreateError;
					}

					return sError;
				}
			}

			return "";
		}

		public static void AddParameterToGeneralGroup(Document doc, ExternalDefinition def)
		{
			// The final true makes the parameter an instance parameter rather than a type
			// parameter.
			doc.FamilyManager.AddParameter(def, GroupTypeId.General, true);
		}

		public static string AddFamilySharedParameters(Document doc, bool deviceNotPanel = false)
		{
			// Make sure this is a family document.
			if (!doc.IsFamilyDocument)
				return "";

			// Family info is read from the family that owns this family document.
			DMElementInfo info = ElementInfo.GetFamilyInfo(doc.OwnerFamily);

			// Don't bother if already loaded.
			if (info.GetBool("SharedParametersLoaded3"))
				return "";

			// Get the original path so that we can put it back when we are done.
			string originalPath = doc.Application.SharedParametersFilename;
			doc.Application.SharedParametersFilename = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;

			// Open the file.
			DefinitionFile source = doc.Application.OpenSharedParameterFile();
			if (source == null)
			{
				doc.Application.SharedParametersFilename = originalPath;
				return "Configuration error.\nUnable to open shared parameters file.\n\nFile Location: " + System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;
			}

			DefinitionGroup DeviceGroup = source.Groups["Device"];
			DefinitionGroup OtherGroup = source.Groups["Other"];
			if (DeviceGroup == null)
			{
				doc.Application.SharedParametersFilename = originalPath;
				return "Configuration error.\nDevice group missing from shared parameters file.";
			}

			if (OtherGroup == null)
			{
				doc.Application.SharedParametersFilename = originalPath;
				return "Configuration error.\nOther group missing from shared parameters file.";
			}

			using (Transaction transaction = new Transaction(doc, "Added FireBIM shared parameters"))
			{
				transaction.Start();

				FamilyManager manager = doc.FamilyManager;

				List<string> sDeviceParameters = null;
				if (deviceNotPanel)
				{
					sDeviceParameters = new List<string>
					{
						"SYVAREN_AlarmLoad",
						"SYVAREN_StandbyLoad",
						"SYVAREN_SpeakerPower",
						"SYVAREN_StrobeOutputRating",
						"SYVAREN_Address",
						"SYVAREN_Mounting",
						"SYVAREN_Note"
					};
				}
				else
				{
					sDeviceParameters = new List<string>
					{
						"SYVAREN_AlarmLoad",
						"SYVAREN_StandbyLoad",
						"SYVAREN_Note",
						"SYVAREN_Mounting"
					};
				}

				foreach (string sParameter in sDeviceParameters)
				{
					ExternalDefinition def = DeviceGroup.Definitions[sParameter] as ExternalDefinition;
					// Parameters already in the family are skipped, so running this again adds
					// only the missing ones.
					if (def != null && manager.get_Parameter((Definition)def) == null)
					{
						// SYVAREN_Mounting and SYVAREN_Note go under Identity Data; every other device
						// parameter goes under Fire Protection.
						ForgeTypeId group = (sParameter == "SYVAREN_Mounting" || sParameter == "SYVAREN_Note") ? GroupTypeId.IdentityData : GroupTypeId.FireProtection;
						manager.AddParameter(def, group, true);
					}
				}

				List<string> sOtherParameters = new List<string>
				{
					"SYVAREN_LastModified"
				};

				foreach (string sOtherParameter in sOtherParameters)
				{
					ExternalDefinition def = OtherGroup.Definitions[sOtherParameter] as ExternalDefinition;
					if (def != null && manager.get_Parameter((Definition)def) == null)
					{
						manager.AddParameter(def, GroupTypeId.IdentityData, true);
					}
				}

				// Store info on the family that we loaded parameters.
				info.SetBool("SharedParametersLoaded3", true);
				info.SaveDuringTransaction();

				var status = transaction.Commit();

				doc.Application.SharedParametersFilename = originalPath;

				if (status != TransactionStatus.Committed)
				{
					return "Error configuring shared parameters.";
				}
			}

			return "";
		}

		// We do shared parameters for OneLine values on Distribution Equipments
		// so that we can convert the old FireBIM ALarm/Standby values into a more universal form for sharing.
		public static void LoadDistributionEquipmentOneLineParameters(Family fam, Document doc, bool bFeeder2, bool bXFMR, bool bAll)
		{
			DMElementInfo info = null;
			if (fam != null)
			{
				info = ElementInfo.GetOneLineFamilyInfo(fam);
			}

			// Don't bother if already loaded.
			if (info == null || info.GetInt("iParametersLoaded") == 0)
			{

				LoadDistributionEquipmentOneLineParametersClass loadParams = new LoadDistributionEquipmentOneLineParametersClass(fam, doc, bFeeder2, bXFMR, bAll);
				loadParams.StartJob();
			}
		}
		public static void LoadParams(Document doc)
		{
			// Get the original path so that we can put it back when we are done.
			string originalPath = doc.Application.SharedParametersFilename;
			doc.Application.SharedParametersFilename = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;

			// Open the file.
			DefinitionFile source = doc.Application.OpenSharedParameterFile();
			if (source == null)
			{
				doc.Application.SharedParametersFilename = originalPath;
				return;
			}

			// Start a new transaction
			using (Transaction t = new Transaction(doc, "Added DME Parameters"))
			{
				t.Start();

				DMElementInfo oeinfo = ElementInfo.GetFamilyInfo(doc.OwnerFamily);

				DefinitionGroup PanelDefGroup = source.Groups["Panel"];
				DefinitionGroup RevitDefGroup = source.Groups["Revit Duplicate"];
				if (PanelDefGroup == null || RevitDefGroup == null)
				{
					doc.Application.SharedParametersFilename = originalPath;
					return;
				}

				// SYVAREN_Revit Panel and SYVAREN_Revit_Circuit_Number have to be text parameters so we can display the value even when blank.
				// If we try to display a YesNo parameter that is false, the value is displayed as X but we need the value to display as blank not X.
				string[] actualValueParams = {
					"SYVAREN_Revit_Panel",
					"SYVAREN_Revit_Circuit_Number"
                };

				foreach (string sParam in actualValueParams)
				{
					FamilyParameter p = doc.FamilyManager.get_Parameter(sParam);
					if (p == null)
					{
						ExternalDefinition def = RevitDefGroup.Definitions[sParam] as ExternalDefinition;

						if (def == null)
						{
							DMUtil.MessageBox(sParam + " is null");
							continue;
						}

						DMParameters.AddParameterToGeneralGroup(doc, def);
					}
				}

				t.Commit();
			}

			// Put back the original path.
			doc.Application.SharedParametersFilename = originalPath;
		}

		public static void LoadElectricalSystemOneLineParameters(Family fam, Document doc, bool bAll)
		{
			DMElementInfo info = null;
			if (fam != null)
			{
				info = ElementInfo.GetOneLineFamilyInfo(fam);
			}

			// Don't bother if already loaded.
			if (info == null || info.GetInt("iParametersLoaded") == 0)
			{
				// Get the original path so that we can put it back when we are done.
				string originalPath = doc.Application.SharedParametersFilename;
				doc.Application.SharedParametersFilename = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;

				// Open the file.
				DefinitionFile source = doc.Application.OpenSharedParameterFile();
				if (source == null)
				{
					doc.Application.SharedParametersFilename = originalPath;
					return;
				}

				// When a family is given, it is opened as a separate family document. Otherwise
				// doc is itself the family document being edited.
				Document fdoc;
				if (fam != null)
				{
					fdoc = DMUtil.EditFamilyWithoutWarnings(doc, fam);
				}
				else
				{
					fdoc = doc;
				}
				try
				{
					// Start a new transaction
					using (Transaction t = new Transaction(fdoc, "Added DME Parameters"))
					{
						t.Start();

						// The loaded flag is stored on the family that owns the edited document,
						// not on fam as seen from the project.
						DMElementInfo oeinfo = ElementInfo.GetFamilyInfo(fdoc.OwnerFamily);

						DefinitionGroup CircuitDefGroup = source.Groups["Circuit"];
						DefinitionGroup RevitDefGroup = source.Groups["Revit Duplicate"];
						if (CircuitDefGroup == null || RevitDefGroup == null)
						{
							doc.Application.SharedParametersFilename = originalPath;
							return;
						}

						List<string> sPanelParameters = new List<string>
						{
							"SYVAREN_Length",
							"SYVAREN_Type",
							"SYVAREN_Cable",
							"SYVAREN_Conductor",
							"SYVAREN_EndOfLineLabel",
							"SYVAREN_Class",
							"SYVAREN_Class_Index"
						};

						foreach (string sParameter in sPanelParameters)
						{
							FamilyParameter p = fdoc.FamilyManager.get_Parameter(sParameter);
							if (p == null)
							{
								ExternalDefinition def = CircuitDefGroup.Definitions[sParameter] as ExternalDefinition;

								if (def == null)
								{
									continue;
								}

								DMParameters.AddParameterToGeneralGroup(fdoc, def);
							}
						}

						string[] actualValueParams = {
							"SYVAREN_Revit_Panel",
							"SYVAREN_Revit_Circuit_Number"
						};

						foreach (string sParam in actualValueParams)
						{
							FamilyParameter p = fdoc.FamilyManager.get_Parameter(sParam);
							if (p == null)
							{
								ExternalDefinition def = RevitDefGroup.Definitions[sParam] as ExternalDefinition;

								if (def == null)
								{
									continue;
								}

								DMParameters.AddParameterToGeneralGroup(fdoc, def);
							}
						}

						// SYVAREN_XYZ is tried first from the Circuit group and then from Revit
						// Duplicate. Whichever adds it first wins, and the second lookup finds it
						// already present.
						if (bAll)
						{
							sPanelParameters = new List<string>
							{
								"SYVAREN_XYZ"
							};

							foreach (string sParameter in sPanelParameters)
							{
								FamilyParameter p = fdoc.FamilyManager.get_Parameter(sParameter);
								if (p == null)
								{
									ExternalDefinition def = CircuitDefGroup.Definitions[sParameter] as ExternalDefinition;

									if (def == null)
									{
										continue;
									}

									DMParameters.AddParameterToGeneralGroup(fdoc, def);
								}
							}
							string[] xyzParams = {
								"SYVAREN_XYZ"
							};

							foreach (string sParam in xyzParams)
							{
								FamilyParameter p = fdoc.FamilyManager.get_Parameter(sParam);
								if (p == null)
								{
									ExternalDefinition def = RevitDefGroup.Definitions[sParam] as ExternalDefinition;

									if (def == null)
									{
										continue;
									}

									DMParameters.AddParameterToGeneralGroup(fdoc, def);
								}
							}
						}

						// iParametersLoaded = 1 is what makes later calls skip this family.
						if (oeinfo != null)
						{
							oeinfo.SetInt("iParametersLoaded", 1);
							oeinfo.SaveDuringTransaction();
						}

						t.Commit();
					}

					// Load the family back into the original document so that when it is placed it has the shared settings.
					if (fam != null)
					{
						// Loading happens after commit so the placed family carries the new shared
						// parameters.
						Family loadedFamily = fdoc.LoadFamily(doc, new ElementInfo.DMFamilyLoadOptions());
					}

					// Put back the original path.
					doc.Application.SharedParametersFilename = originalPath;
				}
				finally
				{
					if (fam != null)
					{
						if (fdoc != null && fdoc.IsValidObject)
						{
							try
							{
								fdoc.Close(false);
							}
							catch
							{
							}
						}
					}
				}
			}
		}

		public static bool RemoveSharedParameters(Document doc, string commandName)
		{
			// Remove shared parameters
			List<string> names = new List<string>
			{
			"SYVAREN_LastModified",
			"SYVAREN_Length",
			"SYVAREN_Type",
			"SYVAREN_Cable",
			"SYVAREN_Conductor",
			"SYVAREN_EndOfLineLabel",
			"SYVAREN_Class",
			"SYVAREN_Class_Index",
			"SYVAREN_AlarmLoad",
			"SYVAREN_StandbyLoad",
			"SYVAREN_SpeakerPower",
			"SYVAREN_StrobeOutputRating",
			"SYVAREN_Address",
			"SYVAREN_Mounting",
			"SYVAREN_Note",
			"SYVAREN_Revit_Circuit_Number",
			"SYVAREN_Revit_Comments",
			"SYVAREN_Revit_Elevation_from_Level",
			"SYVAREN_Revit_Enclosure",
			"SYVAREN_Revit_Height",
			"SYVAREN_Revit_Length",
			"SYVAREN_Revit_Location",
			"SYVAREN_Revit_Mark",
			"SYVAREN_Revit_Modifications",
			"SYVAREN_Revit_Mounting",
			"SYVAREN_Revit_Number_of_Elements",
			"SYVAREN_Revit_Panel",
			"SYVAREN_Revit_Panel_Name",
			"SYVAREN_Revit_PhaseCreatedIndex",
			"SYVAREN_Revit_PhaseCreatedName",
			"SYVAREN_Revit_PhaseDemolishedIndex",
			"SYVAREN_Revit_PhaseDemolishedName",
			"SYVAREN_Revit_Schedule_Circuit_Notes",
			"SYVAREN_Revit_Schedule_Footer_Notes",
			"SYVAREN_Revit_Schedule_Header_Notes",
			"SYVAREN_Revit_Supply_From",
			"SYVAREN_Revit_Type_Comments",
			"SYVAREN_Revit_Type_Mark",
			"SYVAREN_Revit_Type_Name"
			};
			// Removes everything the add and load methods create in project bindings or family
			// parameters, including the SYVAREN_Revit_ names.
			return RemoveSharedParameters(doc, commandName, "FireBIM", names);
		}

		#region DisplayParams

		/// <summary>
		/// Attempt to access the parameters and write them out to a message box.
		/// Used for debugging purposes.
		/// </summary>
		/// <param name="element">the element whose parameters are accessed and printed out</param>
		public static void DisplayParameters(Element element)
		{
			StringBuilder sb = new StringBuilder();

			List<ParamPair> sorted = new List<ParamPair>();
			foreach (Parameter para2 in element.Parameters)
			{
				ParamPair pair = new ParamPair();
				pair.sName = para2.Definition.Name;
				pair.param = para2;
				sorted.Add(pair);
			}

			// Sorted by ParamPair.Compare so each box lists parameters in a stable order.
			sorted.Sort(ParamPair.Compare);

			int iLines = 0;
			foreach (ParamPair pair in sorted)
			{
				sb.AppendLine(GetParameterInformation(pair.param, element.Document));
				iLines++;
				// A box is shown after every 31 lines, because the check runs after the increment.
				// For example, 70 parameters give boxes of 31, 31 and 8. When the count is a
				// multiple of 31, the last box is empty.
				if (iLines > 30)
				{
					// The message is getting too long. Print it out.
					System.Windows.Forms.MessageBox.Show(sb.ToString(), "Element Parameters");
					sb = new StringBuilder();
					iLines = 0;
				}
			}

			// Print out any remaining parameters that didn't fit in the loop above.
			System.Windows.Forms.MessageBox.Show(sb.ToString(), "Element Parameters");
		}

		// This function does the same thing as the one above, except it is for FamilyInstances instead of Elements.
		// The only difference is that an additional check is required to see if the FamilyInstance is initially passed
		// as an Element. Otherwise, there would be parameters that are left out when a FamilyInstance is passed in as an Element.
		// (see the DisplayParameters(Element element) function above.
		/// <summary>
		/// Attempt to access the parameters and write them out to a message box.
		/// Used for debugging purposes.
		/// </summary>
		/// <param name="element">the element whose parameters are accessed and printed out</param>
		public static void DisplayParameters(FamilyInstance element, bool bDoFamily)
		{
			StringBuilder sb = new StringBuilder();

			List<ParamPair> sorted = new List<ParamPair>();
			foreach (Parameter para2 in element.Parameters)
			{
				ParamPair pair = new ParamPair();
				pair.sName = para2.Definition.Name;
				pair.param = para2;
				sorted.Add(pair);
			}

			sorted.Sort(ParamPair.Compare);

			int iLines = 0;
			foreach (ParamPair pair in sorted)
			{
				sb.AppendLine(GetParameterInformation(pair.param, element.Document));
				iLines++;
				if (iLines > 30)
				{
					// The message is getting too long. Print it out.
					System.Windows.Forms.MessageBox.Show(sb.ToString(), "FamilyInstance Parameters");
					sb = new StringBuilder();
					iLines = 0;
				}
			}

			// Print out any remaining parameters that didn't fit in the loop above.
			System.Windows.Forms.MessageBox.Show(sb.ToString(), "FamilyInstance Parameters");

			// With bDoFamily set, the type (FamilySymbol) parameters and then the Family
			// parameters are shown as well, each in its own series of boxes.
			if (bDoFamily)
			{
				if (element != null)
				{
					// Reset string builder
					sb = new StringBuilder();

					// Get the FamilySymbol containing information about the current configuration of this FamilyInstance.
					FamilySymbol fs = element.Symbol;

					// Sort the parameters
					sorted = new List<ParamPair>();
					foreach (Parameter para2 in fs.Parameters)
					{
						ParamPair pair = new ParamPair();
						pair.sName = para2.Definition.Name;
						pair.param = para2;
						sorted.Add(pair);
					}

					sorted.Sort(ParamPair.Compare);

					iLines = 0;
					foreach (ParamPair pair in sorted)
					{
						sb.AppendLine(GetParameterInformation(pair.param, element.Document));
						iLines++;
						if (iLines > 30)
						{
							// The message is getting too long. Print it out.
							System.Windows.Forms.MessageBox.Show(sb.ToString(), "FamilySymbol Parameters");
							sb = new StringBuilder();
							iLines = 0;
						}
					}

					// Print out any remaining parameters that didn't fit in the loop above.
					System.Windows.Forms.MessageBox.Show(sb.ToString(), "FamilySymbol Parameters");

					// The FamilySymbol doesn't have all of the editable parameters, the Family does have them. So do the same thing as before for the Family object.
					Family f = fs.Family;

					// Reset string builder
					sb = new StringBuilder();

					// Sort the parameters
					sorted = new List<ParamPair>();
					foreach (Parameter para2 in f.Parameters)
					{
						ParamPair pair = new ParamPair();
						pair.sName = para2.Definition.Name;
						pair.param = para2;
						sorted.Add(pair);
					}

					sorted.Sort(ParamPair.Compare);

					iLines = 0;
					foreach (ParamPair pair in sorted)
					{
						sb.AppendLine(GetParameterInformation(pair.param, element.Document));
						iLines++;
						if (iLines > 30)
						{
							// The message is getting too long. Print it out.
							System.Windows.Forms.MessageBox.Show(sb.ToString(), "Family Parameters");
							sb = new StringBuilder();
							iLines = 0;
						}
					}

					// Print out any remaining parameters that didn't fit in the loop above.
					System.Windows.Forms.MessageBox.Show(sb.ToString(), "Family Parameters");
				}
			}
		}

		/// <summary>
		/// Gets name, value, and Id of parameter as string.
		/// </summary>
		/// <param name="para">The parameter.</param>
		/// <returns>The parameter data.</returns>
		private static string GetParameterInformation(Parameter para, Document document)
		{
			string sInfo = para.Definition.Name;
			switch (para.StorageType)
			{
				case StorageType.Double:

					sInfo += "  ---  " + para.AsValueString();
					break;
				case StorageType.ElementId:

					ElementId id = para.AsElementId();
					// Negative ids, such as the invalid id, have no element to look up, so the raw
					// number is printed instead.
					if (id.GetIntValue() >= 0)
					{
						// Normal situation, get the element with that Id
						sInfo += "  ---  " + document.GetElement(id).Name;
					}
					else
					{
						sInfo += "  ---  " + id.GetIntValue();
					}
					break;
				case StorageType.Integer:

					// Yes/No values are stored as integers; 0 prints as False and any other value
					// as True.
					if (SpecTypeId.Boolean.YesNo == para.Definition.GetDataType())
					{
						if (para.AsInteger() == 0)
							sInfo += "  ---  False";
						else
							sInfo += "  ---  True";
					}
					else
					{
						sInfo += "  ---  " + para.AsInteger();
					}
					break;
				case StorageType.String:

					sInfo += "  ---  " + para.AsString();
					break;
				default:

					// This replaces the name already gathered, so the line shows only the fixed
					// text and the id.
					sInfo = "Unexposed parameter.";
					break;
			}
			sInfo += " --- ID: " + para.Id;
			return sInfo;
		}

		public static void ViewElement(Document doc)
		{
			UIDocument uidoc = new UIDocument(doc);
			// Every selected element gets its own series of message boxes.
			foreach (ElementId selectionElementId in uidoc.Selection.GetElementIds())
			{
				Element element = doc.GetElement(selectionElementId);

				// Elements that resolve to a family instance also show their type and family
				// parameters.
				FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(element) as FamilyInstance;
				if (fi != null)
				{
					DisplayParameters(fi, true);
				}
				else
				{
					DisplayParameters(element);
				}
			}
		}

		public static void PrintParams(Document doc)
		{
			UIDocument uidoc = new UIDocument(doc);
			foreach (ElementId selectionElementId in uidoc.Selection.GetElementIds())
			{
				Element element = doc.GetElement(selectionElementId);

				FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(element) as FamilyInstance;
				if (fi != null)
				{
					ParameterSet ps = fi.Parameters;

					// Add Circuit parameters if this selected piece of equipment is an electrical equipment
					if (fi.MEPModel != null && fi.MEPModel.GetElectricalSystems().Count > 0)
					{
						ElectricalSystem es = null;
						foreach (ElectricalSystem ess in fi.MEPModel.GetElectricalSystems())
						{
							// Only the last electrical system returned is kept.
							es = ess;
						}

						if (es != null)
						{
							// Yes keeps the instance's own parameters; No switches to the chosen
							// circuit's parameters.
							if (System.Windows.Forms.MessageBox.Show("Panel or Circuit?\nPanel = Yes, Circuit = No", "FireBIM", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
							{
								ps = es.Parameters;
							}
						}
					}

					StringBuilder sb = new StringBuilder();

					List<ParamPair> sorted = new List<ParamPair>();
					foreach (Parameter para2 in ps)
					{
						ParamPair pair = new ParamPair();
						pair.sName = para2.Definition.Name;
						pair.param = para2;
						// Parameters whose names begin with "DME" are left out of the listing.
						if (!pair.sName.StartsWith("DME", StringComparison.Ordinal))
						{
							sorted.Add(pair);
						}
					}

					sorted.Sort(ParamPair.Compare);

					int iLines = 0;
					foreach (ParamPair pair in sorted)
					{
						Parameter para = pair.param;

						string name = para.Definition.Name;
						// Spaces become underscores so the name stays a single token in the
						// tab-separated line built below.
						name = name.Replace(" ", "_");

						bool dontDoIt = false;
						if (para.Definition.GetDataType() == SpecTypeId.String.Text)
						{
							name += "\tTEXT";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.ApparentPower)
						{
							name += "\tELECTRICAL_APPARENT_POWER";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.Current)
						{
							name += "\tELECTRICAL_CURRENT";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.Current)
						{
							name += "\tELECTRICAL_CURRENT";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.ElectricalPotential)
						{
							name += "\tELECTRICAL_POTENTIAL";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.DemandFactor)
						{
							name += "\tELECTRICAL_DEMAND_FACTOR";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
						{
							name += "\tYESNO";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.Length)
						{
							name += "\tLENGTH";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.Area)
						{
							name += "\tAREA";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.Number)
						{
							name += "\tNUMBER";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.String.MultilineText)
						{
							name += "\tMULTILINETEXT";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.Int.Integer)
						{
							name += "\tINTEGER";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.Volume)
						{
							name += "\tVOLUME";
						}
						else if (para.Definition.GetDataType() == SpecTypeId.ElectricalPower)
						{
							name += "\tELECTRICAL_POWER";
						}
						else
						{
							// Parameters with no valid data type are dropped from the listing.
							// Other unmatched types are listed with a "!!!" marker and the type
							// text.
							if (para.Definition.GetDataType().ToString() == "Invalid")
							{
								dontDoIt = true;
							}
							name += " !!! " + para.Definition.GetDataType().ToString();
						}

						if (dontDoIt == false)
						{
							// Each line follows the tab-separated PARAM row layout of a shared
							// parameter file. The name is given a DMER_ prefix and wrapped in
							// quotes.
							name = "\"PARAM\tGUID\t" + "DMER_" + name + "\t\t8\t1\"";
							sb.AppendLine(name);
							iLines++;
							// Here a box holds 101 lines before it is shown.
							if (iLines > 100)
							{
								// The message is getting too long. Print it out.
								System.Windows.Forms.MessageBox.Show(sb.ToString(), "FamilyInstance Parameters");
								sb = new StringBuilder();
								iLines = 0;
							}
						}
					}

					// Print out any remaining parameters that didn't fit in the loop above.
					System.Windows.Forms.MessageBox.Show(sb.ToString(), "FamilyInstance Parameters");
				}
			}
		}
		#endregion

		public static double GetFamilyInstanceValue(Element ele, FamilyInstance fi, BuiltInParameter pName)
		{
			// Returns 0 when the element does not have this built-in parameter.
			Parameter param = ele.get_Parameter(pName);
			if (param != null)
			{
				if (fi != null)
				{
					// Association lookups use the family manager of the element's document.
					FamilyParameter famParam = ele.Document.FamilyManager.GetAssociatedFamilyParameter(param);
					if (famParam != null)
					{
						// For an instance parameter, the value is taken from the first
						// double-typed parameter of the same name on the placed instance. If there
						// is none, the element's own value is used.
						if (famParam.IsInstance)
						{
							foreach (Parameter fiParam in fi.GetParameters(famParam.Definition.Name))
							{
								if (fiParam.StorageType == StorageType.Double)
								{
									return fiParam.AsDouble();
								}
							}
						}
					}
				}
				return param.AsDouble();
			}
			else
				return 0;
		}
		

		/// <summary>
		/// A family document is shown a message but still continues to the confirmation dialog and
		/// removal below.
		/// </summary>
		public static bool RemoveSharedParameters(Document doc, string commandName, string programName, List<string> parameterNamesToRemove)
		{
			// Is this a known project.
			if (doc.IsFamilyDocument)
			{
				// Give user the bad news.
				DMUtil.MessageBox("Remove parameters manually using the Revit \"Family Types\" command.");
			}

			if (doc.IsFamilyDocument == false)
			{
				if (ElectricalSchemas.CheckIfIsFireBIMProject(doc) == false)
				{
					// Choosing the second option ("Do not make any changes") aborts without
					// changes.
					if (DMUtil.DoTaskDialog("Not a " + programName + " project.", "This project is not currently configured as a " + programName + " project.",
						"Attempt to remove parameters anyway", "Do not make any changes", 2, false) == 2)
					{
						return false;
					}
				}
			}

			TaskDialog rtd = new TaskDialog(programName);
			rtd.TitleAutoPrefix = false;

			if (doc.IsFamilyDocument == true)
			{
				rtd.MainInstruction = "Remove family information?";
				rtd.MainContent = "This command removes all " + programName + " information from this family.";

				rtd.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Remove family information");
			}
			else
			{
				rtd.MainInstruction = "Remove shared parameters?";
				rtd.MainContent = "This command removes all " + programName + " shared parameters from your project.\n\nOnly use this command if you do not intend to continue to use " + programName + " in this project.";

				rtd.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Remove shared parameters");
			}

			rtd.CommonButtons = TaskDialogCommonButtons.Cancel;
			rtd.DefaultButton = TaskDialogResult.Cancel;
			TaskDialogResult tdResult = rtd.Show();
			// Only an explicit Cancel aborts. The command link returns a different result and
			// proceeds.
			if (tdResult == TaskDialogResult.Cancel)
			{
				return false;
			}

			// The group is assimilated so the removal appears as a single undo step named
			// commandName.
			using (TransactionGroup transactionGroup = new TransactionGroup(doc, commandName))
			{
				transactionGroup.Start();

				// Remove shared parameters.
				using (Transaction t = new Transaction(doc, $"Removed {programName} shared parameters"))
				{
					t.Start();

					// We have to do this because of a bug in NET 2015. It can't find the function
					// GetNextParameter. This forces it to do things a different way.
					if (doc.IsFamilyDocument == false)
					{
						// Get the binding employed by a document.
						BindingMap m = doc.ParameterBindings;

						#region Remove parameterNamesToRemove
						// Definitions are collected first and removed afterwards, so the binding
						// map is not changed while it is being iterated.
						DefinitionBindingMapIterator iter = m.ForwardIterator();
						List<Definition> toRemoveDef = new List<Definition>();
						while (iter.MoveNext())
						{
							Autodesk.Revit.DB.Definition def = iter.Key;
							// Matching is by exact, case-sensitive name. Names not bound in the
							// project are ignored.
							if (parameterNamesToRemove.Contains(def.Name))
							{
								toRemoveDef.Add(def);
							}
						}
						foreach (Definition def in toRemoveDef)
						{
							m.Remove(def);
						}
						#endregion
					}
					else
					{

						#region Remove parameterNamesToRemove
						foreach (string paramName in parameterNamesToRemove)
						{
							FamilyParameter parameter = doc.FamilyManager.get_Parameter(paramName);
							// Names absent from the family are skipped.
							if (parameter != null)
							{
								doc.FamilyManager.RemoveParameter(parameter);
							}
						}

						// Remove the device name used on the library element.
						// It won't be used again since all parameters are gone.
						DMElementInfo info = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
						// Clearing the family info also drops the SharedParametersLoaded3 flag, so
						// AddFamilySharedParameters will add the parameters again next time.
						info.Clear();
						info.SaveDuringTransaction();
						#endregion
					}

					t.Commit();
				}

				transactionGroup.Assimilate();
			}

			return true;
		}

		/// <summary>
		/// Same as the overload below, with no parameter group passed.
		/// </summary>
		public static void BindParameter(Document doc, string sParameter, Definition def, Category cat, InstanceBinding groupInstanceBinding, ref string sCreateError, ref string sUpdateError)
		{
			BindParameter(doc, sParameter, def, cat, groupInstanceBinding, null, ref sCreateError, ref sUpdateError);
        }

        public static void BindParameter(Document doc, string sParameter, Definition def, Category cat, InstanceBinding groupInstanceBinding, ForgeTypeId group, ref string sCreateError, ref string sUpdateError)
        {
			// An existing binding for this definition is widened to include the category rather
			// than replaced. The cast assumes the existing binding is an instance binding.
			Binding apb = doc.ParameterBindings[def];
			if (apb != null)
			{
				InstanceBinding instanceBinding = (InstanceBinding)apb;
				// ReInsert is called only when the category is missing, so running the command
				// again on a configured project changes nothing.
				if (instanceBinding.Categories.Contains(cat) == false)
				{
					instanceBinding.Categories.Insert(cat);
					// A null group selects the ReInsert and Insert overloads that take no
					// parameter group.
					if (group == null)
					{
						if (doc.ParameterBindings.ReInsert(def, instanceBinding) == false)
						{
							sUpdateError += "\n" + sParameter;
						}
					}
					else
					{
						if (doc.ParameterBindings.ReInsert(def, instanceBinding, group) == false)
						{
							sUpdateError += "\n" + sParameter;
						}
					}
				}
			}
			else
			{
                // This is a new binding. The shared groupInstanceBinding object is passed, and
                // later parameters reuse the same instance.
                if (group == null)
                {
                    if (doc.ParameterBindings.Insert(def, groupInstanceBinding) == false)
                    {
                        sCreateError += "\n" + sParameter;
                    }
                }
                else
                {
                    if (doc.ParameterBindings.Insert(def, groupInstanceBinding, group) == false)
                    {
                        sCreateError += "\n" + sParameter;
                    }
                }
            }
		}

		public class LoadDistributionEquipmentOneLineParametersClass
		{
			private Document doc { get; set; }
			private Family fam { get; set; }
			private bool all { get; set; }

			public LoadDistributionEquipmentOneLineParametersClass(Family _f, Document _doc, bool _feeder2, bool _xfmr, bool _all)
			{
				doc = _doc;
				fam = _f;
				all = _all;
			}
			public void StartJob()
			{
				// The dialog is modal. Work starts only when it fires ContentRendered, and
				// JobCompleted is called once the parameters are added.
				ZallaNix.UIForm.DMProgressBar d = new ZallaNix.UIForm.DMProgressBar("Configuring single-line diagram family");
				// The work runs from ContentRendered so the progress dialog is on screen before
				// the first parameter is added. ShowDialog blocks until the dialog closes.
				d.ContentRendered += DoWork;
				d.ShowDialog();
			}
			// Event triggered when form has been rendered. This work is where to do your thing.
			public void DoWork(object sender, EventArgs e)
			{
				ZallaNix.UIForm.DMProgressBar dmPB = sender as ZallaNix.UIForm.DMProgressBar;

				DMElementInfo info = null;
				if (fam != null)
				{
					info = ElementInfo.GetOneLineFamilyInfo(fam);
				}

				// Don't bother if already loaded.
				if (info == null || info.GetInt("iParametersLoaded") == 0)
				{
	                // Store information about parameters that need to be created.
	                List<Tuple<DefinitionGroup, string>> createValues = new List<Tuple<DefinitionGroup, string>>();

	                // Get the original path so that we can put it back when we are done.
	                string originalPath = doc.Application.SharedParametersFilename;
					// The path is temporarily switched to the file next to the add-in assembly and
					// restored after the family is loaded back.
					doc.Application.SharedParametersFilename = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + DMParameters.SharedParametersFilename;

					// Open the file.
					DefinitionFile source = doc.Application.OpenSharedParameterFile();
					if (source == null)
					{
						doc.Application.SharedParametersFilename = originalPath;
						dmPB.JobCompleted();
						return;
					}

					Document fdoc;

					if (fam != null)
					{
						fdoc = DMUtil.EditFamilyWithoutWarnings(doc, fam);
					}
					else
					{
						fdoc = doc;
					}
					try
					{

						DMElementInfo oeinfo = ElementInfo.GetFamilyInfo(fdoc.OwnerFamily);

						DefinitionGroup PanelDefGroup = source.Groups["Panel"];
						DefinitionGroup RevitDefGroup = source.Groups["Revit Duplicate"];
						if (PanelDefGroup == null || RevitDefGroup == null)
						{
							doc.Application.SharedParametersFilename = originalPath;
							dmPB.JobCompleted();
							return;
						}

						// All of these come from the Revit Duplicate group and are added to the
						// General group as instance parameters.
						string[] stringParams = {
							"SYVAREN_Revit_Circuit_Number",
							"SYVAREN_Revit_Enclosure",
							"SYVAREN_Revit_Height",
							"SYVAREN_Revit_Length",
							"SYVAREN_Revit_Location",
							"SYVAREN_Revit_Mark",
							"SYVAREN_Revit_Modifications",
							"SYVAREN_Revit_Mounting",
							"SYVAREN_Revit_Number_of_Elements",
							"SYVAREN_Revit_Panel",
							"SYVAREN_Revit_Panel_Name",
							"SYVAREN_Revit_PhaseCreatedIndex",
							"SYVAREN_Revit_PhaseCreatedName",
							"SYVAREN_Revit_PhaseDemolishedIndex",
							"SYVAREN_Revit_PhaseDemolishedName",
							"SYVAREN_Revit_Schedule_Circuit_Notes",
							"SYVAREN_Revit_Supply_From",
							"SYVAREN_Revit_Type_Mark",
							"SYVAREN_Revit_Type_Name"
	                    };

	                    foreach (string sParam in stringParams)
	                    {
	                        createValues.Add(new Tuple<DefinitionGroup, string>(RevitDefGroup, sParam));
	                    }

						// The multi-line parameters are queued only when all is set.
						if (all == true)
						{
							// Create multi-line string values for those parameters which accept multiline input.
							string[] MLstringParams = {
							"SYVAREN_Revit_Comments",
							"SYVAREN_Revit_Type_Comments",
							"SYVAREN_Revit_Elevation_from_Level",
							"SYVAREN_Revit_Schedule_Footer_Notes",
							"SYVAREN_Revit_Schedule_Header_Notes"
	                    };
							foreach (string sParam in MLstringParams)
							{
								createValues.Add(new Tuple<DefinitionGroup, string>(RevitDefGroup, sParam));
							}
						}

						// Create the values.
						int iCreateValues = createValues.Count;
						int iLoadValue = 0;
						foreach (Tuple<DefinitionGroup, string> create in createValues)
						{
							iLoadValue++;
							// Integer division, so the percent rounds down and reaches 100 only on
							// the last item. For example, item 3 of 24 gives 300 / 24 = 12. The
							// divisor is never zero because at least 19 entries are always queued
							// above.
							int iPercent = Convert.ToInt32(iLoadValue * 100 / iCreateValues);

							// Start a new transaction
							using (Transaction t = new Transaction(fdoc, "Added DME Parameters"))
							{
								t.Start();

								DefinitionGroup PDefGroup = create.Item1;
								string sParam = create.Item2;

								// Existing parameters are skipped so the job can be rerun on a
								// partly configured family.
								FamilyParameter p = fdoc.FamilyManager.get_Parameter(sParam);
								if (p == null)
								{
									ExternalDefinition def = PDefGroup.Definitions[sParam] as ExternalDefinition;

									if (def != null)
									{
										DMParameters.AddParameterToGeneralGroup(fdoc, def);
									}
								}

								t.Commit();
							}
							dmPB.UpdatePercent(iPercent);
						}

						// The loaded flag is written only when a separate family was opened for
						// editing. A document edited in place is never marked, so it is processed
						// on every call.
						if (fam != null)
						{
							// Start a new transaction
							using (Transaction t = new Transaction(fdoc, "Added DME Parameters"))
							{
								t.Start();

								// Store info on the family that we loaded parameters.
								oeinfo.SetInt("iParametersLoaded", 1);
								oeinfo.SaveDuringTransaction();

								t.Commit();
							}
						}

						dmPB.JobCompleted();

						// Load the family back into the original document so that when it is placed it has the shared settings.
						if (fam != null)
						{
							// Loading back must come after the transactions are committed, because
							// LoadFamily copies the family document's committed state into the
							// project.
							Family loadedFamily = fdoc.LoadFamily(doc, new ElementInfo.DMFamilyLoadOptions());
						}

						// Put back the original path.
						doc.Application.SharedParametersFilename = originalPath;
					}
					finally
					{
						// The family copy opened by EditFamilyWithoutWarnings is always closed
						// without saving, even on failure. Its changes reach the project only
						// through the LoadFamily call above.
						if (fam != null)
						{
							if (fdoc != null && fdoc.IsValidObject)
							{
								try
								{
									// Errors while closing are swallowed so that cleanup cannot
									// hide an exception thrown in the try block.
									fdoc.Close(false);
								}
								catch
								{
								}
							}
						}
					}
				}
			}
		}
	}
}
