/*
 * Exposes the model's QC rows and the current selection to the window, along with commands for
 * highlighting, exporting, OK and Cancel. Highlighting is delegated to HighlightAction, which the
 * window assigns. Export asks for a target through a save dialog and writes either CSV or .xlsx.
 * It also remembers the last export location in the document's info under two attribute names and
 * uses them to pre-fill the dialog next time. OK and Cancel only set DialogResult and raise its
 * change notification.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using ZallaNix.UIForm.Custom;
using ZallaNix.UIForm.Quality_Control_Fields;
using static ZallaNix.UIForm.Quality_Control_Fields.Branch_Circuit_Fields;
using static ZallaNix.UIForm.Quality_Control_Fields.Instance_Fields;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
	public class Quality_ControlViewModel : ViewModelBase
	{
		public Quality_ControlViewModel(Quality_ControlModel _model, UIDocument uidoc)
		{
			Model = _model;
			Uidoc = uidoc;
			// The first row is preselected so Edit and Highlight have a target. An empty list
			// leaves Selected_Row null, which the window's handlers report with a message.
			if (Model.qc_rows.Count > 0)
				Selected_Row = Model.qc_rows.First();

			Highlight_Click = new RelayCommand(Highlight_Device);
			Export_To_Excel_Click = new RelayCommand(Export_To_File);
		}

		private UIDocument Uidoc { get; set; }

		private Quality_ControlModel Model { get; set; }

		public ICommand Export_To_Excel_Click { get; set; }

		public Action HighlightAction { get; set; }

		/// <summary>
		/// Attribute names under which the document info keeps the last export location.
		/// Export_To_File writes them and reads them back.
		/// </summary>
		string InProjectFolderAtt => "Is QC Export File In Project Folder";
		string ExportFullFilePathAtt => "QC Export Full File Path";

		public void Export_To_File(object obj)
		{

			// The dialog defaults to the project file's folder and name. A stored export path
			// replaces the name, and also replaces the folder unless it was flagged as being in
			// the project folder. For example, project Proj\A.rvt with stored Exports\A_qc.xlsx
			// flagged false opens in Exports with the name A_qc. If reading fails, whatever
			// defaults were already set are kept.
			var dialog = new System.Windows.Forms.SaveFileDialog();

			try
			{
				var infoProject = ElementInfo.GetDocumentInfo(Uidoc.Document);

				var projectFilePath = Uidoc.Document.PathName;

				var qcFilePath = infoProject.GetString(ExportFullFilePathAtt);
				dialog.InitialDirectory = Path.GetDirectoryName(projectFilePath);
				dialog.FileName = Path.GetFileNameWithoutExtension(projectFilePath);
				if (qcFilePath != "")
				{
					if (!infoProject.GetBool(InProjectFolderAtt))
					{
						dialog.InitialDirectory = Path.GetDirectoryName(qcFilePath);
					}
					dialog.FileName = Path.GetFileNameWithoutExtension(qcFilePath);
				}
			}
			catch (Exception e)
			{

			}
			// .xlsx is listed first; the chosen file's extension, not the filter, later decides
			// which writer runs.
			dialog.Filter = "Excel Spreedsheet|*.xlsx|Comma Delimited|*.csv";
			dialog.RestoreDirectory = true;
			System.Windows.Forms.DialogResult result = dialog.ShowDialog(new RevitWindowHandle(Uidoc.Application));


			if (result == System.Windows.Forms.DialogResult.OK)
			{
				// Only the directories of the chosen file and the project file are compared.
				bool IsQCFileInsideProjectFolder = Path.GetDirectoryName(dialog.FileName) == Path.GetDirectoryName(Uidoc.Document.PathName);

				// Writing project info needs an open transaction; the export location is saved
				// before the file is written, so it is kept even if writing fails. A modeless
				// window runs outside Revit's API context, where no transaction starts: the
				// location is then not kept and the file is still written.
				try
				{
					using (Transaction t = new Transaction(Uidoc.Document, "Saving file Loation"))
					{
						t.Start();
						var infoProject = ElementInfo.GetDocumentInfo(Uidoc.Document);
						infoProject.SetBool(InProjectFolderAtt, IsQCFileInsideProjectFolder);
						infoProject.SetString(ExportFullFilePathAtt, dialog.FileName);
						infoProject.SaveDuringTransaction();
						t.Commit();
					}
				}
				catch (Autodesk.Revit.Exceptions.InvalidOperationException)
				{
				}
				// Only an exact ".csv" extension selects the CSV writer. Every other name is
				// written as a workbook.
				if (Path.GetExtension(dialog.FileName) == ".csv")
				{
					Export_To_File_CSV(dialog.FileName);
				}
				else
				{
					Export_To_File_Excel(dialog.FileName);
				}
			}
		}

		/// <summary>
		/// Writes a header line, then one line per row. Device, Value and Comment are wrapped in
		/// quotes, and Export_List has already doubled any quotes inside them, so a comment such as
		/// say "hi" becomes "say ""hi""". Errors while writing the file are ignored.
		/// </summary>
		private void Export_To_File_CSV(string filename)
		{
			StringBuilder sb = new StringBuilder();
			{
				var string1 = string.Format("{0},{1},{2},{3},{4},{5}", "Object Id", "DeviceType", "Device", "Property", "Value", "Comment");
				sb.AppendLine(string1);
			}
			foreach (var row in Model.qc_rows)
			{
				var list = row.Export_List();
				var string1 = string.Format("{0},{1},\"{2}\",{3},\"{4}\",\"{5}\"", list[0], list[1], list[2], list[3], list[4], list[5]);
				sb.AppendLine(string1);
			}
			try
			{
				File.WriteAllText(filename, sb.ToString());
			}
			catch
			{
			}
		}

		/// <summary>
		/// Row 0 holds the six headers. Each QC row follows on the next sheet row with its
		/// Export_List values in cells 0 to 5. FileMode.Create overwrites an existing file.
		/// </summary>
		private void Export_To_File_Excel(string filename)
		{
			IWorkbook workbook;
			workbook = new XSSFWorkbook();
			var sheet = workbook.CreateSheet("2");

			var rowIndex = 0;
			int cellIndex = 0;
			{
				var row = sheet.CreateRow(rowIndex);
				row.CreateCell(0).SetCellValue("Object Id");
				row.CreateCell(1).SetCellValue("DeviceType");
				row.CreateCell(2).SetCellValue("Device");
				row.CreateCell(3).SetCellValue("Property");
				row.CreateCell(4).SetCellValue("Value");
				row.CreateCell(5).SetCellValue("Comment");
			}

			foreach (var qcrow in Model.qc_rows)
			{
				rowIndex += 1;
				var row = sheet.CreateRow(rowIndex);
				// The index is reset to -1 so the first increment writes to cell 0.
				cellIndex = -1;
				foreach (var item in qcrow.Export_List())
				{
					cellIndex += 1;
					row.CreateCell(cellIndex).SetCellValue(item);
				}
			}

			using (var fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
			{
				workbook.Write(fs, false);
				fs.Close();
			}
		}

		public ICommand Highlight_Click { get; set; }

		/// <summary>
		/// Throws if HighlightAction is unset; the window's constructor assigns it.
		/// </summary>
		public void Highlight_Device(object obj)
		{
			HighlightAction();
		}

		public ICommand Edit_Click { get; set; }

		/// <summary>
		/// Reads and replaces the model's collection directly, so the grid and the exports always
		/// see the same rows.
		/// </summary>
		public ParentObservableCollection<Quality_ControlRow> QC_Rows
		{
			get
			{
				return Model.qc_rows;
			}
			set
			{
				Model.qc_rows = value;
				RaisePropertyChanged(nameof(QC_Rows));
			}
		}

		Quality_ControlRow _selectedRow;

		/// <summary>
		/// The change notification is raised on every set, even when the same row is assigned
		/// again.
		/// </summary>
		public Quality_ControlRow Selected_Row
		{
			get
			{
				return _selectedRow;
			}
			set
			{
				_selectedRow = value;
				RaisePropertyChanged(nameof(Selected_Row));
			}
		}

		bool? _dialogResult;

		/// <summary>
		/// Get/Set whether the window showing this view model
		/// should be closed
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
				RaisePropertyChanged(nameof(DialogResult));
			}
		}

		ICommand _cmdOK;

		/// <summary>
		/// Get the command to Ok and close the window
		/// </summary>
		public ICommand CmdOK
		{
			// The command is created on first access and then cached.
			get
			{
				if (_cmdOK == null)
				{
					_cmdOK = new RelayCommand(p =>
						this.BtnOK());
				}
				return _cmdOK;
			}
		}

		void BtnOK()
		{
			// Raising DialogResult lets a bound window close itself with true.
			DialogResult = true;
		}

		ICommand _cmdCancel;

		/// <summary>
		/// Get the command to cancel and close the window
		/// </summary>
		public ICommand CmdCancel
		{
			get
			{
				if (_cmdCancel == null)
				{
					_cmdCancel = new RelayCommand(p =>
						this.BtnCancel());
				}
				return _cmdCancel;
			}
		}

		void BtnCancel()
		{
			// Setting false signals a cancelled close.
			DialogResult = false;
		}
	}
}
