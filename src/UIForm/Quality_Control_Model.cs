/*
 * Builds the list of quality-control rows for a document and wraps each row for data binding.
 * QC_Project first loads feeder graphics and, once per document, flags editable family instances
 * as eligible. A progress dialog then runs DoWork, which fills the static panel, branch-circuit
 * and instance lists in that order and stops between stages if cancelled. Afterwards the model
 * merges those lists into one observable collection in the same order. Quality_ControlRow forwards
 * every read to its wrapped row and writes comments through its own transaction, but only when the
 * workshare check passes.
 */
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using System.Collections.Generic;
using ZallaNix.UIForm.Quality_Control_Fields;
using ZallaNix.UIForm.Custom;
using static ZallaNix.UIForm.Quality_Control_Fields.Panel_Fields;
using static ZallaNix.UIForm.Quality_Control_Fields.Branch_Circuit_Fields;
using static ZallaNix.UIForm.Quality_Control_Fields.Instance_Fields;
using System;
using Autodesk.Revit.DB;
using static ZallaNix.OneLineDiagram;

namespace ZallaNix.UIForm
{
    public class Quality_ControlModel
    {
        #region Constructor

        public Quality_ControlModel(UIDocument uidoc, string commandName)
        {
            // The project is built first because the progress bar passes it to DoWork as its
            // object argument.
            Project = new QC_Project(uidoc, commandName);

            progressBar = new DMProgressBar("Building Override List for Review", DoWork, Project);
            progressBar.ShowDialog();
            // IsCanceled reads the progress bar's Cancel flag; after a cancel, qc_rows stays null.
            if (IsCanceled) return;

            qc_rows = new ParentObservableCollection<Quality_ControlRow>();
            // The combined collection holds panels first, then circuits, then instances; any list
            // that is still null is skipped.
            if (QC_Panel.Fields_List != null) QC_Panel.Fields_List.ForEach(u => qc_rows.Add(u));
            if (QC_Branch_Circuit.Fields_List != null) QC_Branch_Circuit.Fields_List.ForEach(u => qc_rows.Add(u));
            if (QC_Instance.Fields_List != null) QC_Instance.Fields_List.ForEach(u => qc_rows.Add(u));
        }

        private void DoWork(DMProgressBar asyncBar, object obj)
        {
            QC_Project project = obj as QC_Project;
            // Cancel is checked before each stage, so a cancel only prevents the stages that have
            // not yet started.
            if (asyncBar.Cancel) return;
            QC_Panel.BuildList(asyncBar, project);
            if (asyncBar.Cancel) return;
            QC_Branch_Circuit.BuildList(asyncBar, project);
            if (asyncBar.Cancel) return;
            QC_Instance.BuildList(asyncBar, project);
        }

        #endregion

        #region Properties

        private DMProgressBar progressBar { get; set; }
        public bool IsCanceled { get { return progressBar.Cancel; } }

        private QC_Project Project { get; set; }
        public ParentObservableCollection<Quality_ControlRow> qc_rows { get; set; }

        #endregion
    }

    public class Quality_ControlRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Set to true by RaisePropertyChanged, but only when a listener is attached.
        /// </summary>
        public bool HasPropertyChanged = false;

        #region Constructor

        public Quality_ControlRow(Quality_Control.IQuality_ControlRow qc_row, Document doc)
        {
            _qc_row = qc_row;
            Doc = doc;
        }

        #endregion

        #region Props

        Document Doc { get; set; }

        private Quality_Control.IQuality_ControlRow _qc_row { get; set; }
        /// <summary>
        /// These getters call the wrapped row on every read, so they reflect its current state
        /// without caching.
        /// </summary>
        public string DeviceType { get { return _qc_row.GetDeviceType(); } }
        public string Device { get { return _qc_row.GetDevice(); } }
        public string Property { get { return _qc_row.GetProperty(); } }
        public string Value { get { return _qc_row.GetValue(); } }
        public string Id { get { return _qc_row.GetId().ToString(); } }
        public ElementId eId { get { return _qc_row.GetId(); } }

        public bool Is_WorkShare_Status_Ok { get { return _qc_row.Is_Workshare_Status_Ok(); } }

        #endregion
        #region Methods
        public void DoEdit()
        {
            _qc_row.DoEdit();
        }
        #endregion
        #region Editable Fields
        /// <summary>
        /// When the workshare check fails, nothing is written. The setter only raises a change
        /// notification, so the bound cell re-reads the unchanged comment and drops what was typed.
        /// Otherwise the setter starts its own transaction, so it must run where Revit allows one,
        /// and it raises no notification afterwards.
        /// </summary>
        public string Comment
        {
            get
            {
                return _qc_row.GetComment();
            }
            set
            {
                if (!_qc_row.Is_Workshare_Status_Ok())
                {
                    RaisePropertyChanged("Comment");
                    return;
                }

                using (Transaction t = new Transaction(Doc, "Updating Comment"))
                {
                    t.Start();
                    _qc_row.SetComment(value);
                    t.Commit();
                }
            }
        }
        /// <summary>
        /// The order matches the export header columns (Id, DeviceType, Device, Property, Value,
        /// Comment), with every double quote doubled for CSV quoting.
        /// </summary>
        public List<string> Export_List()
        {
            var list = new List<string>
            {
                this.Id.Replace("\"", "\"\""), this.DeviceType.Replace("\"", "\"\""), this.Device.Replace("\"", "\"\""),
                this.Property.Replace("\"", "\"\""), this.Value.Replace("\"", "\"\""), this.Comment.Replace("\"", "\"\"")
            };
            return list;
        }
        #endregion

        #region RasiePropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string property)
        {
            // With no subscribers, nothing is raised and HasPropertyChanged stays unchanged.
            if (PropertyChanged != null)
            {
                this.HasPropertyChanged = true;
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(property));
            }
        }

        #endregion
    }

    public sealed class QC_Project
    {
        #region Constructor
        public QC_Project(UIDocument uidoc, string commandName)
        {
            #region stuff

            Uidoc = uidoc;
            Doc = uidoc.Document;
            FeederGraphics.Load(Doc);
            InfoDoc = ElementInfo.GetDocumentInfo(Doc);

            #endregion

            // UpdateProjectObjects stores this flag in the document info, so later runs skip the
            // one-time update.
            if (!InfoDoc.GetBool(QC_Instance.EligibilityString))
            {
                UpdateProjectObjects(commandName);
            }
        }
        #endregion

        #region Props
        public DMElementInfo InfoDoc { get; set; }
        public UIDocument Uidoc { get; set; }
        public Document Doc { get; set; }
        public DMTable tblWireAmpacity { get; set; }
        #endregion

        #region Methods
        //This method is used to update the project once with new parameters
        void UpdateProjectObjects(string commandName)
        {
            // Assimilate merges the two inner transactions into one undo step named after
            // commandName.
            using (TransactionGroup tg = new TransactionGroup(Doc, commandName))
            {
                tg.Start();
                using (Transaction t = new Transaction(Doc, "trans"))
                {
                    t.Start();
                    foreach (FamilyInstance fi in QC_Instance.GetProjectFamilyInstances(Doc, false))
                    {
                        // Instances that are not editable are skipped and keep their flag unset.
                        if (!fi.IsEditable()) continue;
                        var info = ElementInfo.GetFamilyInstanceInfo(fi);
                        info.SetBool(QC_Instance.EligibilityString, true);
                        info.SaveDuringTransaction();
                    }
                    t.Commit();
                }
                // The document-level flag is written in a separate transaction, after all instance
                // flags are committed.
                using (Transaction t = new Transaction(Doc, "trans"))
                {
                    t.Start();
                    var info = ElementInfo.GetDocumentInfo(Doc);
                    info.SetBool(QC_Instance.EligibilityString, true);
                    info.SaveDuringTransaction();
                    t.Commit();
                }
                tg.Assimilate();
            }
        }
        #endregion
    }
}
