/*
 * Loads tab-delimited customization files for one-line (riser) diagram graphics into static lookup
 * tables, one set for equipment and one for feeders. EquipmentGraphics.Load scans the document's
 * families for candidate names. It then reads the equipment file's TYPE, ONE-LINE and MODEL rows
 * into group lists and dictionaries keyed by group id, and finally appends the unassigned families
 * to each group's model list. FeederGraphics.Load reads the feeder file's TYPE and GRAPHIC rows
 * into per-group graphic lists, a copy with a leading "None" entry, and a de-duplicated segment
 * list. Both loads clear their static tables first and accept a file only if its first field is
 * *META and its second line's second field is "1".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Customization;
using ZallaNix.Utilities.Extensions;
using Document = Autodesk.Revit.DB.Document;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Point = Autodesk.Revit.DB.Point;
using Line = Autodesk.Revit.DB.Line;
using Curve = Autodesk.Revit.DB.Curve;
using View = Autodesk.Revit.DB.View;
using Color = System.Windows.Media.Color;
using Binding = System.Windows.Data.Binding;

namespace ZallaNix
{
	public static partial class OneLineDiagram
	{
		
		#region API
		
		#region Graphics API - Equipment


		public partial class EquipmentGraphics
		{
			/// <summary>
			/// Every TYPE row in file order; the three typed group lists below split the same
			/// groups by GroupType.
			/// </summary>
			public static ObservableCollection<Group> GroupList = new ObservableCollection<Group>();
			public static ObservableCollection<Group> GroupListPanel = new ObservableCollection<Group>();
			/// <summary>
			/// Keyed by group id; each value gathers that id's ONE-LINE rows in file order.
			/// </summary>
			public static Dictionary<int,List<OneLine>> OneLineList = new Dictionary<int, List<OneLine>>();
			public static List<OneLine> OneLineListPanel = new List<OneLine>();
			/// <summary>
			/// Keyed by group id; holds the MODEL rows for that id, then the families appended
			/// after parsing.
			/// </summary>
			public static Dictionary<int,List<Model>> ModelList = new Dictionary<int, List<Model>>();
			private static Dictionary<string, List<string>> _typeList = new Dictionary<string, List<string>>();

			public static ObservableCollection<Group> GroupListDevice = new ObservableCollection<Group>();
			public static ObservableCollection<Group> GroupListResistor = new ObservableCollection<Group>();
			public static List<OneLine> OneLineListDevice = new List<OneLine>();
			public static List<OneLine> OneLineListEndOfLine = new List<OneLine>();
			

			/// <summary>
			/// Equality and hash code use Name only, so two groups with the same name and different
			/// Id compare equal; Name must be set before a group goes into a hashed collection.
			/// </summary>
			public class Group : IEquatable<Group>
			{
				public enum GroupType
				{
					DEVICE, PANEL, ENDOFLINE
				}
				public int Id;
				public string Name;
				public GroupType Type;
				public override string ToString()
				{
					return Name;
				}

				public static GroupType GetGroupType(FamilyInstance fi)
				{
					return GetGroupTypeImpl(fi);
				}

				#region Implement Equality
				public override bool Equals(object obj)
				{
					if (obj == null) return false;
					Group castObj = obj as Group;
					if (castObj == null)
						return false;
					return Equals(castObj);
				}

				public bool Equals(Group other)
				{
					if (other == null) return false;
					if (Name == other.Name) return true;
					return false;
				}

				public override int GetHashCode()
				{
					return Name.GetHashCode();
				}

				/// <summary>
				/// The object casts keep the null test from calling this operator again; with a
				/// null side, Object.Equals gives true only when both sides are null.
				/// </summary>
				public static bool operator ==(Group info1, Group info2)
				{
					if ((object)info1 == null || (object)info2 == null)
						return Object.Equals(info1, info2);

					return info1.Equals(info2);
				}
				public static bool operator !=(Group info1, Group info2)
				{
					if ((object)info1 == null || (object)info2 == null)
						return !Object.Equals(info1, info2);

					return !info1.Equals(info2);
				}
				#endregion

				/// <summary>
				/// Only instances that DistributionEquipment.IsFirePanel accepts become PANEL; null
				/// and everything else become DEVICE, and ENDOFLINE is never returned here.
				/// </summary>
				public static GroupType GetGroupTypeImpl(FamilyInstance fi)
				{
					if (fi == null) return GroupType.DEVICE;

					if (DistributionEquipment.IsFirePanel(fi))
					{
						return GroupType.PANEL;
					}
					return GroupType.DEVICE;
				}
			}

			public class OneLine
			{
				public string Name;
				public string File;
				public int GroupId;
				public override string ToString()
				{
					return Name;
				}

				/// <summary>
				/// Matches another OneLine with the same Name and also a plain string equal to
				/// Name.
				/// </summary>
				public override bool Equals(object obj)
				{
					if (obj is OneLine && Name == (obj as OneLine).Name)
					{
						return true;
					}
					else if (obj is string && Name == (obj as string))
					{
						return true;
					}
					return false;
				}

				public override int GetHashCode()
				{
					return Name.GetHashCode();
				}
			}

			
			public class Model : IEquatable<Model>
			{
				public string FamilyName;
				public int GroupId;

				/// <summary>
				/// Defaults to an empty family name and group id -1; an empty name makes Family
				/// return null without querying the document.
				/// </summary>
				public Model() { FamilyName = ""; GroupId = -1; }
				public Model(string _familyName) { FamilyName = _familyName; GroupId = -1; }
				public override string ToString()
				{
					return FamilyName;
				}

				#region Implement Equality
				public override bool Equals(object obj)
				{
					if (obj == null) return false;
					Model castObj = obj as Model;
					if (castObj == null)
						return false;
					return Equals(castObj);
				}

				public bool Equals(Model other)
				{
					if (other == null) return false;
					if (FamilyName == other.FamilyName) return true;
					return false;
				}

				public override int GetHashCode()
				{
					return FamilyName.GetHashCode();
				}

				public static bool operator ==(Model info1, Model info2)
				{
					if ((object)info1 == null || (object)info2 == null)
						return Object.Equals(info1, info2);

					return info1.Equals(info2);
				}
				public static bool operator !=(Model info1, Model info2)
				{
					if ((object)info1 == null || (object)info2 == null)
						return !Object.Equals(info1, info2);

					return !info1.Equals(info2);
				}
				#endregion

				/// <summary>
				/// Scans every Family element in the document and returns the first whose name
				/// equals FamilyName exactly, or null if none does.
				/// </summary>
				public Family Family(Document doc)
				{
					if (FamilyName == "")
					{
						return null;
					}
					FilteredElementCollector filter = new FilteredElementCollector(doc);
					filter.OfClass(typeof(Family));
					foreach (Element element in filter.ToElements())
					{
						Family f = element as Family;
						if (f != null)
						{
							if (f.Name == FamilyName)
							{
								return f;
							}
						}
					}
					return null;
				}
			}


		

			/// <summary>
			/// Returns false after showing a message if the file is missing, unreadable or has a
			/// bad header; otherwise fills every table and returns true.
			/// </summary>
			public static bool Load(Document doc)
			{
				List<string> listPanel = new List<string>();
				List<string> listDevice = new List<string>();
				FilteredElementCollector illumFec = new FilteredElementCollector(doc);
				illumFec.OfClass(typeof(Family));
				// Electrical equipment families whose FAMILY_CONTENT_PART_TYPE parameter is 17
				// become panel candidates, and fire alarm device families become device
				// candidates; repeated names are kept once.
				foreach (Element e in illumFec.ToElements())
				{
					Family family = e as Family;
					if (family != null)
					{
						if (family.FamilyCategoryId.GetIntValue() == (int)BuiltInCategory.OST_ElectricalEquipment)
						{
							Parameter param = family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
							if (param != null)
							{
								if (param.AsInteger() == 17)
								{
									if (!listPanel.Contains(family.Name))
									{
										listPanel.Add(family.Name);
									}
								}
							}
						}
						else if (family.FamilyCategoryId.GetIntValue() == (int)BuiltInCategory.OST_FireAlarmDevices)
						{
							if (!listDevice.Contains(family.Name))
							{
								listDevice.Add(family.Name);
							}
						}
					}
				}
				// Natural ordering puts "P2" before "P10". This order is the order in which
				// families are appended to the model lists at the end.
				using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
				{
					listPanel.Sort(comparer);
					listDevice.Sort(comparer);
				}
				// Clearing runs before the file checks, so a failed load leaves these tables empty
				// and not holding the previous load.
				GroupList.Clear();
				GroupListPanel.Clear();
				GroupListDevice.Clear();
				GroupListResistor.Clear();
				OneLineList.Clear();
				OneLineListPanel.Clear();
				OneLineListDevice.Clear();
				OneLineListEndOfLine.Clear();
				ModelList.Clear();

				_typeList.Clear();
				
				if (!LoadGraphicsFile())
				{
					return false;
				}

				string path = System.IO.Path.Combine(UserOptions.CustomizationPath(), EquipmentFileName);
				StreamReader sr;
				try
				{
					sr = new StreamReader(path);
				}
				catch (Exception ex)
				{
					DMCommand.HandleExceptionMessage("Error loading riser diagram equipment information.\nCould not open file " + EquipmentFileName + ".", EquipmentFileName.ToUpper() ?? "", "LoadFamily:" + EquipmentFileName.ToUpper(), ex);
					return false;
				}
				string s = "";
				string[] parts = null;
				s = sr.ReadLine();
				if (s == null)
				{
					DMUtil.MessageBox("Error loading riser diagram equipment information.\nCould not read first line in file " + EquipmentFileName + ".");
					return false;
				}
				// Each line is split on tabs with quotes stripped from each field; the header's
				// first field must be *META.
				parts = s.Split('\t').Select(s1 => OneLineDiagram.RemoveQuotes(s1)).ToArray();
				if (parts.Count() < 1 || parts[0] != "*META")
				{
					DMUtil.MessageBox("Error loading riser diagram equipment information.\nCould not process first line in file " + EquipmentFileName + ".");
					return false;
				}
				s = sr.ReadLine();
				if (s == null)
				{
					DMUtil.MessageBox("Error loading riser diagram equipment information.\nCould not read second line in file " + EquipmentFileName + ".");
					return false;
				}
				parts = s.Split('\t').Select(s1 => OneLineDiagram.RemoveQuotes(s1)).ToArray();
				// The second line must have at least two fields, and the second must be exactly
				// "1".
				if (parts.Count() < 2 || parts[1] != "1")
				{
					DMUtil.MessageBox("Error loading riser diagram equipment information.\nCould not process second line in file " + EquipmentFileName + ".");
					return false;
				}
				s = sr.ReadLine();
				while (s != null)
				{
					// A blank line yields a single empty field, which matches no tag and is
					// skipped.
					parts = s.Split('\t').Select(s1 => OneLineDiagram.RemoveQuotes(s1)).ToArray();
					if (parts.Count() < 1)
					{
						s = sr.ReadLine();
						continue;
					}
					else if (parts[0] == "TYPE")
					{
						// A TYPE row holds tag, id, name and type; shorter rows are ignored. Each
						// group goes into GroupList and into the one typed list matching its Type.
						if (parts.Count() < 4)
						{
							s = sr.ReadLine();
							continue;
						}
						Group group = new Group();
						group.Id = DMUtil.atoi(parts[1]);
						group.Name = parts[2];
						group.Type = parts[3].ToEnum(Group.GroupType.ENDOFLINE);
						if (group.Type == Group.GroupType.PANEL)
						{
							GroupListPanel.Add(group);
						}
						else if (group.Type == Group.GroupType.ENDOFLINE)
						{
							GroupListResistor.Add(group);
						}
						else
						{
							GroupListDevice.Add(group);
						}
						
						GroupList.Add(group);
					}
					else if (parts[0] == "ONE-LINE")
					{
						if (parts.Count() < 4)
						{
							s = sr.ReadLine();
							continue;
						}
						OneLine ol = new OneLine();
						ol.Name = parts[1];
						ol.File = parts[2];
						ol.GroupId = DMUtil.atoi(parts[3]);
						List<OneLine> list = null;
						// The list found is the same instance held by the dictionary, so removing
						// and re-adding just stores it again; rows sharing a group id build up in
						// file order.
						if (OneLineList.TryGetValue(ol.GroupId, out list))
						{
							OneLineList.Remove(ol.GroupId);
						}
						else
						{
							list = new List<OneLine>();
						}
						list.Add(ol);
						OneLineList.Add(ol.GroupId, list);
						
						// Sorting into the panel, end-of-line or device list works only if the
						// group's TYPE row comes earlier in the file; otherwise the one-line goes
						// only into OneLineList. If ids repeat, the first group with that id
						// decides.
						Group group = GroupList.FirstOrDefault(x => x.Id == ol.GroupId);
						if (group != null)
						{
							if (group.Type == Group.GroupType.PANEL)
							{
								OneLineListPanel.Add(ol);
							}
							else if (group.Type == Group.GroupType.ENDOFLINE)
							{
								OneLineListEndOfLine.Add(ol);
							}
							else
							{
								OneLineListDevice.Add(ol);
							}
						}
					}
					else if (parts[0] == "MODEL")
					{
						// A MODEL row holds tag, family name and group id.
						if (parts.Count() < 3)
						{
							s = sr.ReadLine();
							continue;
						}
						Model model = new Model();
						model.FamilyName = parts[1];
						model.GroupId = DMUtil.atoi(parts[2]);
						List<Model> list = null;
						if (ModelList.TryGetValue(model.GroupId, out list))
						{
							ModelList.Remove(model.GroupId);
						}
						else
						{
							list = new List<Model>();
						}
						list.Add(model);
						ModelList.Add(model.GroupId, list);

						// Removing the name from both candidate lists keeps a family that the file
						// assigns to a group out of the automatic fill below.
						listPanel.Remove(model.FamilyName);
						listDevice.Remove(model.FamilyName);
					}
					s = sr.ReadLine();
				}
				sr.Close();


				// Example: the file puts FACP-A in panel group 1, and FACP-A and FACP-B are both
				// panel candidates. Group 1 ends with FACP-A then FACP-B, and panel group 2 gets
				// only FACP-B. Appended models keep GroupId -1. Groups with no MODEL rows still
				// get an entry.
				foreach (Group group in GroupList)
				{
					List<Model> list = null;
					if (ModelList.TryGetValue(group.Id, out list))
					{
						ModelList.Remove(group.Id);
					}
					else
					{
						list = new List<Model>();
					}

					// PANEL groups take the remaining panel families; DEVICE and ENDOFLINE groups
					// both take the remaining device families.
					if (group.Type == Group.GroupType.PANEL)
					{
						foreach (string name in listPanel)
						{
							list.Add(new Model(name));
						}
					}
					else
					{
						foreach (string name in listDevice)
						{
							list.Add(new Model(name));
						}
					}
					ModelList.Add(group.Id, list);

				}
				return true;
			}

			
		}
		#endregion


		#region Graphics API - Feeder

		public partial class FeederGraphics
		{
			/// <summary>
			/// All TYPE rows; SegmentGroupList below holds just those typed SEGMENT.
			/// </summary>
			public static ObservableCollection<Group> GroupList = new ObservableCollection<Group>();
			public static Dictionary<int, List<OneLine>> GraphicList = new Dictionary<int, List<OneLine>>();
			/// <summary>
			/// Same lists as GraphicList, except that each one starts with the shared None entry.
			/// </summary>
			public static Dictionary<int, List<OneLine>> GraphicListWithNone = new Dictionary<int, List<OneLine>>();
			public static ObservableCollection<Group> SegmentGroupList = new ObservableCollection<Group>();
			/// <summary>
			/// Graphics of segment groups, with at most one entry per File and per Name.
			/// </summary>
			public static ObservableCollection<OneLine> SegmentGraphicList = new ObservableCollection<OneLine>();
			private static Dictionary<string, List<string>> _typeList = new Dictionary<string, List<string>>();
			/// <summary>
			/// Name and file of the placeholder entry put at the front of each GraphicListWithNone
			/// list.
			/// </summary>
			public static string NoneName = "None";
			public static string NoneFile = "";
			public static string DefaultFeederSegmentName = "Default Feeder Segment";

			public partial class Group : IEquatable<Group>
			{
				/// <summary>
				/// As with the equipment Group, equality and hash code depend on Name alone.
				/// </summary>
				public int Id;
				public string Name;
				public GroupType Type;
				public override string ToString()
				{
					return Name;
				}

				public override bool Equals(object obj)
				{
					if (obj == null) return false;
					Group castObj = obj as Group;
					if (castObj == null)
						return false;
					return Equals(castObj);
				}

				public bool Equals(Group other)
				{
					if (other == null) return false;
					if (Name == other.Name) return true;
					return false;
				}

				public override int GetHashCode()
				{
					return Name.GetHashCode();
				}
			}

			/// <summary>
			/// This method and SegmentFamilyList_family return parallel lists: index i in both
			/// refers to the same SegmentGraphicList entry.
			/// </summary>
			public static List<string> SegmentFamilyList_label()
			{
				return new List<string>(SegmentGraphicList.Select(x => x.Name));
			}

			public static List<string> SegmentFamilyList_family()
			{
				return new List<string>(SegmentGraphicList.Select(x => x.File));
			}

			/// <summary>
			/// The first call for a graphic name loads its symbol names and caches a copy. Later
			/// calls return the cached list itself, so changes a caller makes to it show up in
			/// later results. Load empties the cache.
			/// </summary>
			public static List<string> TypeList(string sGraphic, Document doc)
			{
				List<string> list = null;
				if (_typeList.TryGetValue(sGraphic, out list))
				{
					return list;
				}

				ObservableCollection<string> namelist = LoadFamilySymbolList(sGraphic, doc);
				_typeList.Add(sGraphic, new List<string>(namelist));
				return new List<string>(namelist);
			}

			/// <summary>
			/// If the feeder file is missing, a dialog result of 1 runs the user options command
			/// and checks again, repeating until the file exists or another result returns false.
			/// </summary>
			private static bool LoadGraphicsFile()
			{
				string path = System.IO.Path.Combine(UserOptions.CustomizationPath(), FeedersFileName);
				string msg = $"Error loading {ViewLabelName} diagram feeder information. Could not find file {FeedersFileName}.\n\nRun the User Options command to confirm your customization folder path is correct and that the file exists in that folder.";

				if (!File.Exists(path))
				{
					int iResult = DMUtil.DoTaskDialog("Error Loading " + ViewLabelNameTitle + " Diagram Feeders", msg, @"Run User Options", @"Ignore", 1, true);
					if (iResult == 1)
					{
						RunUserOptionsImpl();
						return LoadGraphicsFile();
					}
					else
					{
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Returns false with a message on a missing, unreadable or malformed file; otherwise
			/// rebuilds every feeder table and returns true.
			/// </summary>
			public static bool Load(Document doc)
			{
				// Cleared before any check, so a failed load leaves the tables empty.
				GroupList.Clear();
				GraphicList.Clear();
				GraphicListWithNone.Clear();
				SegmentGroupList.Clear();
				SegmentGraphicList.Clear();

				_typeList.Clear();

				// One shared instance is placed at the head of every GraphicListWithNone list.
				OneLine olNone = new OneLine();
				olNone.Name = NoneName;
				olNone.File = NoneFile;

				if (!LoadGraphicsFile())
				{
					return false;
				}

				string path = System.IO.Path.Combine(UserOptions.CustomizationPath(), FeedersFileName);
				StreamReader sr;
				try
				{
					sr = new StreamReader(path);
				}
				catch (Exception ex)
				{
					DMCommand.HandleExceptionMessage("Error loading fire riser feeder information.\nCould not open file " + FeedersFileName + ".", "Load " + FeedersFileName.ToUpper(), "LoadFamily:" + FeedersFileName.ToUpper(), ex);
					return false;
				}
				string s = "";
				string[] parts = null;
				s = sr.ReadLine();
				if (s == null)
				{
					DMUtil.MessageBox("Error loading fire riser feeder information.\nCould not read first line in file " + FeedersFileName + ".");
					return false;
				}
				parts = s.Split('\t').Select(s1 => OneLineDiagram.RemoveQuotes(s1)).ToArray();
				if (parts.Count() < 1 || parts[0] != "*META")
				{
					DMUtil.MessageBox("Error loading fire riser feeder information.\nCould not process first line in file " + FeedersFileName + ".");
					return false;
				}
				s = sr.ReadLine();
				if (s == null)
				{
					DMUtil.MessageBox("Error loading fire riser feeder information.\nCould not read second line in file " + FeedersFileName + ".");
					return false;
				}
				parts = s.Split('\t').Select(s1 => OneLineDiagram.RemoveQuotes(s1)).ToArray();
				if (parts.Count() < 2 || parts[1] != "1")
				{
					DMUtil.MessageBox("Error loading fire riser feeder information.\nCould not process second line in file " + FeedersFileName + ".");
					return false;
				}


				// Maps TYPE ids to groups so GRAPHIC rows can find their group's type; a repeated
				// TYPE id makes Add throw ArgumentException, which Load does not catch.
				Dictionary<int, Group> groupFamIdDict = new Dictionary<int, Group>();

				s = sr.ReadLine();
				while (s != null)
				{
					parts = s.Split('\t').Select(s1 => OneLineDiagram.RemoveQuotes(s1)).ToArray();
					if (parts.Count() < 1)
					{
						s = sr.ReadLine();
						continue;
					}
					else if (parts[0] == "TYPE")
					{
						if (parts.Count() < 4)
						{
							s = sr.ReadLine();
							continue;
						}
						Group group = new Group();
						group.Id = DMUtil.atoi(parts[1]);
						group.Name = parts[2];
						// Only the exact text "SEGMENT" makes a segment group; any other type text
						// gives OTHER.
						if (parts[3] == "SEGMENT")
						{
							group.Type = Group.GroupType.SEGMENT;
							SegmentGroupList.Add(group);
						}
						else
						{
							group.Type = Group.GroupType.OTHER;
						}
						
						GroupList.Add(group);
						groupFamIdDict.Add(group.Id, group);
					}
					else if (parts[0] == "GRAPHIC")
					{
						if (parts.Count() < 4)
						{
							s = sr.ReadLine();
							continue;
						}
						OneLine ol = new OneLine();
						ol.Name = parts[1];
						ol.File = parts[2];
						ol.GroupId = DMUtil.atoi(parts[3]);

						List<OneLine> list = null;
						if (GraphicList.TryGetValue(ol.GroupId, out list))
						{
							GraphicList.Remove(ol.GroupId);
						}
						else
						{
							list = new List<OneLine>();
						}
						list.Add(ol);
						GraphicList.Add(ol.GroupId, list);

						// The None entry is added only when a list is first created. Example:
						// GRAPHIC rows A then B for group 3 give GraphicList[3] = A, B and
						// GraphicListWithNone[3] = None, A, B.
						List<OneLine> list2 = null;
						if (GraphicListWithNone.TryGetValue(ol.GroupId, out list2))
						{
							GraphicListWithNone.Remove(ol.GroupId);
						}
						else
						{
							list2 = new List<OneLine>();
							list2.Add(olNone);
						}
						list2.Add(ol);
						GraphicListWithNone.Add(ol.GroupId, list2);

						Group group;
						// A graphic counts as a segment only if its group's TYPE row came earlier.
						// It is skipped when an existing segment entry shares its File or its
						// Name.
						if (groupFamIdDict.TryGetValue(ol.GroupId, out group))
						{
							if (group.Type == Group.GroupType.SEGMENT)
							{
								if (!SegmentGraphicList.Any(x => x.File == ol.File || x.Name == ol.Name))
								{
									SegmentGraphicList.Add(ol);
								}
							}
						}
					}
					s = sr.ReadLine();
				}
				sr.Close();

				return true;
			}
		}
		#endregion

		#endregion
	}
}
