/*
 * Hosts a dialog for choosing a replacement graphic family and type for a placed element, together
 * with the models that supply its choices. The window takes a view model whose Model is an
 * IChangeFamilyModel, restores and saves its layout under the model's placement key, and defers
 * graphic selections and the loaded event on the dispatcher before passing them to that model.
 * ChangeFamilyMatch finds the graphic matching an existing instance, first by the graphic file and
 * group stored on it, then by its family name. EquipmentChangeFamilyModel fills the groups and
 * graphics from the equipment graphics lists and, through SetFamily, preselects the graphic and
 * type for a given instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.UIForm
{
  public partial class OLD_ChangeFamily : Window
  {

		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		public OLD_ChangeFamily(ChangeFamilyViewModel vm)
    {
      InitializeComponent();

			DataContext = vm;
			vm.GraphicSelected += Vm_GraphicSelected;
			// A close action already set on the view model is kept; otherwise a close request from
			// the view model behaves like OK.
			if (vm.CloseAction == null) vm.CloseAction = () => Button_OK_Click();

			WPFUtil.SetRevitAsOwner(this);
		}

		private void Vm_GraphicSelected(GraphicChoiceVM graphic)
		{
			// Release any mouse capture so the first click on the
			// dialog after the canvas PreviewMouseDown is honored.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				System.Windows.Input.Mouse.Capture(null);
				(DataContext as ChangeFamilyViewModel)?.Model.OnGraphicSelected(graphic);
				// Brings the dialog back to the foreground once the model has handled the
				// selection.
				Activate();
			}), System.Windows.Threading.DispatcherPriority.Background);
		}
		#endregion Constructor

		/// <summary>
		/// Falls back to an empty key when the data context is not a ChangeFamilyViewModel.
		/// </summary>
		string PlacementName => (DataContext as ChangeFamilyViewModel)?.Model.PlacementKey ?? "";

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // The window and the graphics grid are saved under the same key but restored at different
      // times: the grid in Loaded and the window in SourceInitialized.
      WPFUtil.SavePlacement(this, PlacementName);
      WPFUtil.SavePlacement(GraphicsGrid, PlacementName);
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			WPFUtil.LoadPlacement(GraphicsGrid, PlacementName);
			if (DataContext is ChangeFamilyViewModel vm)
			{
				// Run after the dialog's layout is final.
				Dispatcher.BeginInvoke(new Action(() => vm.Model.OnLoaded()),
					System.Windows.Threading.DispatcherPriority.ApplicationIdle);
			}
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			WPFUtil.LoadPlacement(this, PlacementName, true);
			// Window placement is restored before the window is shown, and then the equipment type
			// box takes focus.
			EquipmentType.Focus();
		}

		private void Button_OK_Click()
    {
			// Marks the result as accepted for the caller before the window closes.
			DialogResult = true;
			Close();
    }

    private void Button_Cancel_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }

  }
  public sealed class GraphicGroupVM // an equipment type or riser group
  {
    public int Id;
    public string Name;
    public override string ToString() => Name;

    // Value-based equality so that a lookup of the selected item in a newly
    // built collection matches the equal instance there.
    public override bool Equals(object obj) => obj is GraphicGroupVM o && o.Id == Id;
    /// <summary>
    /// The hash matches Equals, which compares only Id.
    /// </summary>
    public override int GetHashCode() => Id;
  }

  public sealed class GraphicChoiceVM // one graphic tile
  {
    public string Name;
    public string File;
    public int GroupId;
    public override string ToString() => Name;
    /// <summary>
    /// Two tiles are equal when both group and name match; File is not compared.
    /// </summary>
    public override bool Equals(object obj) =>
      obj is GraphicChoiceVM o && o.GroupId == GroupId && o.Name == Name;
    public override int GetHashCode() => (GroupId, Name).GetHashCode();
  }

  public static class ChangeFamilyMatch
  {
    /// <summary>
    /// Tries three lookups in order and returns the first hit: the graphic file stored on the
    /// instance within its stored group, then the same file anywhere in scanCandidates, then a
    /// candidate whose File equals the instance's family name. A null instance gives null, and so
    /// does a miss on every lookup.
    /// </summary>
    public static GraphicChoiceVM Match(
      FamilyInstance fi,
      Func<int, IReadOnlyList<GraphicChoiceVM>> graphicsForGroupId,
      IReadOnlyList<GraphicChoiceVM> scanCandidates)
    {
      if (fi is null) return null;
      string family = fi.Symbol.FamilyName;
      var info = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
      if (info.TryGetString("Graphic_File", out var file))
      {
        if (info.TryGetInt("Graphic_GroupId", out var groupId))
        {
          // A null list from graphicsForGroupId counts as a miss, and the search moves on.
          var inGroup = graphicsForGroupId(groupId)?.FirstOrDefault(o => o.File == file);
          if (inGroup is not null) return inGroup;
        }
        var any = scanCandidates.FirstOrDefault(o => o.File == file);
        if (any is not null) return any;
      }
      // Used when no file is stored on the instance or when the stored file matches no candidate.
      return scanCandidates.FirstOrDefault(o => o.File == family);
    }
  }

  public abstract class ChangeFamilyModelBase : IChangeFamilyModel
  {
    /// <summary>
    /// Document used for the symbol lists and for the default type lookup.
    /// </summary>
    protected readonly Document doc;
    public abstract string Title { get; }
    public abstract string GroupLabel { get; }
    public abstract string GraphicLabel { get; }
    public abstract string TypeLabel { get; }
    public string CurrentFamily { get; protected set; } = "";
    public string CurrentType { get; protected set; } = "";
    public bool ShowCurrentFamilyType { get; protected set; } = false;
    public abstract string PlacementKey { get; }
    public abstract bool Load();
    public abstract IReadOnlyList<GraphicGroupVM> Groups { get; }
    public abstract IReadOnlyList<GraphicChoiceVM> GraphicsFor(GraphicGroupVM group);

    /// <summary>
    /// The open symbols available for the given graphic's FamilySymbol type.
    /// Returns null for a null graphic.
    /// </summary>
    public virtual IReadOnlyList<string> TypesFor(GraphicChoiceVM graphic)
    {
      if (graphic is null)
      {
        return null;
      }
      return OneLineDiagram.LoadFamilySymbolList(graphic.File, doc);
    }

    public string SelectedType { get; set; } = "";
    /// <summary>
    /// Seeds the shared type combo when a graphic is selected: the family's default
    /// type. Falls back to the first open symbol when the default is missing, and
    /// to the type already selected when there are no open symbols.
    /// </summary>
    public virtual string DefaultTypeFor(GraphicChoiceVM graphic)
    {
      var types = TypesFor(graphic);
      if (types is null || types.Count == 0)
      {
        return SelectedType;
      }
      var remembered = OneLineDiagram.GetDefaultTypeFromFamily(graphic.File, doc);
      // The family's default type wins if it is among the open symbols; otherwise the first symbol
      // is used, so with symbols "A" and "B" and a missing default the result is "A".
      return types.Contains(remembered) ? remembered : types[0];
    }
    public virtual void OnLoaded() { }
    public virtual void OnGraphicSelected(GraphicChoiceVM graphic) { }

    protected ChangeFamilyModelBase(Document document) { doc = document; }
    public GraphicChoiceVM SelectedGraphic { get; set; }

    /// <summary>
    /// Leaves SelectedGraphic and SelectedType unchanged when no match is found; on a match, the
    /// type becomes the instance's current type name.
    /// </summary>
    protected void ApplyMatch(
      FamilyInstance fi,
      Func<int, IReadOnlyList<GraphicChoiceVM>> graphicsForGroupId,
      IReadOnlyList<GraphicChoiceVM> scanCandidates)
    {
      var match = ChangeFamilyMatch.Match(fi, graphicsForGroupId, scanCandidates);
      if (match is not null)
      {
        SelectedGraphic = match;
        SelectedType = fi.Symbol.Name;
      }
    }

    /// <summary>
    /// Picks the first candidate with the given file and returns whether one was found; the type is
    /// set only on success.
    /// </summary>
    protected bool SelectByFile(string file, string type,
      IReadOnlyList<GraphicChoiceVM> scanCandidates)
    {
      var match = scanCandidates.FirstOrDefault(o => o.File == file);
      if (match is not null)
      {
        SelectedGraphic = match;
        SelectedType = type;
        return true;
      }
      return false;
    }
  }

  public sealed class EquipmentChangeFamilyModel : ChangeFamilyModelBase
  {
    /// <summary>
    /// Chooses the label wording: Elec gives single-line diagram labels, and any other product
    /// gives riser labels.
    /// </summary>
    private readonly DMProduct _dmType;

    /// <summary>
    /// Set by SetFamily; decides whether Groups lists the panel groups or the device groups.
    /// </summary>
    private OneLineDiagram.EquipmentGraphics.Group.GroupType _groupType;

    public EquipmentChangeFamilyModel(Document document, DMProduct dmType = DMProduct.Elec)
      : base(document)
    {
      _dmType = dmType;
    }

    public override string Title => "Modify Graphic";
    public override string GroupLabel => _dmType == DMProduct.Elec ? "Equipment Type:" : "Riser Group:";
    public override string GraphicLabel => _dmType == DMProduct.Elec ? "Single-Line Diagram Graphic" : "Riser Diagram Graphic";
    public override string TypeLabel => _dmType == DMProduct.Elec ? "Single-Line Diagram Type" : "Riser Diagram Type";
    public override string PlacementKey => "Equipment";

    public override bool Load() => OneLineDiagram.EquipmentGraphics.Load(doc);

    public override IReadOnlyList<GraphicGroupVM> Groups {
      get
      {
        var source = (_groupType == OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL)
          ? OneLineDiagram.EquipmentGraphics.GroupListPanel
          : OneLineDiagram.EquipmentGraphics.GroupListDevice;
        // Builds new GraphicGroupVM objects on every read; Id-based equality lets a previously
        // selected group match these copies.
        return source.Select(ToGroup).ToList();
      }
    }

    public override IReadOnlyList<GraphicChoiceVM> GraphicsFor(GraphicGroupVM group)
    {
      // A null group, or an id not in OneLineList, gives an empty list.
      if (group is not null && OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out var list))
        return list.Select(ToChoice).ToList();
      return Array.Empty<GraphicChoiceVM>();
    }

    public override void OnLoaded()
    {
      // Runs once the dialog's layout is final and checks the family of the preselected graphic.
      if (SelectedGraphic is not null)
      {
        OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, SelectedGraphic.File,
          OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
      }
    }

    public override void OnGraphicSelected(GraphicChoiceVM graphic)
    {
      if (graphic is not null)
      {
        OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, graphic.File,
          OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
      }
    }

    public void SetFamily(FamilyInstance fi)
    {
      // Reset to panel groups even when fi is null, so a null instance leaves the panel list in
      // place and nothing preselected.
      _groupType = OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL;
      if (fi is null) return;

      // The current family and type come from the model element related to the one-line instance;
      // when there is none, they are cleared and hidden.
      var modelFi = OneLineDiagram.DeviceModelFromOneLine(fi);
      if (modelFi is not null)
      {
        CurrentFamily = modelFi.Symbol.Family.Name;
        CurrentType = modelFi.Symbol.Name;
        ShowCurrentFamilyType = true;
      }
      else
      {
        CurrentFamily = "";
        CurrentType = "";
        ShowCurrentFamilyType = false;
      }

      var fc = new FamilyClassifier(modelFi);
      // Fire devices switch Groups to the device list.
      if (fc.IsFireDevice) _groupType = OneLineDiagram.EquipmentGraphics.Group.GroupType.DEVICE;

      // Force a (re)load of the equipment graphics.
      OneLineDiagram.EquipmentGraphics.Load(fi.Document);

      // Matching runs after the reload, so the lookups see the fresh lists.
      ApplyMatch(fi, GraphicsForGroupId, ScanCandidates());
    }

    /// <summary>
    /// Looks in OneLineList for any group id, while ScanCandidates covers only the groups that
    /// Groups currently lists.
    /// </summary>
    private IReadOnlyList<GraphicChoiceVM> GraphicsForGroupId(int groupId)
    {
      if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(groupId, out var list))
        return list.Select(ToChoice).ToList();
      return Array.Empty<GraphicChoiceVM>();
    }

    private IReadOnlyList<GraphicChoiceVM> ScanCandidates() =>
      Groups.SelectMany(GraphicsFor).ToList();

    private static GraphicGroupVM ToGroup(OneLineDiagram.EquipmentGraphics.Group g) => new GraphicGroupVM { Id = g.Id, Name = g.Name };
    private static GraphicChoiceVM ToChoice(OneLineDiagram.EquipmentGraphics.OneLine o) => new GraphicChoiceVM { Name = o.Name, File = o.File, GroupId = o.GroupId };
  }
}
