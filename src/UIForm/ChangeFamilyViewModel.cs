using System;
using System.Collections.Generic;
using System.Windows.Input;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Backing for the Change Family dialog. It talks only to IChangeFamilyModel:
    /// the dialog binds the group/graphic/type combos, shows the current
    /// family/type, and closes on Okay.
    /// </summary>
    public sealed class ChangeFamilyViewModel : ViewModelBase
    {
        private readonly IChangeFamilyModel _model;

        // Graphics are cached per selected group and types per selected graphic;
        // each cache is reset when its selection changes.
        private IReadOnlyList<GraphicChoiceVM> _graphicsCache;
        private IReadOnlyList<string> _typesCache;

        public IChangeFamilyModel Model { get { return _model; } }
        public Action CloseAction { get; set; }
        public ICommand OkayButton { get; set; }

        private string _initialFile;
        private bool _initialized;
        /// <summary>Raised only on an explicit choice, never during construction.</summary>
        public event Action<GraphicChoiceVM> GraphicSelected;

        public ChangeFamilyViewModel(IChangeFamilyModel model)
        {
            // The model must be set before SelectInitial, which reads groups and the seeded
            // graphic through it.
            _model = model;
            OkayButton = new RelayCommand(SaveAndClose);
            // Runs while _initialized is still false, so the selection chain it triggers never
            // raises GraphicSelected.
            SelectInitial();
            _initialized = true;
        }

        private void SaveAndClose(object obj)
        {
            if (CloseAction != null) CloseAction();
        }

        // Header labels are supplied by the model.
        public string Title { get { return _model.Title; } }
        public string GroupLabel { get { return _model.GroupLabel; } }
        public string GraphicLabel { get { return _model.GraphicLabel; } }
        public string TypeLabel { get { return _model.TypeLabel; } }

        // Current family/type are read from the selected instance when present.
        public bool ShowCurrentFamilyType { get { return _model.ShowCurrentFamilyType; } }
        public string CurrentFamily { get { return _model.CurrentFamily; } }
        public string CurrentType { get { return _model.CurrentType; } }

        public IReadOnlyList<GraphicGroupVM> Groups { get { return _model.Groups; } }

        private GraphicGroupVM _activeGroup;
        public GraphicGroupVM ActiveGroup
        {
            get { return _activeGroup; }
            set
            {
                // Equality short-circuits so reassigning the same group keeps the current graphic
                // and type.
                if (Equals(_activeGroup, value)) return;
                _activeGroup = value;
                // Cleared before the notifications so bindings re-query OneLineGraphics for the
                // new group.
                _graphicsCache = null;
                RaisePropertyChanged("ActiveGroup");
                RaisePropertyChanged("OneLineGraphics");
                // Changing group always reselects a graphic, which in turn reselects a type.
                ActiveOneLineGraphic = DefaultGraphic();
            }
        }

        public IReadOnlyList<GraphicChoiceVM> OneLineGraphics
        {
            // Cached until ActiveGroup changes; with no group the list is empty rather than null.
            get { return _graphicsCache ?? (_graphicsCache = _activeGroup != null ? _model.GraphicsFor(_activeGroup) : new GraphicChoiceVM[0]); }
        }

        private GraphicChoiceVM _activeGraphic;
        public GraphicChoiceVM ActiveOneLineGraphic
        {
            get { return _activeGraphic; }
            set
            {
                if (Equals(_activeGraphic, value)) return;
                _activeGraphic = value;
                // The model is updated before the type is defaulted, since DefaultType reads the
                // model's selection.
                _model.SelectedGraphic = value;
                _typesCache = null;
                RaisePropertyChanged("ActiveOneLineGraphic");
                RaisePropertyChanged("OneLineTypes");
                ActiveOneLineType = DefaultType();
                // Copying the handler to a local avoids a race if a subscriber detaches between
                // the check and the call.
                if (_initialized && value != null) { var s = GraphicSelected; if (s != null) s(value); }
            }
        }

        public IReadOnlyList<string> OneLineTypes
        {
            get
            {
                // Null, not empty, when no graphic is chosen; DefaultType treats both the same.
                return _typesCache ?? (_typesCache = _activeGraphic != null
                    ? _model.TypesFor(_activeGraphic)
                    : null);
            }
        }

        public string ActiveOneLineType
        {
            get { return _model.SelectedType; }
            set
            {
                // Null is ignored so a combo clearing its selection while its list reloads does
                // not wipe the chosen type.
                if (value == null || value == _model.SelectedType) return;
                _model.SelectedType = value;
                RaisePropertyChanged("ActiveOneLineType");
            }
        }

        public bool HasGraphicChanged
        {
            // Null and empty file names both count as "", so a missing graphic equals an empty
            // starting file.
            get { return (_model.SelectedGraphic == null ? "" : _model.SelectedGraphic.File ?? "")
                      != (_initialFile ?? ""); }
        }

        /// <summary>Choose the group of the graphic the model already holds,
        /// falling back to the first group, and record the starting file.</summary>
        private void SelectInitial()
        {
            var groups = Groups;
            GraphicChoiceVM seeded = _model.SelectedGraphic;

            GraphicGroupVM group = null;
            if (seeded != null)
            {
                group = System.Linq.Enumerable.FirstOrDefault(groups, g => g.Id == seeded.GroupId);
            }
            // Falls back to the first group when nothing is seeded or the seeded group is absent;
            // null if there are no groups.
            ActiveGroup = group ?? System.Linq.Enumerable.FirstOrDefault(groups);

            // The baseline HasGraphicChanged compares against.
            _initialFile = seeded == null ? "" : seeded.File ?? "";
        }

        /// <summary>Of the selected group's graphics, the one the model already
        /// holds, falling back to the first.</summary>
        private GraphicChoiceVM DefaultGraphic()
        {
            var graphics = OneLineGraphics;
            GraphicChoiceVM seeded = _model.SelectedGraphic;
            // Contains uses the choice's equality, so the seeded graphic is kept only if the
            // group's list holds a match.
            if (seeded != null && System.Linq.Enumerable.Contains(graphics, seeded))
                return seeded;
            return System.Linq.Enumerable.FirstOrDefault(graphics);
        }

        /// <summary>The type the model already holds when the graphic offers it,
        /// else the graphic's default.</summary>
        private string DefaultType()
        {
            var types = OneLineTypes;
            // With no types to offer, the existing type is kept unchanged.
            if (types == null || types.Count == 0) return _model.SelectedType;

            if (!string.IsNullOrEmpty(_model.SelectedType) && System.Linq.Enumerable.Contains(types, _model.SelectedType))
                return _model.SelectedType;

            return _model.DefaultTypeFor(_activeGraphic);
        }
    }
}
