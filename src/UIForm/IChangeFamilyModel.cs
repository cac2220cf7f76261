using System.Collections.Generic;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// What the Change Family dialog reads and sets on its model (ChangeFamilyModelBase and its
    /// equipment, feeder and segment models).
    /// </summary>
    public interface IChangeFamilyModel
    {
        string Title { get; }
        string GroupLabel { get; }
        string GraphicLabel { get; }
        string TypeLabel { get; }
        string CurrentFamily { get; }
        string CurrentType { get; }
        bool ShowCurrentFamilyType { get; }
        string PlacementKey { get; }
        IReadOnlyList<GraphicGroupVM> Groups { get; }
        IReadOnlyList<GraphicChoiceVM> GraphicsFor(GraphicGroupVM group);
        IReadOnlyList<string> TypesFor(GraphicChoiceVM graphic);
        string DefaultTypeFor(GraphicChoiceVM graphic);
        GraphicChoiceVM SelectedGraphic { get; set; }
        string SelectedType { get; set; }
        void OnLoaded();
        void OnGraphicSelected(GraphicChoiceVM graphic);
    }
}
