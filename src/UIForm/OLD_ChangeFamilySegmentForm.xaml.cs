/*
 * Backs a WPF dialog for picking a segment graphic and its family type, searching SegmentGroupList
 * rather than the feeder groups. The view model's graphic list for the active group is a cached
 * copy with a default segment entry inserted first, whose File comes from the document's
 * OLD_feeder_default_Fire info value. The cache is cleared by Init and by a group change. The
 * model holds the chosen graphic and type, and SetFamily fills it from an existing family
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.UIForm;



namespace ZallaNix.UIForm
{
	using static OneLineDiagram;
	using static OneLineDiagram.FeederGraphics;

	public class OLD_ChangeFamilySegmentViewModel : ViewModelBase
	{
		public OLD_ChangeFamilySegmentModel Model;

		/// <summary>
		/// Cache for OneLineGraphics; null means it is rebuilt on the next read.
		/// </summary>
		private List<OneLine> oneLineList;

		private OneLineDiagram.FeederGraphics.Group group;

		Document doc { get; set; }

		public Action CloseAction { get; set; }
		public ICommand OkayButton { get; set; }

		public OLD_ChangeFamilySegmentViewModel()
		{
			OkayButton = new RelayCommand(SaveAndClose);
		}

		/// <summary>
		/// Clears the cached list and returns false when FeederGraphics.Load fails. Otherwise it
		/// selects the first segment group, or the one whose Id matches the model graphic's
		/// GroupId.
		/// </summary>
		public bool Init(OLD_ChangeFamilySegmentModel m, Document _doc)
		{
			Model = m;
			doc = _doc;

			oneLineList = null;

			if (OneLineDiagram.FeederGraphics.Load(doc) == false)
			{
				return false;
			}

			group = FeederGraphics.SegmentGroupList.FirstOrDefault();

			if (m.OneLineGraphic != null)
			{
				foreach (var g in OneLineDiagram.FeederGraphics.SegmentGroupList)
				{
					if (g.Id == m.OneLineGraphic.GroupId)
					{
						group = g;
						break;
					}
				}
			}

			// Reading ActiveOneLineGraphic can write a fallback into the model, here the default
			// entry at index 0, when the current graphic is not in the list.
			if (ActiveOneLineGraphic != null)
			{
				OneLineDiagram.LoadFamilySymbolList(ActiveOneLineGraphic.File, doc);
			}

			return true;
		}

		public ICommand LoadFamily_Click { get; set; }


		public void SaveAndClose(object obj)
		{
			CloseAction();
		}

		public string Title
		{
			get { return "Select Segment Graphic"; }
		}

		public string GroupLabel
		{
			get { return "Group:"; }
		}

		public string GraphicLabel
		{
			get { return "Segment Graphic"; }
		}

		public string TypeLabel
		{
			get { return "Segment Type"; }
		}

		public ObservableCollection<Group> Groups
		{
			get { return FeederGraphics.SegmentGroupList; }
		}

		public Group ActiveGroup
		{
			get
			{
				return group;
			}

			set
			{
				// Only a real change resets the cache and the model's graphic; the notifications
				// are raised either way.
				if (group != value)
				{
					group = value;
					oneLineList = null;
					if (Model != null)
					{
						Model.OneLineGraphic = null;
					}
				}
				RaisePropertyChanged("ActiveGroup");
				RaisePropertyChanged("OneLineGraphics");
				RaisePropertyChanged("ActiveOneLineGraphic");
			}
		}

		public List<OneLine> OneLineGraphics
		{
			get
			{
				// Builds the cache from the group's GraphicList entry plus a default entry at
				// index 0. Example: group list [A, B] becomes [default, A, B]. A null result is
				// not cached, so a missing group entry is looked up again on each read.
				if (oneLineList == null)
				{
					if (ActiveGroup != null)
					{
						if (OneLineDiagram.FeederGraphics.GraphicList.TryGetValue(ActiveGroup.Id, out var list))
						{
							oneLineList = new List<OneLine>(list);
							var d = new OneLine();
							d.Name = OneLineDiagram.FeederGraphics.DefaultFeederSegmentName;
							var i = ElementInfo.GetDocumentInfo(doc);
							d.File = i.GetString("OLD_feeder_default_Fire");
							oneLineList.Insert(0, d);
							return oneLineList;
						}
					}
					return null;
				}
				return oneLineList;
			}
		}

		public OneLine ActiveOneLineGraphic
		{
			// Keeps the model graphic if the list contains it. Otherwise it selects the first
			// item, the default entry, and stores it in the model.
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

			set
			{
				if (Model != null)
				{
					// Compares by Name; a change also notifies OneLineTypes so the types reload
					// for the new file.
					if (Model.OneLineGraphic == null || Model.OneLineGraphic.Name != value.Name)
					{
						Model.OneLineGraphic = value;
						RaisePropertyChanged("ActiveOneLineGraphic");
						RaisePropertyChanged("OneLineTypes");
					}
				}
			}
		}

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
			// Falls back to the first type and writes it to the model when the model's type is not
			// listed; a null or empty list returns the model's value unchanged.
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

	public class OLD_ChangeFamilySegmentModel : INotifyPropertyChanged
	{
		private Document _doc;

		private OneLine _oneLineGraphic;
		private string _oneLineType;

		public OLD_ChangeFamilySegmentModel(Document doc)
		{
			_doc = doc;

			_oneLineGraphic = null;
			_oneLineType = "";
		}

		/// <summary>
		/// Stops at the first match across three stages. It searches the stored Graphic_GroupId's
		/// list by stored Graphic_File, then every segment group by that file, then every segment
		/// group by family name. A match sets the graphic and the instance's type name. The default
		/// entry is never found here, since it exists only in the view model's list.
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

				foreach (var g in FeederGraphics.SegmentGroupList)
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

			foreach (var g in FeederGraphics.SegmentGroupList)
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
