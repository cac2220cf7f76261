/*
 * Drives two matching editors, one for a panel's circuit starting voltage and one for its minimum
 * voltage, over one or more selected panels. Each Refresh method rebuilds the pulldown items
 * (family default, project options, shared parameter, Custom) and compares every selected panel,
 * showing Varies where they differ. It keeps IgnoreSave_UpdatingField set meanwhile, so guarded
 * setter steps are skipped. User edits flow through the property setters to SaveField, paired with
 * a save method that writes a mode integer, a number or a parameter name into the panel info. The
 * InitValue methods record each panel's current value with the same save method.
 */
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
	public partial class EditPanelDeviceViewModel : PanelTreeListMultiViewModelBase
	{
		#region Starting Voltage - Shared Parameter ------------------------------------------------------------------------------------------
		public bool StartingVoltageSharedParamIsVisible
		{
			get { return _startingVoltageSharedParamIsVisible; }
			set { _startingVoltageSharedParamIsVisible = value; RaisePropertyChanged(nameof(StartingVoltageSharedParamIsVisible)); }
		}

		/// <summary>
		/// setting this property will programatically set the focus or not
		/// </summary>
		private bool _startingVoltageTextIsFocused { get; set; } = false;
		/// <summary>
		/// Ignored while a refresh runs. If the value already equals the field, the field is first
		/// flipped and announced, then set back and announced again. This way a binding sees a
		/// change even when focus is requested twice in a row.
		/// </summary>
		public bool StartingVoltageTextIsFocused
		{
			get { return _startingVoltageTextIsFocused; }
			set
			{
				if (IgnoreSave_UpdatingField) return;
				if (_startingVoltageTextIsFocused == value)
				{
					_startingVoltageTextIsFocused = !value;
					RaisePropertyChanged(nameof(StartingVoltageTextIsFocused));
				}
				_startingVoltageTextIsFocused = value;
				RaisePropertyChanged(nameof(StartingVoltageTextIsFocused));
			}
		}
		/// <summary>
		/// Always true; the picker area is never disabled.
		/// </summary>
		public bool StartingVoltageSharedParamIsEnabled { get { return true; } }
		/// <summary>
		/// An equal value returns at once, with nothing shown, announced or saved. Custom shows and
		/// focuses the textbox. The shared-parameter item shows the picker. Any other item hides
		/// both. The chosen item is then saved through StartingVoltageSave.
		/// </summary>
		public string StartingVoltageSelectedItem
		{
			get { return _startingVoltageSelectedItem; }
			set
			{
				if (_startingVoltageSelectedItem == value) return;
				_startingVoltageSelectedItem = value;
				// During a refresh, the focus request below is dropped by the focus setter's own
				// guard.
				if (value == "Custom")
				{
					StartingVoltageTextIsVisible = true;
					StartingVoltageTextIsFocused = true;
					StartingVoltageSharedParamIsVisible = false;
				}
				else if (value == FamilyOptions.sSharedParameter_UseParameter)
				{
					//no textbox
					StartingVoltageTextIsVisible = false;
					//shared parameter area
					StartingVoltageSharedParamIsVisible = true;

					// Skipped during a refresh so that loading panels already set to a shared
					// parameter keeps their stored name; a user choice clears the parameter object
					// and saves an empty name.
					if (!IgnoreSave_UpdatingField)
					{
						_startingVoltageSharedParameterClassObject = null;
                        RaisePropertyChanged(nameof(StartingVoltageSharedParameterText));                        
                        SaveField(StartingVoltageSharedParameterSave, "");
					}
				}
				else
				{
					StartingVoltageTextIsVisible = false;
					StartingVoltageSharedParamIsVisible = false;
				}
				RaisePropertyChanged(nameof(StartingVoltageSelectedItem));
				SaveField(StartingVoltageSave, value);
			}
		}
		public ObservableCollection<string> StartingVoltageItemSource { get; set; }

		/// <summary>
		/// returns the value from the family, and uses the project options if set in the family to use project options
		/// </summary>

		public static string GetStartingVoltageDisplayItemFromFamily(PanelListItem pli, DMElementInfo infoFamily = null)
		{
			// Finds the family type row for the instance's symbol and returns text by that row's
			// mode. Custom gives the number with up to three decimals. Shared parameter gives the
			// parameter's display text. Anything else gives the project's starting voltage with up
			// to four decimals. Under these '#' patterns a value of 0 formats as an empty string,
			// while 120.5 gives "120.5".
			if (pli == null) return "";
			var fi = pli.fi;
			if (fi != null)
			{
				if (infoFamily == null)
				{
					// Loaded only when the caller passes none; RefreshStartingVoltages passes
					// null, so each panel's family info is read separately.
					infoFamily = ElementInfo.GetFamilyInfo(fi);
				}
				int iTypeRow = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(fi.Symbol.Name));
				var pullDown = infoFamily.GetInt(iTypeRow, FamilyFields.iCircuitStartVoltage, FamilyFields.Values.iDefault);
				if (pullDown == FamilyFields.Values.iCustom)
				{
					return infoFamily.GetDouble(iTypeRow, FamilyFields.dCircuitStartVoltage).ToString("#.###");
				}
				if (pullDown == FamilyFields.Values.iUseSharedParameter)
				{
					var paramName = infoFamily.GetString(iTypeRow, FamilyFields.sCircuitStartVoltage_SharedParameter);
					try
					{
						var param = new DMSharedParameterClass(fi, paramName);
						return param.DialogDisplay;
					}
					catch { }
					// Reached when building the parameter object throws, so the bare name is shown
					// instead.
					return paramName;
				}

				return VoltageDrop.GetStartingVoltageFromProject(fi).ToString("#.####");
			}
			return "";
		}
		/// <summary>
		/// A null item yields sUseProjectOptions rather than a parameter name.
		/// </summary>
		private string GetStartingVoltageSharedParamFromInstance(PanelListItem pli)
		{
			if (pli == null) return sUseProjectOptions;
			DMElementInfo info = GetPanelInfo(pli);
			var paramName = info.GetString(PanelFields.sCircuitStartVoltage_SharedParameter);
			return paramName;
		}

		/// <summary>
		/// Maps the stored mode: missing (-1) gives Default, 4 gives project options, 3 gives
		/// shared parameter, and anything else, including 0, gives Custom. These codes mirror
		/// StartingVoltageSave, so both must change together.
		/// </summary>
		private string GetStartingVoltagePulldownItemFromInstance(PanelListItem pli)
		{
			if (pli == null) return sUseProjectOptions;
			DMElementInfo info = GetPanelInfo(pli);
			var id = info.GetInt(PanelFields.iCircuitStartVoltage, -1);
			if (id == -1)
				return "Default";
			if (id == 4)
			{
				return sUseProjectOptions;
			}
			if (id == 3)
			{
				return FamilyOptions.sSharedParameter_UseParameter;
			}
			return "Custom";
		}

		private string GetStartingVoltageFromFamily(PanelListItem pli)
		{
			if (pli == null) return "";
			DMElementInfo info = GetFamilyInfo(pli);
			int iType = GetFamilyType(pli, info);
			// The 0.#### pattern keeps zero visible, so 0 gives "0" and 12.34567 gives "12.3457".
			return info.GetDouble(iType, FamilyFields.dCircuitStartVoltage).ToString("0.####");
		}

		private string GetStartingVoltageFromInstance(PanelListItem pli)
		{
			if (pli == null) return "";
			DMElementInfo infoPanel = GetPanelInfo(pli);
			return infoPanel.GetDouble(PanelFields.dCircuitStartVoltage).ToString("0.####");
		}
		/// <summary>
		/// The second value is appended after a space only when non-empty; ("12", "V") gives
		/// "Family default (12 V)" and ("12", "") gives "Family default (12)".
		/// </summary>
		private string FamilyDefault(string sValue, string sValue2)
		{
			if (string.IsNullOrEmpty(sValue2))
			{
				return $"Family default ({sValue})";
			}
			return $"Family default ({sValue} {sValue2})";
		}

		/// <summary>
		/// Returns without work when nothing is selected or a refresh is already running. The flag
		/// is cleared in finally, so a throwing read cannot leave later edits blocked.
		/// </summary>
		private void RefreshStartingVoltages()
		{
			if (SelectedPanels.IsNullOrEmpty()) return;
			if (IgnoreSave_UpdatingField) return;
			IgnoreSave_UpdatingField = true;
			try
			{
				_startingVoltageItemSource.Clear();

				#region default/family
				string familyDefault = GetStartingVoltageDisplayItemFromFamily(FirstSelectedPanelListItem, null);
				// Every panel's family text is recomputed and compared with the first; any
				// mismatch turns the label into Varies before it is wrapped.
				if (!SelectedPanels.All(x => (GetStartingVoltageDisplayItemFromFamily(x, null) == familyDefault)))
				{
					//string to indicate not common
					familyDefault = EditMultiUtil.Varies;
				}
				familyDefault = ElementInfo.DMFamily.FamilyDefault(familyDefault);
				_startingVoltageItemSource.Add(familyDefault);
				#endregion

				#region project
				_startingVoltageItemSource.Add(sUseProjectOptions);
				#endregion

				#region parameters
				_startingVoltageItemSource.Add(ZallaNix.Utilities.Shared.FamilyOptions.sSharedParameter_UseParameter);
				#endregion

				_startingVoltageItemSource.Add("Custom");

				// When panels disagree on mode, Varies is inserted ahead of the family default and
				// becomes the selection, so neither the textbox nor the picker is shown below.
				string selectedItem = GetStartingVoltagePulldownItemFromInstance(FirstSelectedPanelListItem);
				if (!SelectedPanels.All(x => GetStartingVoltagePulldownItemFromInstance(x) == selectedItem))
				{
					selectedItem = EditMultiUtil.Varies;
					//string to indicate not common
					_startingVoltageItemSource.Insert(0, EditMultiUtil.Varies);
				}
				// Default is only reached when all panels agree, so nothing was inserted and index
				// 0 is still the family default item.
				if (selectedItem == "Default") //use it set in the family
				{
					selectedItem = _startingVoltageItemSource[0];
				}
				// Runs the full setter, including its SaveField call, while the refresh flag is
				// still set.
				StartingVoltageSelectedItem = selectedItem;

				StartingVoltageTextIsVisible = false;
				if (selectedItem == "Custom")
				{
					StartingVoltageTextIsVisible = true;
					StartingVoltageSharedParamIsVisible = false;
					// Shows the first panel's stored number, or Varies if any panel's number
					// differs; the text setter passes it through StripToPositiveNumber.
					string startingVoltage = GetStartingVoltageFromInstance(FirstSelectedPanelListItem);
					if (!SelectedPanels.All(x => GetStartingVoltageFromInstance(x) == startingVoltage))
					{
						startingVoltage = EditMultiUtil.Varies;
					}
					StartingVoltageText = startingVoltage;
				}
				else if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
				{
					//no textbox
					StartingVoltageTextIsVisible = false;
					StartingVoltageSharedParamIsVisible = true;
					string paramName = GetStartingVoltageSharedParamFromInstance(FirstSelectedPanelListItem);
					// An empty name clears the parameter object; nothing is loaded.
					if (string.IsNullOrEmpty(paramName))
					{
						_startingVoltageSharedParameterClassObject = null;//don't show anything
						RaisePropertyChanged(nameof(StartingVoltageSharedParameterText));
					}
					else if (SelectedPanels.All(x => GetStartingVoltageSharedParamFromInstance(x) == paramName))
					{
						// All panels name the same parameter, so it is built against the first
						// selected instance.
						_startingVoltageSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, paramName);
						RaisePropertyChanged(nameof(StartingVoltageSharedParameterText));
					}
					else
					{
						// Names differ, so a placeholder named Varies, with its value set to
						// varies, is displayed instead.
						var p = new DMSharedParameterClass();
						p.Name = EditMultiUtil.Varies;
						p.SetValueToVaries();
						_startingVoltageSharedParameterClassObject = p;
						RaisePropertyChanged(nameof(StartingVoltageSharedParameterText));
					}
				}
			}
			finally
			{
				IgnoreSave_UpdatingField = false;
			}
		}

		//textbox with multi
		private string _startingVoltageText { get; set; } = "";
		public string StartingVoltageText
		{
			get { return _startingVoltageText; }
			set
			{
				// Input is stripped first. An unchanged result is only re-announced, which pushes
				// the cleaned text back to the box, and only a real change is saved.
				value = DMUtil.StripToPositiveNumber(value);
				if (_startingVoltageText == value)
				{
					RaisePropertyChanged("StartingVoltageText");
				}
				else
				{
					_startingVoltageText = value;
					RaisePropertyChanged("StartingVoltageText");
					SaveField(StartingVoltageTextSave, value);
				}
			}
		}

//////////////////////////////////// STORE INITIAL 

		private void StartingVoltageInitValue(PanelListItem pli)
		{
			// Pairs the panel's current pulldown item with StartingVoltageSave as its initial
			// state.
			var item = GetStartingVoltagePulldownItemFromInstance(pli);
			InitPanelState_Add(pli.fi, StartingVoltageSave, item);
		}

		/// <summary>
		/// Inverse of the pulldown mapping: Custom gives 0, shared parameter gives 3 and project
		/// options gives 4. Any other text, such as the family default label or Varies, gives -1,
		/// which reads back as Default. The info is saved within the running transaction.
		/// </summary>
		private void StartingVoltageSave(PanelListItem pli, string value)
		{
			int id = -1;
			if (value == "Custom")
			{
				id = 0;
			}
			else if (value == ZallaNix.Utilities.Shared.FamilyOptions.sSharedParameter_UseParameter)
			{
				id = 3;
			}
			else if (value == sUseProjectOptions)
			{
				id = 4;
			}
			DMElementInfo info = GetPanelInfo(pli);// infoPanel;
			info.SetInt(PanelFields.iCircuitStartVoltage, id);
			info.SaveDuringTransaction();
			RemovePanelInfo(pli);
		}




        private void StartingVoltageTextInitValue(PanelListItem pli)
		{
			string value = GetStartingVoltageFromInstance(pli);
			// Pairs the panel's stored number, as formatted text, with StartingVoltageTextSave.
			InitPanelState_Add(pli.fi, StartingVoltageTextSave, value);
		}

		private void StartingVoltageTextSave(PanelListItem pli, string value)
		{
			// Empty text is not written, so the stored number stays. Otherwise the parsed value is
			// stored as its absolute value, e.g. "-208" saves 208.
			if (value == "") return;
			DMElementInfo info = GetPanelInfo(pli);// infoPanel;
			info.SetDouble(PanelFields.dCircuitStartVoltage, Math.Abs(DMUtil.atof(value)));
			info.SaveDuringTransaction();
			RemovePanelInfo(pli);
		}

		//autocomplete with multi
		private void StartingVoltageSharedParameterSave(PanelListItem pli, string value)
		{
			// An empty value is written as given, clearing the stored name; the selected-item
			// setter relies on this.
			if (pli == null) return;
			DMElementInfo info = GetPanelInfo(pli);
			info.SetString(PanelFields.sCircuitStartVoltage_SharedParameter, value);
			info.SaveDuringTransaction();
			RemovePanelInfo(pli);
		}
		public string StartingVoltageSharedParameterText
		{
			get
			{
				// Empty when no parameter object is set, otherwise its display text.
				if (_startingVoltageSharedParameterClassObject == (DMSharedParameterClass)null) return "";
				return _startingVoltageSharedParameterClassObject.DialogDisplay;
			}
		}
		public ICommand StartingVoltageSharedParameterCommand
		{
			get
			{
				// Created on first access and reused afterwards.
				if (_startingVoltageSharedParameterCommand == null)
				{
					_startingVoltageSharedParameterCommand = new RelayCommand(p => StartingVoltageSharedParameter());
				}
				return _startingVoltageSharedParameterCommand;
			}
		}

		/// <summary>
		/// Opens the shared-parameter picker for the first selected instance, preselecting the
		/// current name if one is set. On OK the picked parameter is displayed and its name saved
		/// through SaveField. Any exception is reported in a message box rather than rethrown.
		/// </summary>
		private void StartingVoltageSharedParameter()
		{

			try
			{
				var SPModel = new SelectSharedParamModel(model.Doc, FirstSelectedFamilyInstance, _startingVoltageSharedParameterClassObject?.Name);
				var SPViewModel = new SelectSharedParamViewModel(SPModel);
				var SPView = new SelectSharedParamView(SPViewModel);
				if (SPView.ShowDialog() == true)
				{
					_startingVoltageSharedParameterClassObject = SPModel.SelectedParameter;
					RaisePropertyChanged(nameof(StartingVoltageSharedParameterText));
					SaveField(StartingVoltageSharedParameterSave, _startingVoltageSharedParameterClassObject.Name);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error selecting shared parameter: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
		#endregion


		#region Min Voltage - Shared Parameter ------------------------------------------------------------------------------------------
		private bool _minVoltageTextIsVisible { get; set; } = false;
		public bool MinVoltageTextIsVisible
		{
			get { return _minVoltageTextIsVisible; }
			set { _minVoltageTextIsVisible = value; RaisePropertyChanged(nameof(MinVoltageTextIsVisible)); }
		}

		/// <summary>
		/// Raised on every set, even when the value does not change.
		/// </summary>
		private bool _minVoltageSharedParamIsVisible { get; set; } = false;
		public bool MinVoltageSharedParamIsVisible
		{
			get { return _minVoltageSharedParamIsVisible; }
			set { _minVoltageSharedParamIsVisible = value; RaisePropertyChanged(nameof(MinVoltageSharedParamIsVisible)); }
		}

		/// <summary>
		/// setting this property will programatically set the focus or not
		/// </summary>
		private bool _minVoltageTextIsFocused { get; set; } = false;
		/// <summary>
		/// Same double-toggle as the starting voltage focus: a repeated true is flipped and
		/// restored so the binding sees a change, and it is ignored during a refresh.
		/// </summary>
		public bool MinVoltageTextIsFocused
		{
			get { return _minVoltageTextIsFocused; }
			set
			{
				if (IgnoreSave_UpdatingField) return;
				if (_minVoltageTextIsFocused == value)
				{
					_minVoltageTextIsFocused = !value;
					RaisePropertyChanged(nameof(MinVoltageTextIsFocused));
				}
				_minVoltageTextIsFocused = value;
				RaisePropertyChanged(nameof(MinVoltageTextIsFocused));
			}
		}
		public bool MinVoltageSharedParamIsEnabled { get { return true; } }
		/// <summary>
		/// Same flow as StartingVoltageSelectedItem: equal values return early, and outside a
		/// refresh the shared-parameter choice clears and saves an empty name. The item is then
		/// saved via MinVoltageSave.
		/// </summary>
		public string MinVoltageSelectedItem
		{
			get { return _minVoltageSelectedItem; }
			set
			{
				if (_minVoltageSelectedItem == value) return;
				_minVoltageSelectedItem = value;
				if (value == "Custom")
				{
					MinVoltageTextIsVisible = true;
					MinVoltageTextIsFocused = true;
					MinVoltageSharedParamIsVisible = false;
				}
				else if (value == FamilyOptions.sSharedParameter_UseParameter)
				{
					//no textbox
					MinVoltageTextIsVisible = false;
					//shared parameter area
					MinVoltageSharedParamIsVisible = true;

					if (!IgnoreSave_UpdatingField)
					{
						_minVoltageSharedParameterClassObject = null;
                        RaisePropertyChanged(nameof(MinVoltageSharedParameterText));                        
                        SaveField(MinVoltageSharedParameterSave, "");
					}
				}
				else
				{
					MinVoltageTextIsVisible = false;
					MinVoltageSharedParamIsVisible = false;
				}
				RaisePropertyChanged(nameof(MinVoltageSelectedItem));
				SaveField(MinVoltageSave, value);
			}
		}
		public ObservableCollection<string> MinVoltageItemSource { get; set; }

		/// <summary>
		/// Same mode logic as the starting voltage version, reading the min-voltage fields and
		/// falling back to the project's minimum voltage.
		/// </summary>
		public static string GetMinVoltageDisplayItemFromFamily(PanelListItem pli, DMElementInfo infoFamily = null)
		{
			if (pli == null) return "";
			var fi = pli.fi;
			if (fi != null)
			{
				if (infoFamily == null)
				{
					infoFamily = ElementInfo.GetFamilyInfo(fi);
				}
				int iTypeRow = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(fi.Symbol.Name));
				var pullDown = infoFamily.GetInt(iTypeRow, FamilyFields.iCircuitMinVoltage, FamilyFields.Values.iDefault);
				if (pullDown == FamilyFields.Values.iCustom)
				{
					return infoFamily.GetDouble(iTypeRow, FamilyFields.dCircuitMinVoltage).ToString("#.###");
				}
				if (pullDown == FamilyFields.Values.iUseSharedParameter)
				{
					var paramName = infoFamily.GetString(iTypeRow, FamilyFields.sCircuitMinVoltage_SharedParameter);
					try
					{
						var param = new DMSharedParameterClass(fi, paramName);
						return param.DialogDisplay;
					}
					catch { }
					return paramName;
				}

				return VoltageDrop.GetMinVoltageFromProject(fi).ToString("#.####");
			}
			return "";
		}
		private string GetMinVoltageSharedParamFromInstance(PanelListItem pli)
		{
			if (pli == null) return sUseProjectOptions;
			DMElementInfo info = GetPanelInfo(pli);
			var paramName = info.GetString(PanelFields.sCircuitMinVoltage_SharedParameter);
			return paramName;
		}

		/// <summary>
		/// Uses the same codes as MinVoltageSave: -1 gives Default, 4 project options, 3 shared
		/// parameter, and others Custom.
		/// </summary>
		private string GetMinVoltagePulldownItemFromInstance(PanelListItem pli)
		{
			if (pli == null) return sUseProjectOptions;
			DMElementInfo info = GetPanelInfo(pli);
			var id = info.GetInt(PanelFields.iCircuitMinVoltage, -1);
			if (id == -1)
				return "Default";
			if (id == 4)
			{
				return sUseProjectOptions;
			}
			if (id == 3)
			{
				return FamilyOptions.sSharedParameter_UseParameter;
			}
			return "Custom";
		}

		private string GetMinVoltageFromFamily(PanelListItem pli)
		{
			if (pli == null) return "";
			DMElementInfo info = GetFamilyInfo(pli);
			int iType = GetFamilyType(pli, info);
			return info.GetDouble(iType, FamilyFields.dCircuitMinVoltage).ToString("0.####");
		}

		private string GetMinVoltageFromInstance(PanelListItem pli)
		{
			if (pli == null) return "";
			DMElementInfo infoPanel = GetPanelInfo(pli);
			return infoPanel.GetDouble(PanelFields.dCircuitMinVoltage).ToString("0.####");
		}

		/// <summary>
		/// Mirrors RefreshStartingVoltages for the minimum-voltage fields. The same item order and
		/// the same Varies insertion at index 0 decide the selection.
		/// </summary>
		private void RefreshMinVoltages()
		{
			if (SelectedPanels.IsNullOrEmpty()) return;
			if (IgnoreSave_UpdatingField) return;
			IgnoreSave_UpdatingField = true;
			try
			{
				_minVoltageItemSource.Clear();

				#region default/family
				string familyDefault = GetMinVoltageDisplayItemFromFamily(FirstSelectedPanelListItem, null);
				if (!SelectedPanels.All(x => (GetMinVoltageDisplayItemFromFamily(x, null) == familyDefault)))
				{
					//string to indicate not common
					familyDefault = EditMultiUtil.Varies;
				}
				familyDefault = ElementInfo.DMFamily.FamilyDefault(familyDefault);
				_minVoltageItemSource.Add(familyDefault);
				#endregion

				#region project
				_minVoltageItemSource.Add(sUseProjectOptions);
				#endregion

				#region parameters
				_minVoltageItemSource.Add(ZallaNix.Utilities.Shared.FamilyOptions.sSharedParameter_UseParameter);
				#endregion

				_minVoltageItemSource.Add("Custom");

				// Disagreement on mode puts Varies first; otherwise Default resolves to the family
				// default item at index 0.
				string selectedItem = GetMinVoltagePulldownItemFromInstance(FirstSelectedPanelListItem);
				if (!SelectedPanels.All(x => GetMinVoltagePulldownItemFromInstance(x) == selectedItem))
				{
					selectedItem = EditMultiUtil.Varies;
					//string to indicate not common
					_minVoltageItemSource.Insert(0, EditMultiUtil.Varies);
				}
				if (selectedItem == "Default") //use it set in the family
				{
					selectedItem = _minVoltageItemSource[0];
				}
				MinVoltageSelectedItem = selectedItem;

				MinVoltageTextIsVisible = false;
				if (selectedItem == "Custom")
				{
					MinVoltageTextIsVisible = true;
					MinVoltageSharedParamIsVisible = false;
					string minVoltage = GetMinVoltageFromInstance(FirstSelectedPanelListItem);
					if (!SelectedPanels.All(x => GetMinVoltageFromInstance(x) == minVoltage))
					{
						minVoltage = EditMultiUtil.Varies;
					}
					MinVoltageText = minVoltage;
				}
				else if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
				{
					//no textbox
					MinVoltageTextIsVisible = false;
					//shared parameter area
					MinVoltageSharedParamIsVisible = true;
					// An empty name shows nothing. One shared name is built on the first instance.
					// Differing names show a Varies placeholder.
					string paramName = GetMinVoltageSharedParamFromInstance(FirstSelectedPanelListItem);
					if (string.IsNullOrEmpty(paramName))
					{
						_minVoltageSharedParameterClassObject = null;//don't show anything
						RaisePropertyChanged(nameof(MinVoltageSharedParameterText));
					}
					else if (SelectedPanels.All(x => GetMinVoltageSharedParamFromInstance(x) == paramName))
					{
						_minVoltageSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, paramName);
						RaisePropertyChanged(nameof(MinVoltageSharedParameterText));
					}
					else
					{
						var p = new DMSharedParameterClass();
						p.Name = EditMultiUtil.Varies;
						p.SetValueToVaries();
						_minVoltageSharedParameterClassObject = p;
						RaisePropertyChanged(nameof(MinVoltageSharedParameterText));
					}
				}
			}
			finally
			{
				IgnoreSave_UpdatingField = false;
			}
		}

		//textbox with multi
		private string _minVoltageText { get; set; } = "";
		public string MinVoltageText
		{
			get { return _minVoltageText; }
			set
			{
				// Stripped first; only a changed result is stored and saved.
				value = DMUtil.StripToPositiveNumber(value);
				if (_minVoltageText == value)
				{
					RaisePropertyChanged("MinVoltageText");
				}
				else
				{
					_minVoltageText = value;
					RaisePropertyChanged("MinVoltageText");
					SaveField(MinVoltageTextSave, value);
				}
			}
		}


		private void MinVoltageInitValue(PanelListItem pli)
		{
			var item = GetMinVoltagePulldownItemFromInstance(pli);
			InitPanelState_Add(pli.fi, MinVoltageSave, item);
		}


		private void MinVoltageTextInitValue(PanelListItem pli)
		{
			string value = GetMinVoltageFromInstance(pli);
			InitPanelState_Add(pli.fi, MinVoltageTextSave, value);
		}

		private void MinVoltageTextSave(PanelListItem pli, string value)
		{
			// Empty text is skipped; otherwise the absolute parsed value is stored.
			if (value == "") return;
			DMElementInfo info = GetPanelInfo(pli);// infoPanel;
			info.SetDouble(PanelFields.dCircuitMinVoltage, Math.Abs(DMUtil.atof(value)));
			info.SaveDuringTransaction();
			RemovePanelInfo(pli);
		}

		/// <summary>
		/// Custom gives 0, shared parameter 3 and project options 4; any other text gives -1, read
		/// back as Default.
		/// </summary>
		private void MinVoltageSave(PanelListItem pli, string value)
		{
			int id = -1;
			if (value == "Custom")
			{
				id = 0;
			}
			else if (value == ZallaNix.Utilities.Shared.FamilyOptions.sSharedParameter_UseParameter)
			{
				id = 3;
			}
			else if (value == sUseProjectOptions)
			{
				id = 4;
			}
			DMElementInfo info = GetPanelInfo(pli);// infoPanel;
			info.SetInt(PanelFields.iCircuitMinVoltage, id);
			info.SaveDuringTransaction();
			RemovePanelInfo(pli);
		}

		private void MinVoltageSharedParameterSave(PanelListItem pli, string value)
		{
			// An empty value clears the stored parameter name.
			if (pli == null) return;
			DMElementInfo info = GetPanelInfo(pli);
			info.SetString(PanelFields.sCircuitMinVoltage_SharedParameter, value);
			info.SaveDuringTransaction();
			RemovePanelInfo(pli);
		}
		public string MinVoltageSharedParameterText
		{
			get
			{
				if (_minVoltageSharedParameterClassObject == (DMSharedParameterClass)null) return "";
				return _minVoltageSharedParameterClassObject.DialogDisplay;
			}
		}
		public ICommand MinVoltageSharedParameterCommand
		{
			get
			{
				if (_minVoltageSharedParameterCommand == null)
				{
					_minVoltageSharedParameterCommand = new RelayCommand(p => MinVoltageSharedParameter());
				}
				return _minVoltageSharedParameterCommand;
			}
		}

		/// <summary>
		/// Picks a parameter for the first selected instance. The choice is saved only on OK, and
		/// errors are shown in a message box.
		/// </summary>
		private void MinVoltageSharedParameter()
		{
			try
			{
				var SPModel = new SelectSharedParamModel(model.Doc, FirstSelectedFamilyInstance, _minVoltageSharedParameterClassObject?.Name);
				var SPViewModel = new SelectSharedParamViewModel(SPModel);
				var SPView = new SelectSharedParamView(SPViewModel);
				if (SPView.ShowDialog() == true)
				{
					_minVoltageSharedParameterClassObject = SPModel.SelectedParameter;
					RaisePropertyChanged(nameof(MinVoltageSharedParameterText));
					SaveField(MinVoltageSharedParameterSave, _minVoltageSharedParameterClassObject.Name);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error selecting shared parameter: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
		#endregion
	}
}
