/*
 * Backs a WPF dialog for picking a feeder graphic and its family type. The model holds the chosen
 * graphic and type and raises change notifications, and SetFamily fills it from an existing family
 * instance. The view model loads the shared FeederGraphics data in Init, then exposes the groups,
 * the graphics of the active group and the family types of the active graphic. Most getters fall
 * back to the first available item and write that choice back into the model, so changing the
 * group clears the model's graphic and the next read picks the new group's first graphic.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZallaNix.UIForm;
using Autodesk.Revit.DB;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;


namespace ZallaNix.UIForm
{
	using static OneLineDiagram;
	using static OneLineDiagram.FeederGraphics;

	public class OLD_ChangeFamilyFeederViewModel : ViewModelBase
    {
		public OLD_ChangeFamilyFeederModel Model;

        Document doc { get; set; }

        private OneLineDiagram.FeederGraphics.Group group;
        private bool _ShowCurrentFamilyType;

		public Action CloseAction { get; set; }
        public ICommand OkayButton { get; set; }

        public OLD_ChangeFamilyFeederViewModel()
        {
            OkayButton = new RelayCommand(SaveAndClose);
        }

		/// <summary>
		/// Returns false, with group left unset, when FeederGraphics.Load fails. Otherwise it
		/// starts from the first group and switches to the group whose Id equals the model
		/// graphic's GroupId, if one matches.
		/// </summary>
		public bool Init(OLD_ChangeFamilyFeederModel m, Document _doc)
        {
            Model = m;
            doc = _doc;

			if (OneLineDiagram.FeederGraphics.Load(doc) == false)
			{
				return false;
			}

			group = FeederGraphics.GroupList.FirstOrDefault();

			if (m.OneLineGraphic != null)
            {
				foreach (var g in OneLineDiagram.FeederGraphics.GroupList)
				{
					if (g.Id == m.OneLineGraphic.GroupId)
					{
						group = g;
						break;
					}
                }
            }

            // Reading ActiveOneLineGraphic here can already write the group's first graphic into
            // the model when the model's graphic is missing or not in that group's list.
            if(ActiveOneLineGraphic != null)
            {
                OneLineDiagram.LoadFamilySymbolList(ActiveOneLineGraphic.File, doc);
            }

            ShowCurrentFamilyType = true;

            return true;
        }

        public bool ShowCurrentFamilyType
        {
            get { return _ShowCurrentFamilyType; }
            set
            {
                _ShowCurrentFamilyType = value;
                RaisePropertyChanged("ShowCurrentFamilyType");
            }
        }

		public ICommand LoadFamily_Click { get; set; }


		/// <summary>
		/// Only invokes CloseAction, which the caller must set before the command runs; the
		/// selection is already held in Model through the bindings.
		/// </summary>
		public void SaveAndClose(object obj)
        {
            CloseAction();
        }

        public string Title
        {
            get { return "Select Feeder Graphic"; }
        }

        public string GroupLabel
        {
            get { return "Group:"; }
        }

        public string GraphicLabel
        {
            get { return "Feeder Graphic"; }
        }

        public string TypeLabel
        {
            get { return "Feeder Type"; }
        }

        public ObservableCollection<Group> Groups
        {
            get { return FeederGraphics.GroupList; }
        }

        public Group ActiveGroup
        {
            get
            {
                return group;
            }

            // The model's graphic is cleared only on a real group change, so the
            // ActiveOneLineGraphic getter then falls back to the new group's first graphic. The
            // three notifications make the bound list and selection refresh.
            set
            {
                if (group != value)
                {
                    if (Model != null)
                    {
                        Model.OneLineGraphic = null;
                    }
                }
                group = value;
                RaisePropertyChanged("ActiveGroup");
                RaisePropertyChanged("OneLineGraphics");
                RaisePropertyChanged("ActiveOneLineGraphic");
            }
        }

        /// <summary>
        /// Returns the GraphicList entry for the active group's Id, or null when no group is
        /// selected or the Id has no entry.
        /// </summary>
        public List<OneLine> OneLineGraphics
        {
            get
            {
                if (ActiveGroup != null)
                {
                    if (OneLineDiagram.FeederGraphics.GraphicList.TryGetValue(ActiveGroup.Id, out var list))
                    {
                        return list;
                    }
                }
                return null;
            }
        }

        public OneLine ActiveOneLineGraphic
        {
            // Keeps the model's graphic if the active group's list contains it. Otherwise it
            // selects the first graphic and stores it in the model. Example: the model holds a
            // graphic from another group and the list is [X, Y], so the model becomes X.
            get
            {

                if (Model == null)
                {
                    return null;
                }

                if (Model.OneLineGraphic != null && OneLineGraphics != null && OneLineGraphics.Contains(Model.OneLineGraphic))
                {
                    return Model.OneLineGraphic;
                }

                if (OneLineGraphics != null && OneLineGraphics.Count > 0)
                {
                    Model.OneLineGraphic = OneLineGraphics[0];
					return OneLineGraphics[0];
                }

                return null;
            }

            // Compares by Name, so choosing a graphic with the current name changes nothing. On a
            // change it also notifies OneLineTypes so the type list reloads for the new file.
            set
            {
                if (Model != null)
                {
                    if (Model.OneLineGraphic == null || Model.OneLineGraphic.Name != value.Name)
                    {
                        Model.OneLineGraphic = value;
                        RaisePropertyChanged("ActiveOneLineGraphic");
                        RaisePropertyChanged("OneLineTypes");
                    }
                }
            }
        }

        /// <summary>
        /// Each read calls LoadFamilySymbolList for the active graphic's File, so the list is
        /// rebuilt on every access rather than kept.
        /// </summary>
        public ObservableCollection<string> OneLineTypes
        {
            get
            {

                if (ActiveOneLineGraphic != null)
                {
                    var s = OneLineDiagram.LoadFamilySymbolList(ActiveOneLineGraphic.File, doc);
                    return s;
                }
                return null;
            }
        }

        public string ActiveOneLineType
        {
            // Keeps the model's type when the current type list contains it; otherwise it picks
            // the first type and writes it to the model. A null or empty list returns the model's
            // value unchanged. Example: with model type "A" and list ["B","C"], the model becomes
            // "B".
            get
            {
                if (Model == null)
                {
                    return "";
                }

                if (OneLineTypes != null && OneLineTypes.Contains(Model.OneLineType))
                {
                    return Model.OneLineType;
                }

                if ((OneLineTypes != null) && OneLineTypes.Count > 0)
                {
                    Model.OneLineType = OneLineTypes[0];
                    return OneLineTypes[0];
                }

                return Model.OneLineType;
            }

            set
            {
                if (Model != null)
                {
                    Model.OneLineType = value;
                }
                RaisePropertyChanged("ActiveOneLineType");
            }
        }

    }

	/// <summary>
	/// Holds the dialog's selection. Its setters raise PropertyChanged even when the value is
	/// unchanged.
	/// </summary>
	public class OLD_ChangeFamilyFeederModel : INotifyPropertyChanged
    {
        private Document _doc;

        private OneLine _oneLineGraphic;
        private string _oneLineType;

        public OLD_ChangeFamilyFeederModel(Document doc)
        {
            _doc = doc;

            _oneLineGraphic = null;
            _oneLineType = "";
        }

        /// <summary>
        /// Searches in three stages and stops at the first match, setting that graphic and the
        /// instance's type name as OneLineType. First it searches the list for the stored
        /// Graphic_GroupId by stored Graphic_File, then every group by that file, then every group
        /// by matching File against the family name. With no match the model is left unchanged.
        /// </summary>
        public void SetFamily(FamilyInstance fi)
        {
            if (fi == null)
            {
                return;
            }

            var doc = fi.Document;
            OneLineDiagram.FeederGraphics.Load(doc);

            var fs = (FamilySymbol)fi.Symbol;
            var symbolName = fs.Name;
            var familyName = fs.FamilyName;

            var elementInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

            if (elementInfo.TryGetString("Graphic_File", out var graphicFile))
            {
                if (elementInfo.TryGetInt("Graphic_GroupId", out var gid))
                {
					List<OneLine> oneLines = null;

					if (FeederGraphics.GraphicList.TryGetValue(gid, out oneLines))
					{
						foreach (var oneLineGraphic in oneLines)
						{
							if (oneLineGraphic.File == graphicFile)
							{
								OneLineGraphic = oneLineGraphic;
								OneLineType = symbolName;
								return;
							}
						}
					}
                }

				foreach (var g in FeederGraphics.GroupList)
				{
					List<OneLine> oneLines = null;

					if (FeederGraphics.GraphicList.TryGetValue(g.Id, out oneLines))
					{
						foreach (var oneLineGraphic in oneLines)
						{
							if (oneLineGraphic.File == graphicFile)
							{
								OneLineGraphic = oneLineGraphic;
								OneLineType = symbolName;
								return;
							}
						}
					}
				}
			}

			// Reached when the instance has no stored Graphic_File or no graphic matched it.
			foreach (var g in FeederGraphics.GroupList)
			{
				List<OneLine> oneLines = null;

				if (FeederGraphics.GraphicList.TryGetValue(g.Id, out oneLines))
				{
					foreach (var oneLineGraphic in oneLines)
					{
						if (oneLineGraphic.File == familyName)
						{
							OneLineGraphic = oneLineGraphic;
							OneLineType = symbolName;
							return;
						}
					}
				}
			}
		}

		public OneLine OneLineGraphic
		{
            get { return _oneLineGraphic; }
            set
            {
                _oneLineGraphic = value;
                RaisePropertyChanged("OneLineGraphic");
            }
        }

        public string OneLineType
        {
            get { return _oneLineType; }
            set
            {
                _oneLineType = value;
                RaisePropertyChanged("OneLineType");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
