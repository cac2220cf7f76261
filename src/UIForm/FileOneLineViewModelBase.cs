using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using ZallaNix.Customization;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// A group row of a riser graphics file: "TYPE id name type".
    /// </summary>
    public class FileOneLineGroupRow : ViewModelBase
    {
        private string _name;
        private string _type;
        internal Action Changed;

        public int Id { get; set; }
        public string Name
        {
            get => _name;
            set { _name = value; RaisePropertyChanged(nameof(Name)); Changed?.Invoke(); }
        }
        public string Type
        {
            get => _type;
            set { _type = value; RaisePropertyChanged(nameof(Type)); Changed?.Invoke(); }
        }
    }

    /// <summary>
    /// A graphic row of a riser graphics file: "keyword name file groupId".
    /// </summary>
    public class FileOneLineGraphicRow : ViewModelBase
    {
        private string _name;
        private string _file;
        internal Action Changed;

        public int GroupId { get; set; }
        public string Name
        {
            get => _name;
            set { _name = value; RaisePropertyChanged(nameof(Name)); Changed?.Invoke(); }
        }
        public string File
        {
            get => _file;
            set { _file = value; RaisePropertyChanged(nameof(File)); Changed?.Invoke(); }
        }
    }

    /// <summary>
    /// Edits the groups and graphics of one tab-separated riser graphics file in the customization
    /// folder. Lines other than group and graphic rows (the header and the model rows) are written
    /// back as they were read; the groups follow them, then the graphics, so every graphic comes
    /// after its group as the loader wants. Save writes the file and reloads the lists the riser
    /// commands use.
    /// </summary>
    public abstract class FileOneLineViewModelBase : ViewModelBase
    {
        private readonly string _graphicKeyword;
        private readonly List<string> _otherLines = new List<string>();
        private readonly List<FileOneLineGraphicRow> _allGraphics = new List<FileOneLineGraphicRow>();
        private FileOneLineGroupRow _selectedGroup;
        private bool _hasChanges;

        protected FileOneLineViewModelBase(Document doc, string fileName, string graphicKeyword)
        {
            Doc = doc;
            _graphicKeyword = graphicKeyword;
            FilePath = Path.Combine(UserOptions.CustomizationPath(), fileName);
            NewGroup_Click = new RelayCommand(o => NewGroup());
            DeleteGroup_Click = new RelayCommand(o => DeleteGroup());
            NewGraphic_Click = new RelayCommand(o => NewGraphic());
            DeleteGraphic_Click = new RelayCommand(o => DeleteGraphic());
            Save_Click = new RelayCommand(o => Save());
            Read();
            SelectedGroup = Groups.FirstOrDefault();
            // Selecting the first group does not touch HasChanges; this sets the starting state
            // and raises its change.
            HasChanges = false;
        }

        public Document Doc { get; }
        public string FilePath { get; }
        public event Action RequestFocusOnGroupGrid;
        public event Action RequestFocusOnGraphicGrid;

        /// <summary>The values of a group's type column.</summary>
        public abstract List<string> GroupTypes { get; }

        /// <summary>Reloads the riser graphics lists from the saved file.</summary>
        protected abstract bool Reload();

        public ObservableCollection<FileOneLineGroupRow> Groups { get; } = new ObservableCollection<FileOneLineGroupRow>();
        public ObservableCollection<FileOneLineGraphicRow> Graphics { get; } = new ObservableCollection<FileOneLineGraphicRow>();
        public FileOneLineGraphicRow SelectedGraphic { get; set; }

        public FileOneLineGroupRow SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                _selectedGroup = value;
                // Graphics shows only the selected group's rows; _allGraphics holds every row and
                // is what Save writes.
                Graphics.Clear();
                if (value != null)
                {
                    foreach (var g in _allGraphics.Where(x => x.GroupId == value.Id)) Graphics.Add(g);
                }
                RaisePropertyChanged(nameof(SelectedGroup));
            }
        }

        public bool HasChanges
        {
            get => _hasChanges;
            private set { _hasChanges = value; RaisePropertyChanged(nameof(HasChanges)); }
        }

        public ICommand NewGroup_Click { get; }
        public ICommand DeleteGroup_Click { get; }
        public ICommand NewGraphic_Click { get; }
        public ICommand DeleteGraphic_Click { get; }
        public ICommand Save_Click { get; }

        private void Read()
        {
            if (!System.IO.File.Exists(FilePath)) return;
            foreach (string line in System.IO.File.ReadAllLines(FilePath))
            {
                // Every field loses its quotes. Lines with under four fields or another keyword go
                // to _otherLines and are written back unchanged.
                string[] parts = line.Split('\t').Select(OneLineDiagram.RemoveQuotes).ToArray();
                if (parts[0] == "TYPE" && parts.Length >= 4)
                {
                    // Watch runs after the initializer, so filling the row from the file does not
                    // set HasChanges.
                    Groups.Add(Watch(new FileOneLineGroupRow { Id = DMUtil.atoi(parts[1]), Name = parts[2], Type = parts[3] }));
                }
                else if (parts[0] == _graphicKeyword && parts.Length >= 4)
                {
                    _allGraphics.Add(Watch(new FileOneLineGraphicRow { Name = parts[1], File = parts[2], GroupId = DMUtil.atoi(parts[3]) }));
                }
                else
                {
                    _otherLines.Add(line);
                }
            }
        }

        private FileOneLineGroupRow Watch(FileOneLineGroupRow row) { row.Changed = () => HasChanges = true; return row; }
        private FileOneLineGraphicRow Watch(FileOneLineGraphicRow row) { row.Changed = () => HasChanges = true; return row; }

        public void NewGroup()
        {
            // One above the highest id, 1 when there are none; ids 1 and 3 give 4.
            int id = Groups.Count == 0 ? 1 : Groups.Max(x => x.Id) + 1;
            // GroupTypes must have at least one entry.
            var row = Watch(new FileOneLineGroupRow { Id = id, Name = "New Group", Type = GroupTypes[0] });
            Groups.Add(row);
            SelectedGroup = row;
            HasChanges = true;
            RequestFocusOnGroupGrid?.Invoke();
        }

        /// <summary>
        /// The group's graphics go with it.
        /// </summary>
        public void DeleteGroup()
        {
            if (SelectedGroup == null) return;
            // The graphics go from _allGraphics here; Graphics is rebuilt by the SelectedGroup
            // setter below.
            _allGraphics.RemoveAll(x => x.GroupId == SelectedGroup.Id);
            Groups.Remove(SelectedGroup);
            SelectedGroup = Groups.FirstOrDefault();
            HasChanges = true;
            RequestFocusOnGroupGrid?.Invoke();
        }

        public void NewGraphic()
        {
            if (SelectedGroup == null) return;
            var row = Watch(new FileOneLineGraphicRow { Name = "New Graphic", File = "", GroupId = SelectedGroup.Id });
            _allGraphics.Add(row);
            Graphics.Add(row);
            SelectedGraphic = row;
            RaisePropertyChanged(nameof(SelectedGraphic));
            HasChanges = true;
            RequestFocusOnGraphicGrid?.Invoke();
        }

        public void DeleteGraphic()
        {
            if (SelectedGraphic == null) return;
            // Removed from both lists, since Graphics is only a filtered view of _allGraphics.
            _allGraphics.Remove(SelectedGraphic);
            Graphics.Remove(SelectedGraphic);
            SelectedGraphic = null;
            RaisePropertyChanged(nameof(SelectedGraphic));
            HasChanges = true;
            RequestFocusOnGraphicGrid?.Invoke();
        }

        /// <summary>
        /// False when the file cannot be written; the changes stay in the dialog.
        /// </summary>
        public bool Save()
        {
            // Order is kept lines first, then all groups, then graphics group by group, so each
            // graphic follows its group. A graphic whose group id matches no group is not written.
            var lines = new List<string>(_otherLines);
            lines.AddRange(Groups.Select(g => string.Join("\t", "TYPE", g.Id.ToString(), g.Name, g.Type)));
            foreach (var g in Groups)
            {
                // A null file name is written as an empty field.
                lines.AddRange(_allGraphics.Where(x => x.GroupId == g.Id).Select(x => string.Join("\t", _graphicKeyword, x.Name, x.File ?? "", x.GroupId.ToString())));
            }
            try
            {
                System.IO.File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                DMUtil.MessageBox("Could not save " + Path.GetFileName(FilePath) + ".\n\n" + e.Message);
                return false;
            }
            // Reload runs only after a successful write, so the riser lists read the file just
            // saved.
            HasChanges = false;
            Reload();
            return true;
        }
    }
}
