/*
 * Edits the device name, family, family type, mounting, enclosure, one-line display choice and
 * one-line graphic group for a multi-selection of Revit panels. Each getter combines the value
 * across SelectedPanels and shows EditMultiUtil.Varies when the panels disagree. Item-source
 * getters also assign the selected item and enabled flag, and raise IgnoreSave_UpdatingField
 * around that work. Most setters hand a per-panel save delegate to SaveField; the family-type
 * setter opens its own transactions. Changes that affect graphics end in UpdateOneLine, which
 * pushes panel parameters and swaps the graphic family of each one-line device instance recorded
 * in the panel's info.
 */
namespace ZallaNix.UIForm
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	
	using System.Windows.Input;
	
	using Autodesk.Revit.DB;
	using Autodesk.Revit.DB.Electrical;
	using Autodesk.Revit.UI.Selection;
	using Autodesk.Revit.UI;
	using Autodesk.Revit.Exceptions;
	
	
	using ZallaNix.Utilities;
	using ZallaNix.Utilities.Shared;
	
	using OneLineDiagram = ZallaNix.OneLineDiagram;
	using ElementInfo    = ZallaNix.ElementInfo;
	
	public partial class EditPanelDeviceViewModel : PanelTreeListMultiViewModelBase
	{
		#region Device Name
		/// <summary>
		/// Regenerates every battery-calculation and voltage-drop schedule whose stored
		/// PanelInstances list contains this panel, so those schedules show the current data; each
		/// schedule is redrawn in the view that owns it.
		/// </summary>
		void DeviceNameRefresh(PanelListItem pli, string panelName)
		{
			FamilyInstance panel          = pli.fi;
			Document       doc            = panel.Document;
			DMElementInfo  panelInfo      = ElementInfo.GetDocumentInfo(doc);
			
			ElementId      idPanel        = panel.Id;
			
			#region ScheduleBattery
			foreach (ElementId idSched in panelInfo.GetIdList(Battery.BatteryCalculationSchedule))
			{
				Element schedFirst = doc.GetElement(idSched);
				// Schedule ids kept in document info can outlive their elements, so missing or
				// deleted elements are skipped, as are elements with no owner view to redraw in.
				if(schedFirst == null || schedFirst.IsValidObject == false) continue;
				if(schedFirst.OwnerViewId == null) continue;
				
				DMElementInfo info = ElementInfo.GetBatteryScheduleInfo(schedFirst);
				
				foreach (ElementId idItem in info.GetIdList("PanelInstances"))
				{
					if (idItem != idPanel) continue;
					View schedView = (doc.GetElement(schedFirst.OwnerViewId)) as View;
					if (schedView is not null) Battery.UpdateSchedule(schedView, schedFirst, false);
					// Stops at the first match, so a schedule that lists the panel more than once
					// is regenerated only once.
					break;
				}
			}
			#endregion ScheduleBattery
			
			#region VDROP
			// Same walk as above, for the voltage-drop schedules and their own info.
			foreach (ElementId idSched in panelInfo.GetIdList(VoltageDrop.VoltageDropSchedule))
			{
				Element schedFirst = doc.GetElement(idSched);
				if(schedFirst == null || schedFirst.IsValidObject == false) continue;
				if(schedFirst.OwnerViewId == null) continue;
				
				DMElementInfo info = ElementInfo.GetVoltageDropScheduleInfo(schedFirst);
				
				foreach (ElementId idItem in info.GetIdList("PanelInstances"))
				{
					if (idItem != idPanel) continue;
					View schedView = (doc.GetElement(schedFirst.OwnerViewId)) as View;
					if (schedView is not null) VoltageDrop.UpdateSchedule(schedView, schedFirst, false);
					break;
				}
			}
			#endregion VDROP
			
		}
		/// <summary>
		/// Writes the new name to the panel-name parameter and to the element, then renames the
		/// panel's schedule view to match; an unchanged name returns before any write.
		/// </summary>
		void DeviceNameSave(PanelListItem item, string panelName)
		{
			FamilyInstance panel = item.fi;
			if(panel.Name == panelName) return;
			
			DMUtil.SetParam(panel, BuiltInParameter.RBS_ELEC_PANEL_NAME, panelName);
			
			panel.Name = panelName;
			
			PanelScheduleView panelSchedule = DistributionEquipmentShared.FindPanelSchedule(panel);
			if (panelSchedule is not null)
			{
				try     { panelSchedule.Name = panel.Name; }
				catch (Autodesk.Revit.Exceptions.ArgumentException e)
				{
					// Revit reports a rejected view name as an ArgumentException on "name"; that
					// case leaves the schedule's old name in place while the panel keeps its new
					// one, and any other argument error propagates.
					if (e.ParamName != "name") throw e;
				}
			}
		}
		#endregion Device Name
		
		#region Family
		/// <summary>
		/// Empty when nothing is selected or the family name is null, the shared family name when
		/// every selected panel uses it, otherwise Varies.
		/// </summary>
		public string FamilyLabel
		{
			get
			{
				if(FirstSelectedFamilyInstance is null) return "";
				
				string familyName = FirstSelectedFamilyInstance.Symbol.FamilyName;
				
				if(familyName is null)  return "";
				
				return SelectedPanels.All(x => x.fi.Symbol.FamilyName == familyName) ? familyName : EditMultiUtil.Varies;
			}
		}
		#endregion Family
		#region FamilyType
		/// <summary>
		/// Builds the type combo list: a lone disabled Varies entry when the selection spans
		/// families, otherwise the family's type names without duplicates, sorted with a natural
		/// comparer.
		/// </summary>
		public List<string> FamilyTypeItemSource
		{
			get
			{
				if(SelectedPanels.Count < 1) return null;
				
				// Held true while FamilyTypeSelectedItem is assigned below, so the UpdateOneLine
				// call in that setter returns without writing to the model.
				IgnoreSave_UpdatingField    = true;

				if (!SelectedPanels.All(x => x.fi.Symbol.Family.Id == FirstSelectedFamilyInstance.Symbol.Family.Id))
				{
					FamilyTypeSelectedItem   = EditMultiUtil.Varies;
					FamilyTypeIsEnabled      = false;
					IgnoreSave_UpdatingField = false;
					return new List<string>{EditMultiUtil.Varies};
				}
				
				FamilyTypeIsEnabled = true;
				
				List<string> typeList = new List<string>();
				foreach (PanelListItem pli in SelectedPanels)
				{
					// All panels share one family here, so the loop meets the same symbol ids
					// again; the Contains check keeps each name once.
					foreach (var elementId in pli.fi.Symbol.Family.GetFamilySymbolIds())
					{
						FamilySymbol sym = Doc.GetElement(elementId) as FamilySymbol;
						if(!typeList.Contains(sym.Name))
						{
							typeList.Add(sym.Name);
						}
					}
				}
				
				string familyType = FirstSelectedFamilyInstance.Symbol.Name;
				
				if (SelectedPanels.All(x => x.fi.Symbol.Name == familyType))
				{
					FamilyTypeSelectedItem = familyType;
				}
				else
				{
					// Mixed types add Varies to the list and select it; a shared type is selected
					// directly.
					typeList.Insert(0, EditMultiUtil.Varies);
					FamilyTypeSelectedItem = EditMultiUtil.Varies;
				}
				// The setter does not raise its own change notification, so the getter raises it
				// after the assignment.
				RaisePropertyChanged("FamilyTypeSelectedItem");
				
				IgnoreSave_UpdatingField = false;

				using (DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer()) typeList.Sort(nc);
				return typeList;
			}
		}
		bool _familyTypeIsEnabled { get; set; }
		public bool FamilyTypeIsEnabled
		{
			get => _familyTypeIsEnabled;
			set { _familyTypeIsEnabled = value; RaisePropertyChanged("FamilyTypeIsEnabled"); }
		}
		public string FamilyTypeSelectedItem
		{
			get
			{
				// A null value means the list was never built; raising the change for
				// FamilyTypeItemSource makes the bound list reload, which fills in this value.
				if (_familyTypeSelectedItem is null) RaisePropertyChanged("FamilyTypeItemSource");
				return _familyTypeSelectedItem;
			}
			set
			{
				_familyTypeSelectedItem = value;
			
				// Re-selecting the first panel's current type, or a change arriving while the
				// panel list refreshes, only stores the value and edits nothing.
				if (value == FirstSelectedFamilyInstance.Symbol.Name) return;
				if (IgnoreSave_RefreshingPanelList) return;

				// The type is found by name within the first panel's family, and every selected
				// panel receives that symbol inside one transaction group.
				foreach (var elementId in FirstSelectedFamilyInstance.Symbol.Family.GetFamilySymbolIds())
				{
					FamilySymbol sym = Doc.GetElement(elementId) as FamilySymbol;
					if(sym.Name == value)
					{
						using (TransactionGroup tg = new TransactionGroup(Doc, "Panel Edit:" + DeviceNameLabel))
						{
							// If the group cannot start, the setter returns without changing any
							// panel and without refreshing the one-line graphics.
							try { tg.Start(); }
							catch (Autodesk.Revit.Exceptions.InvalidOperationException)
							{
								return;
							}
							using (Transaction t = new Transaction(Doc, "Panel Edit: " + DeviceNameLabel))
							{
								t.Start();
								try
								{
									foreach (PanelListItem pli in SelectedPanels)
									{
										pli.fi.Symbol = sym;
										DMElementInfo info = GetFamilyInfo(pli);
										// Caches the family-info row index of the new type on the
										// list item only when the lookup returns a positive index.
										int iFamType = info.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
										if(iFamType > 0) pli.ixFamilyType = iFamType;
									}
								}
								catch (Exception e) { DMUtil.MessageBox("Could not change panel type.\n\nReason:" +
								                                        "\n\n" + e.Message); }
								// The commit runs even after a caught error, so panels that
								// already got the new type before the failure keep it.
								t.Commit();
							}
							
							// Assimilate folds the group into a single undo entry.
							tg.Assimilate();
						}
					}
				}
				// Graphics depend on the type, so the one-line is refreshed before every binding
				// is told to reload.
				UpdateOneLine();
				RaisePropertyChanged_all();
			}
		}
		#endregion FamilyType

		/// <summary>
		/// For a multiselect, check to see if it's enabled.
		/// </summary>
		public bool MountingLabelIsEnabled
		{
			// The field is locked for the whole selection as soon as one panel has a read-only
			// mounting parameter, and also when nothing is selected.
			get
			{
				if(FirstSelectedFamilyInstance is null) return false;
				if(SelectedPanels.Any(x => isMountingReadOnly(x.fi))) //If readonly, then don't allow for whole group
				{
					return false;
				}
				return true;
			}
		}
		/// <summary>
		/// A null panel counts as read-only, while a panel without the mounting parameter counts as
		/// editable.
		/// </summary>
		bool isMountingReadOnly(FamilyInstance panel)
		{
			
			if(panel is null) return true;
			Parameter p = panel.get_Parameter(BuiltInParameter.RBS_ELEC_MOUNTING); //This parameter should exist	
			if(p is null)     return false;
			
			//is it read only?
			if (p.IsReadOnly) return true;			
			
			return false;
		}
		/// <summary>
		/// Shows the shared mounting text or Varies; when editing is locked a hint is appended, for
		/// example "Varies (Set in Revit properties)".
		/// </summary>
		public string MountingLabel
		{
			get
			{
				if (SelectedPanels.Count > 0)
				{
					string val = LoadParameterValue(FirstSelectedFamilyInstance, BuiltInParameter.RBS_ELEC_MOUNTING, true);
					string ret = SelectedPanels.All(x => LoadParameterValue(x.fi, BuiltInParameter.RBS_ELEC_MOUNTING, true) == val) ?
					             val : EditMultiUtil.Varies;
					if(!MountingLabelIsEnabled)
					{
						ret += " (Set in Revit properties)";
					}
					return ret;
				}
				else return "";
			}
			set
			{
				// SaveField receives MountingSave as the per-panel writer for this value.
				SaveField(MountingSave, value);
			}
		}
		/// <summary>
		/// Records the panel's current mounting text as its starting state for later saves.
		/// </summary>
		void MountingInitValue(PanelListItem pli)
		{
			InitPanelState_Add(pli.fi, MountingSave, LoadParameterValue(pli.fi, BuiltInParameter.RBS_ELEC_MOUNTING, true));
		}
		void MountingSave(PanelListItem pli, string value)
		{
			FamilyInstance panel = pli.fi;
			string sValue = value ?? "";
			SaveParameterValue(panel, sValue, BuiltInParameter.RBS_ELEC_MOUNTING, true);
			
			// The same mounting text is copied into the SYVAREN mounting parameter when that
			// parameter exists, is writable and differs; a null value is saved as an empty string.
			SaveSyvarenMounting(panel, sValue);
		}
		void SaveSyvarenMounting(FamilyInstance fi, string sValue)
		{
			Parameter p = fi.get_Parameter(DMP.SYVAREN_Mounting);
			if(p is null)
			{
				return;
			}
			if(p.IsReadOnly)
			{
				return;
			}
			// A stored null is compared as an empty string, so saving an empty value over an unset
			// parameter writes nothing.
			if((p.AsString() ?? "") == sValue)
			{
				return;
			}
			p.Set(sValue);
		}

		/// <summary>
		/// Same locking rule as mounting, applied to the enclosure parameter.
		/// </summary>
		public bool EnclosureLabelIsEnabled
		{
			get
			{
				if(FirstSelectedFamilyInstance is null) return false;
				if(SelectedPanels.Any(x => isEnclosureReadOnly(x.fi))) //If readonly, then don't allow for whole group
				{
					return false;
				}
				return true;
			}
		}
		bool isEnclosureReadOnly(FamilyInstance panel)
		{
			
			if(panel is null) return true;
			Parameter p = panel.get_Parameter(BuiltInParameter.RBS_ELEC_ENCLOSURE); //This parameter should exist	
			if(p is null)     return false;
			
			//is it read only?
			if (p.IsReadOnly) return true;			
			
			return false;
		}
		
		/// <summary>
		/// Same combining and hint logic as MountingLabel, for the enclosure parameter.
		/// </summary>
		public string EnclosureLabel
		{
			get
			{
				if (SelectedPanels.Count > 0)
				{
					string val = LoadParameterValue(FirstSelectedFamilyInstance, BuiltInParameter.RBS_ELEC_ENCLOSURE, true);
					string ret = SelectedPanels.All(x => LoadParameterValue(x.fi, BuiltInParameter.RBS_ELEC_ENCLOSURE, true) == val) ?
					             val : EditMultiUtil.Varies;
					if(!EnclosureLabelIsEnabled)
					{
						ret += " (Set in Revit properties)";
					}
					
					return ret;
				}
				else return "";
			}
			set
			{
				SaveField(EnclosureSave, value);
			}
		}
		void EnclosureInitValue(PanelListItem pli)
		{
			InitPanelState_Add(pli.fi, EnclosureSave, LoadParameterValue(pli.fi, BuiltInParameter.RBS_ELEC_ENCLOSURE, true));
		}
		/// <summary>
		/// Unlike mounting, the value is passed on as received, null included, and no second
		/// parameter is written.
		/// </summary>
		void EnclosureSave(PanelListItem pli, string value)
		{
			SaveParameterValue(pli.fi, value, BuiltInParameter.RBS_ELEC_ENCLOSURE, true);
		}
		
		#region Display Device in OneLine
		bool _displayOneLineIsEnabled { get; set; }
		public bool DisplayOneLineIsEnabled
		{
			get => _displayOneLineIsEnabled;
			set { _displayOneLineIsEnabled = value; RaisePropertyChanged("DisplayOneLineIsEnabled"); }
		}
		
		/// <summary>
		/// Reads the show-on-one-line field from the family-info row for the panel's type; only an
		/// explicit iNo gives "No", and a null item or any other value gives "Yes".
		/// </summary>
		string GetFamilyDefaultShowonOneLine(PanelListItem pli)
		{
			if (pli is not null)
			{
				DMElementInfo info = GetFamilyInfo(pli);
				int iType = info.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
				int iValue = info.GetInt(iType, FamilyFields.iShowOnOneLine);
				if (iValue == FamilyFields.Values.iNo)
					return "No";
			}
			return "Yes";
		}
		/// <summary>
		/// ixFamilyType is a cache in which a negative value means "not yet looked up"; the first
		/// call resolves the type row by symbol name and stores it, and a caller may pass family
		/// info it already holds.
		/// </summary>
		int GetFamilyType(PanelListItem pli,  DMElementInfo infoFamily = null)
		{
			int iFamType = pli.ixFamilyType;
			if (iFamType < 0)
			{
				if(infoFamily is null) infoFamily = GetFamilyInfo(pli);
				
				iFamType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
				pli.ixFamilyType = iFamType;
			}
			return iFamType;
		}
		
		/// <summary>
		/// Stored code 1 reads as "Yes", 2 as "No", anything else as "Default", the reverse of the
		/// mapping in DisplayOneLineSave.
		/// </summary>
		string GetDislayOneLineFromInfo(PanelListItem pli)
		{
			DMElementInfo info  = GetPanelInfo(pli);
			int showState = info.GetInt(PanelFields.iShowOnOneLine);
			if (showState == 2)
			{
				return "No";
			}
			else if(showState == 1)
			{
				return "Yes";
			}
		    return "Default";
		}
		
		/// <summary>
		/// The list is the family-default label (built from the shared family setting, or Varies)
		/// followed by Yes and No; panels already placed on the diagram replace it with a single
		/// locked entry.
		/// </summary>
		public List<string> DisplayOneLineItemSource
		{
			get
			{
				if(FirstSelectedFamilyInstance is null) return null;
				
				IgnoreSave_UpdatingField = true;
				string sFamilyDefaultText = GetFamilyDefaultShowonOneLine(FirstSelectedPanelListItem); //Next to the "Use Family Default"
				if (!SelectedPanels.All(x => GetFamilyDefaultShowonOneLine(x) == sFamilyDefaultText))
				{
					sFamilyDefaultText = EditMultiUtil.Varies;
				}
				sFamilyDefaultText = ElementInfo.DMFamily.FamilyDefault(sFamilyDefaultText);
				List<string> ret = new List<string>{sFamilyDefaultText,
					                                "Yes",
					                                "No"};
				
				// If any panel is already on the diagram the choice is disabled; all placed shows
				// sYes_AlreadyInserted, a mix shows Varies.
				if (SelectedPanels.Any(x => OneLineDiagram.IsDeviceOnOneLine(GetPanelInfo(x))))
				{
					DisplayOneLineIsEnabled = false;
					if (SelectedPanels.All(x => OneLineDiagram.IsDeviceOnOneLine(GetPanelInfo(x))))
					{
						ret = new List<string>{FamilyOptions.sYes_AlreadyInserted};
						DisplayOneLineSelectedItem = FamilyOptions.sYes_AlreadyInserted;
					}
					else
					{
						ret = new List<string>{EditMultiUtil.Varies};
						DisplayOneLineSelectedItem = EditMultiUtil.Varies;
					}
					
					IgnoreSave_UpdatingField = false;
					return ret;
				}
				
				// Else - DisplayOneLine not on OneLineDiagram
				DisplayOneLineIsEnabled = true;
				
				string sDisplayOneLine = GetDislayOneLineFromInfo(FirstSelectedPanelListItem);
				
				if (SelectedPanels.All(x => GetDislayOneLineFromInfo(x) == sDisplayOneLine))
				{
					if (sDisplayOneLine == "Default" )
					{
						// "Default" selects ret[0] because the list holds the family-default
						// label, not the word "Default".
						DisplayOneLineSelectedItem = ret[0];
					}
					else
					{
						DisplayOneLineSelectedItem = sDisplayOneLine;
					}
				}
				else
				{
					// Panels with different settings put Varies first and select it.
					ret.Insert(0, EditMultiUtil.Varies);
					DisplayOneLineSelectedItem = EditMultiUtil.Varies;
				}
				IgnoreSave_UpdatingField = false;
				return ret;
			}
		}
		public string DisplayOneLineSelectedItem
		{
			get => _displayOneLineSelectedItem;
			set
			{
				_displayOneLineSelectedItem = value;
				// Every assignment goes through SaveField, including the ones made while the
				// item-source getter fills the list.
				SaveField(DisplayOneLineSave, value);
				RaisePropertyChanged("DisplayOneLineSelectedItem");
			}
		}	
		void DisplayOneLineInitValue(PanelListItem pli)
		{
			InitPanelState_Add(pli.fi, DisplayOneLineSave, ElementInfo.DMFamily.FamilyDefault(GetDislayOneLineFromInfo(pli)));
		}

		void DisplayOneLineSave(PanelListItem pli, string value)
		{
			DMElementInfo info  = GetPanelInfo(pli);
			// Anything other than exactly "Yes" or "No", such as the family-default label or
			// Varies, is stored as 0 and reads back as "Default".
			int showState = 0;
			if (value == "Yes") showState = 1;
			if (value == "No")  showState = 2;
			info.SetInt(PanelFields.iShowOnOneLine, showState);
			info.SaveDuringTransaction();
			RemovePanelInfo(pli); //Set the local information to auto-update from Document
		}
		#endregion Display Device in OneLine
		#region OneLine Graphics
		public ICommand OnelineGraphics_Click { get; set; }
		/// <summary>
		/// Before the modal one-line dialog opens, loads the graphic family symbols each selected
		/// panel needs, chosen from its downstream panel count; updateOneLine starts true so the
		/// one-line is refreshed after the dialog unless the dialog clears it.
		/// </summary>
		public void OnelineGraphics(object obj)
		{
			foreach (PanelListItem pli in SelectedPanels)
			{
				List<FamilyInstance> lDownstreamPanels =
				DistributionEquipment.FindDownstreamPanels(pli.fi, DistributionEquipment.SortOrder.equipmentName, true, true);
				DistributionEquipment.GetOneLineGraphicType(pli.fi,
				                                            lDownstreamPanels.Count,
				                                            out string sPanelFile,
				                                            out string sPanelType);
				OneLineDiagram.LoadFamilySymbolList(sPanelFile, Doc);
			}
			IsOneLineDialog = true;
			
			updateOneLine = true;
			
			EditPanelDevice_OneLine formOneLine = new EditPanelDevice_OneLine(this);
			formOneLine.ShowDialog();
			IsOneLineDialog = false;
			
			if(updateOneLine)
			{
				UpdateOneLine();
			}
		}
		bool updateOneLine { get; set; }
		public void UpdateOneLine()
		{
			// Skipped while combo contents are being filled or the panel list is refreshing, so
			// building the lists never writes to the model.
			if (IgnoreSave_UpdatingField) return;
			if (IgnoreSave_RefreshingPanelList) return;
		
			// Panel parameters for the whole selection are updated in one call before each panel's
			// graphics are swapped.
			DistributionEquipment.UpdatePanelParameters(Doc, SelectedPanels.Select(p => p.fi).ToList(), true);
				
			foreach (PanelListItem pli in SelectedPanels)
			{
				UpdateOneLineGraphics(pli);
			}
		}

		void UpdateOneLineGraphics(PanelListItem pli)
		{
			#region Graphics
			// The graphic type is chosen here with a downstream count of 0, while OnelineGraphics
			// passes the real count.
			DistributionEquipment.GetOneLineGraphicType(pli.fi, 0, out string sFile, out string sType);
			DMElementInfo infoPanel = GetPanelInfo(pli);
			
			// Each one-line device id stored in the panel info gets the chosen graphic; ids that
			// no longer resolve to a family instance are skipped.
			foreach(ElementId e in infoPanel.GetIdList("OL_Device"))
			{
				FamilyInstance fi = model.Doc.GetElement(e) as FamilyInstance;
				if (fi is null) continue;
				
				OneLineDiagram.UpdateGraphicFamily(fi, sFile, sType);
			}
			#endregion Graphics
		}
		#region OneLine Graphic Family
		public static string InsertedOnOneLine => OneLineDiagram.InsertedOnDiagramPlaceholder;

		void SetOneLineFamilyAndTypeState(List<string> itemSource)
		{
			SetOneLineFamilyState(itemSource);
			SetOneLineTypeState(itemSource);
		}
		
		void SetOneLineFamilyState(List<string> itemSource, string selectedItem, bool isEnabled)
		{
			oneLineFamilySelectedItem = selectedItem;
			RaisePropertyChanged("OneLineFamilySelectedItem");
			
			oneLineFamilyItemSource = itemSource;
			RaisePropertyChanged("OneLineFamilyItemSource");
			
			OneLineFamilyIsEnabled = isEnabled;
		}
		/// <summary>
		/// A null list enables the control with an empty selection; a list locks it with its first
		/// entry selected, so {Varies} shows Varies read-only, and an empty list throws from
		/// First().
		/// </summary>
		void SetOneLineFamilyState(List<string> itemSource)
		{
			var firstSelected = itemSource is null ? "" : itemSource.First();
			bool isEnabled    = itemSource is null;
			SetOneLineFamilyState(itemSource, firstSelected, isEnabled);
		}
		
		void SetOneLineTypeState(List<string> itemSource, string selectedItem, bool isEnabled)
		{
			oneLineTypeSelectedItem = selectedItem;
			RaisePropertyChanged("OneLineTypeSelectedItem");
			
			oneLineTypeItemSource = itemSource;
			RaisePropertyChanged("OneLineTypeItemSource");
			
			OneLineTypeIsEnabled = isEnabled;
		}
		
		void SetOneLineTypeState(List<string> itemSource)
		{
			var firstSelected = itemSource is null ? "" : itemSource.First();
			bool isEnabled    = itemSource is null;
			SetOneLineTypeState(itemSource, firstSelected, isEnabled);
		}
		
		bool IsVaries(string value)          => value == EditMultiUtil.Varies;
		/// <summary>
		/// Both the family-default label and the project-options label count as default choices.
		/// </summary>
		bool IsDefault(string value)         => ElementInfo.DMFamily.IsFamilyDefault(value) || value == sUseProjectOptions;
		bool IsNone(string value)            => value == sNone;
		bool IsInsertedOnOneLine(string value) => value == InsertedOnOneLine;
		
		bool riserGroupIsEnabled { get; set; }
		public bool RiserGroupIsEnabled
		{
			get => riserGroupIsEnabled;
			set { riserGroupIsEnabled = value; RaisePropertyChanged("RiserGroupIsEnabled"); }
		}

		public bool IsOnOneLine 
		{ 
			get => _isOnOneLine; 
			set 
			{ 
				_isOnOneLine = value; 
				RaisePropertyChanged("IsOnOneLine");
			}
		}
		
		/// <summary>
		/// If custom, returns someting other than "Default" if both Family and Instance are blank-string
		/// in the ElementInfo or Schedule data areas.
		/// </summary>
		string GetRiserGroupFromInstance(PanelListItem pli, string familyDefault)
		{
			// Code iDefault means the panel follows its family, code 4 means project setup, and
			// any other code is custom and resolved through the stored family path.
			int iSourceRiserClass = GetPanelInfo(pli).GetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0);
			if (iSourceRiserClass == OneLineDiagram.OneLineFieldValue.iDefault)
			{
				return familyDefault;
			}
			else if(iSourceRiserClass == 4)
			{ //When group is "From Project Setup" - Don't show the custom values
				return sUseProjectOptions;
			}
			else
			{ //Custom
				string sFamilyPath = GetPanelInfo(pli).GetString(OneLineDiagram.OneLineFieldName.sRiserFamily0);
				
				// A custom path is mapped to its graphic entry and then to that entry's group
				// name; an unknown path or group falls back to sCustomGraphicGroup.
				if (model.oneLineOneLines.Any(x => x.File == sFamilyPath))
				{
					OneLineDiagram.EquipmentGraphics.OneLine one = model.oneLineOneLines.First(x => x.File == sFamilyPath);
					if(model.oneLineGroups.Any(x => x.Id == one.GroupId))
					{
						return model.oneLineGroups.First(x => x.Id == one.GroupId).Name;
					}
				}
				return sCustomGraphicGroup;
				
			}
		}
		
		/// <summary>
		/// The list is built on first read and reused until the field is cleared.
		/// </summary>
		public List<string> RiserGroupItemSource { get
			{
				if(riserGroupItemSource == null)
					riserGroupItemSource = GetRiserGroupItemSource();
				return riserGroupItemSource;
			}}
		
		List<string> GetRiserGroupItemSource()
		{
			IgnoreSave_UpdatingField = false;

			// With groups A and B the list becomes {family-default label, project options, A, B},
			// and a selection not in it, such as sCustomGraphicGroup, is inserted at index 2.
			List<string> ret = model.oneLineGroups.Select(x => x.Name).ToList();
			string familyDefault = GetOneLineGraphicDefault(FirstSelectedPanelListItem);
			if (! SelectedPanels.All(x => GetOneLineGraphicDefault(x) == familyDefault))
			{
				familyDefault = EditMultiUtil.Varies;
			}
			ret.Insert(0, ElementInfo.DMFamily.FamilyDefault(familyDefault));
			ret.Insert(1, sUseProjectOptions);

			RiserGroupIsEnabled = true;
			
			string selectedItem = GetRiserGroupFromInstance(FirstSelectedPanelListItem, ElementInfo.DMFamily.FamilyDefault(familyDefault));
			
			// Panels whose riser group differs get Varies at the front, locked family and type
			// controls, and a return before the list is cached, so the next read rebuilds it.
			if (!SelectedPanels.All(x => GetRiserGroupFromInstance(x,
				                                                ElementInfo.DMFamily.FamilyDefault(familyDefault)) == selectedItem))
			{
				riserGroupSelectedItem = EditMultiUtil.Varies;
				RaisePropertyChanged("RiserGroupSelectedItem");
				RiserGroupIsEnabled = true;
				SetOneLineFamilyAndTypeState(new List<string>{EditMultiUtil.Varies});
				ret.Insert(0, EditMultiUtil.Varies);
				return ret;
			}
			
			if(!ret.Contains(selectedItem))	{ ret.Insert(2, selectedItem); }
			
			if (IsDefault(selectedItem)) 
			{ 
				riserGroupSelectedItem = selectedItem;
				RaisePropertyChanged("RiserGroupSelectedItem");
				
				SetOneLineFamilyAndTypeState(ret);
			}
			
			riserGroupSelectedItem = selectedItem;
			RaisePropertyChanged("RiserGroupSelectedItem");

			riserGroupItemSource = ret;
			
			SetOneLineFamilyAndTypeState(null);
			
			IgnoreSave_UpdatingField = false;
			return ret;
		}
		
		string riserGroupSelectedItem { get; set; }
		public  string RiserGroupSelectedItem
		{
			get => riserGroupSelectedItem;
			set => SetRiserGroupSelectedItem(value);
		}
		void SetRiserGroupSelectedItem(string value)
		{

			riserGroupSelectedItem = value;
			RaisePropertyChanged("RiserGroupSelectedItem");

			// Varies or a default choice is saved as the one-line family value itself and shown
			// locked in both the family and type controls.
			if(IsVaries(value) || IsDefault(value))
			{
				SaveField(OneLineFamilySave, value);
				
				SetOneLineFamilyAndTypeState(new List<string>{value});
				
				UpdateOneLine();
			}
			else
			{
				// A concrete group saves the first one-line family returned by GetOneLines and,
				// when that family has types, its default type, then unlocks the family and type
				// controls.
				OneLineDiagram.EquipmentGraphics.OneLine one = GetOneLines().FirstOrDefault();
				if (one is not null)
				{
					SaveField(OneLineFamilySave,    one.Name);
					var typeList = OneLineDiagram.EquipmentGraphics.TypeList(one.File, Doc);
					string sDefaultType = OneLineDiagram.GetDefaultTypeFromFamily(one.File, Doc);
					if (typeList.Count > 0)
					{
						SaveField(OneLineTypeSave,    sDefaultType);
					}
				}
				SetOneLineFamilyAndTypeState(null);
				if (oneLineFamilyItemSource is not null) OneLineFamilySelectedItem = oneLineFamilyItemSource.FirstOrDefault();
				
				UpdateOneLine();
			}
		}
		#endregion OneLine Graphic Family
		
		#endregion OneLine Graphics
	}
}
