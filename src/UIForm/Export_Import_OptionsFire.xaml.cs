/*
 * Runs the customization import/export dialog. The window binds to a view model that wraps an
 * Export_Import_OptionsModel, so every checkbox and the file path read and write that model
 * directly. Picking a file through the browse command sets File_Location, which rereads the file
 * on import to learn which sections it contains, then raises change notices so the checkboxes
 * re-query both their checked and enabled state. OK sets the dialog result to true and stores the
 * chosen path in the project, while Cancel only sets it to false. Window placement is restored
 * before the window appears and saved when it closes.
 */
using Autodesk.Revit.UI;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;


namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for Export_Import_OptionsFire.xaml
    /// </summary>
    public partial class Export_Import_Options : Window
    {
        public Export_Import_Options(Export_Import_OptionsModel m)
        {
            InitializeComponent();                                          // Initialize the hosting form

            Export_Import_OptionsViewModel vm = new Export_Import_OptionsViewModel(m);          // Create the view model object
            DataContext = vm;                                               // Wire the view in the hosting form

            WPFUtil.SetRevitAsOwner(this);                             // Attach the hosting form to the parent (WPF to Windows Forms)
        }



        //=========================================================================================
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Saves under the same empty key that Window_SourceInitialized loads, so the size and
            // position carry over between sessions.
            WPFUtil.SavePlacement(this, "");
        }

        
        //=========================================================================================
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized fires before the window is first shown, so the restored placement
            // applies without a visible jump.
            WPFUtil.LoadPlacement(this, "", true);
        }
    }



    //=========================================================================================
    public class Export_Import_OptionsViewModel : ViewModelBase
    {
        /// <summary>
        /// The title is chosen once here from the model's mode and is never raised as changed
        /// afterwards.
        /// </summary>
        public Export_Import_OptionsViewModel(Export_Import_OptionsModel _model)
        {
            Model = _model;
            BrowseFile_Location_Click = new RelayCommand(BrowseFile_Location);
            ClearAll_Click = new RelayCommand(ClearAll_Toggles);
            CheckAll_Click = new RelayCommand(CheckAll_Toggles);
            if (Model.IsImport)
            {
                DialogTitle = "Import Customization";
            }
            else
            {
                DialogTitle = "Export Customization";
            }
        }



        //=========================================================================================
        // CmdOk_IsEnabled
        public bool CmdOk_IsEnabled
        {
            get
            {
                // OK is enabled only when a path is set, so an empty FilePath disables it. This
                // happens in export mode before browsing, or in import mode when the stored file
                // was missing. Whether the file exists is not rechecked here.
                bool b = true;

                if (Model.FilePath == "") b = false;

                return b;
            }
        }



        //=========================================================================================
        // RefreshCheckBoxes()
        private void RefreshCheckBoxes()
        {
            // Raises each option together with its _IsEnabled partner because reading a new file
            // can change both which sections exist and which stay checked. Each string here must
            // match a property name exactly, or the bound control keeps showing its old value.
            RaisePropertyChanged("Options_General");
            RaisePropertyChanged("Options_General_IsEnabled");
            RaisePropertyChanged("Options_Riser_Diagram");
            RaisePropertyChanged("Options_Riser_Diagram_IsEnabled");
            RaisePropertyChanged("Options_Circuits");
            RaisePropertyChanged("Options_Circuits_IsEnabled");
            RaisePropertyChanged("Options_Battery_Calculations");
            RaisePropertyChanged("Options_Battery_Calculations_IsEnabled");
            RaisePropertyChanged("Options_Voltage_Drop_Calculations");
            RaisePropertyChanged("Options_Voltage_Drop_Calculations_IsEnabled");
            RaisePropertyChanged("Wires");
            RaisePropertyChanged("Wires_IsEnabled");
            RaisePropertyChanged("Circuit_Types");
            RaisePropertyChanged("Circuit_Types_IsEnabled");
        }



        //=========================================================================================
        // DialogTitle
        public string DialogTitle { get; set; }



        //=========================================================================================
        // Model
        private Export_Import_OptionsModel Model { get; set; }



        //=========================================================================================
        // File_Location
        public string File_Location
        {
            get
            {
                return Model.FilePath;
            }
            set
            {
                Model.FilePath = value;
                // UpdateFromFile acts only in import mode on an existing file, so in export mode
                // this setter just stores the path.
                Model.UpdateFromFile();
                // The OK state and the checkboxes are refreshed here.
                RaisePropertyChanged("CmdOk_IsEnabled");
                RefreshCheckBoxes();
            }
        }



        //=========================================================================================
        // Options
        public bool Options_General
        {
            // Checked state of the option. The setter only writes the model and raises nothing,
            // which is why UpdateAll_Toggles calls RefreshCheckBoxes afterwards.
            get
            {
                return Model.Include_Options_General;
            }
            set
            {
                Model.Include_Options_General = value;
            }
        }
        public bool Options_General_IsEnabled
        {
            // Enabled state mirrors whether the loaded file contains this section; in export mode
            // it stays true from the model's constructor.
            get
            {
                return Model.DoesExist_Options_General;
            }
            set
            {
                Model.DoesExist_Options_General = value;
            }
        }

        /// <summary>
        /// Each pair below follows the same pattern: the option reads an Include_ flag and its
        /// _IsEnabled partner reads the matching DoesExist_ flag.
        /// </summary>
        public bool Options_Riser_Diagram
        {
            get
            {
                return Model.Include_Options_Riser_Diagram;
            }
            set
            {
                Model.Include_Options_Riser_Diagram = value;
            }
        }
        public bool Options_Riser_Diagram_IsEnabled
        {
            get
            {
                return Model.DoesExist_Options_Riser_Diagram;
            }
            set
            {
                Model.DoesExist_Options_Riser_Diagram = value;
            }
        }

        public bool Options_Circuits
        {
            get
            {
                return Model.Include_Options_Circuits;
            }
            set
            {
                Model.Include_Options_Circuits = value;
            }
        }
        public bool Options_Circuits_IsEnabled
        {
            get
            {
                return Model.DoesExist_Options_Circuits;
            }
            set
            {
                Model.DoesExist_Options_Circuits = value;
            }
        }

        public bool Options_Battery_Calculations
        {
            get
            {
                return Model.Include_Options_Battery_Calculations;
            }
            set
            {
                Model.Include_Options_Battery_Calculations = value;
            }
        }
        public bool Options_Battery_Calculations_IsEnabled
        {
            get
            {
                return Model.DoesExist_Options_Battery_Calculations;
            }
            set
            {
                Model.DoesExist_Options_Battery_Calculations = value;
            }
        }

        public bool Options_Voltage_Drop_Calculations
        {
            get
            {
                return Model.Include_Options_Voltage_Drop_Calculations;
            }
            set
            {
                Model.Include_Options_Voltage_Drop_Calculations = value;
            }
        }
        public bool Options_Voltage_Drop_Calculations_IsEnabled
        {
            get
            {
                return Model.DoesExist_Options_Voltage_Drop_Calculations;
            }
            set
            {
                Model.DoesExist_Options_Voltage_Drop_Calculations = value;
            }
        }



        //=========================================================================================
        // Wire Types
        public bool Wires
        {
            // Wires maps to the section the model names CABLE TYPES.
            get
            {
                return Model.Include_Wires;
            }
            set
            {
                Model.Include_Wires = value;
            }
        }
        public bool Wires_IsEnabled
        {
            get
            {
                return Model.DoesExist_Wires;
            }
            set
            {
                Model.DoesExist_Wires = value;
            }
        }

        // Circuit Types
        public bool Circuit_Types
        {
            get
            {
                return Model.Include_Circuit_Types;
            }
            set
            {
                Model.Include_Circuit_Types = value;
            }
        }
        public bool Circuit_Types_IsEnabled
        {
            get
            {
                return Model.DoesExist_Circuit_Types;
            }
            set
            {
                Model.DoesExist_Circuit_Types = value;
            }
        }



        //=========================================================================================
        // All Toggles
        public ICommand ClearAll_Click { get; set; }
        private void ClearAll_Toggles(object obj)
        {
            // Clears only the options present in the file; absent ones are already unchecked by
            // the model.
            UpdateAll_Toggles(false);
        }

        public ICommand CheckAll_Click { get; set; }
        private void CheckAll_Toggles(object obj)
        {
            UpdateAll_Toggles(true);
        }
        private void UpdateAll_Toggles(bool toggle)
        {
            // Skips sections the file lacks, so their Include flag stays false. For example, an
            // import file listing only CABLE TYPES and CIRCUIT TYPES makes Check All set just
            // Wires and Circuit_Types. In export mode every DoesExist flag is true, so all seven
            // options change.
            if (Model.DoesExist_Options_General)
            {
                Options_General = toggle;
            }
            if (Model.DoesExist_Options_Riser_Diagram)
            {
                Options_Riser_Diagram = toggle;
            }
            if (Model.DoesExist_Options_Circuits)
            {
                Options_Circuits = toggle;
            }
            if (Model.DoesExist_Options_Battery_Calculations)
            {
                Options_Battery_Calculations = toggle;
            }
            if (Model.DoesExist_Options_Voltage_Drop_Calculations)
            {
                Options_Voltage_Drop_Calculations = toggle;
            }
            if (Model.DoesExist_Wires)
            {
                Wires = toggle;
            }
            if (Model.DoesExist_Circuit_Types)
            {
                Circuit_Types = toggle;
            }
            // The toggle setters raise no notices, so without this the view would keep showing the
            // old check marks.
            RefreshCheckBoxes();
        }



        //=========================================================================================
        // Browse for the FILE LOCATION
        public ICommand BrowseFile_Location_Click { get; set; }
        
        private void BrowseFile_Location_Import()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            try
            {
                // GetDirectoryName can throw on a malformed path; the empty catch leaves
                // InitialDirectory unset so the dialog still opens.
                openFileDialog.InitialDirectory = Path.GetDirectoryName(Model.FilePath) + "\\";
            }
            catch (Exception)
            {
            }
            // Only files with the .fbimc extension are listed.
            openFileDialog.Filter = "SYVAREN Customization|*.fbimc";
            openFileDialog.RestoreDirectory = true;
            openFileDialog.FileName = Model.FilePath;
            // The owner handle is built from the Revit application, so the dialog is modal over
            // it.
            DialogResult dr = openFileDialog.ShowDialog(new RevitWindowHandle(Model.Uidoc.Application));
            if (dr == System.Windows.Forms.DialogResult.OK)
            {
                // Assigning through File_Location rather than Model.FilePath rereads the file and
                // refreshes OK and the checkboxes. The setter does not notify File_Location
                // itself, hence the next line.
                File_Location = openFileDialog.FileName;
                RaisePropertyChanged("File_Location");
                if (Model.IsImport)
                {
                    RefreshCheckBoxes();
                }
            }
        }

        private void BrowseFile_Location_Export()
        {
            // Follows the same flow as BrowseFile_Location_Import but uses a save dialog, so a
            // file that does not yet exist can be chosen; the model's UpdateFromFile ignores the
            // path in export mode.
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            try
            {
                saveFileDialog.InitialDirectory = Path.GetDirectoryName(Model.FilePath) + "\\";
            }
            catch (Exception)
            {
            }
            saveFileDialog.Filter = "SYVAREN Customization|*.fbimc";
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.FileName = Model.FilePath;
            DialogResult dr = saveFileDialog.ShowDialog(new RevitWindowHandle(Model.Uidoc.Application));
            if (dr == System.Windows.Forms.DialogResult.OK)
            {
                File_Location = saveFileDialog.FileName;
                RaisePropertyChanged("File_Location");
                if (Model.IsImport)
                {
                    RefreshCheckBoxes();
                }
            }
        }

        /// <summary>
        /// Bound to the browse button; chooses the open or save dialog from the model's mode.
        /// </summary>
        public void BrowseFile_Location(object obj)
        {
            if (Model.IsImport)
            {
                BrowseFile_Location_Import();
            }
            else
            {
                BrowseFile_Location_Export();
            }
        }



        //=========================================================================================
        // OK and Cancel Event Handler and Setup
        private bool? _dialogResult;
        /// <summary>
        /// Raised on every set so the view can react. The value stays null until OK sets it to true
        /// or Cancel sets it to false.
        /// </summary>
        public bool? DialogResult
        {
            get
            {
                return _dialogResult;
            }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }
        
        private ICommand _cmdOK;
        public ICommand CmdOK
        {
            get
            {
                // The command is created on first read and cached, so the binding always gets the
                // same instance.
                if (_cmdOK == null)
                {
                    _cmdOK = new RelayCommand(param => BtnOK());
                }
                return _cmdOK;
            }
        }
        
        private void BtnOK()
        {
            // The result is set before saving, so it is already true if SaveFileToProject throws.
            DialogResult = true;
            // Runs in both modes, so the path chosen for an export becomes the default the next
            // import dialog opens with.
            Model.SaveFileToProject();
        }
        
        private ICommand _cmdCancel;
        public ICommand CmdCancel
        {
            get
            {
                if (_cmdCancel == null)
                {
                    _cmdCancel = new RelayCommand(param => BtnCancel());
                }
                return _cmdCancel;
            }
        }
        
        private void BtnCancel()
        {
            // Cancel stores nothing, so a path picked while browsing stays only in the model's
            // memory.
            DialogResult = false;
        }
    }
}
