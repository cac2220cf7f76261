/*
 * A WPF window lists quality-control rows and lets the user edit or highlight the element behind
 * the selected row, either as a modal dialog or as a modeless window. The constructor builds the
 * model, which runs the progress dialog, and then wires the view model and its HighlightAction
 * back to this window. In modal mode, Edit and Highlight close the dialog with DialogResult true
 * and then act directly. In modeless mode, an edit is wrapped in a QCRequest and handed to the
 * shared external-event handler instead. Window placement is saved on closing and restored on
 * initialisation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.UIForm.Quality_Control_Fields;
using ZallaNix.UIForm.Custom;

namespace ZallaNix.UIForm
{
	/// <summary>
	/// Carries the selected row to the external-event handler so that Execute can run the edit
	/// later. Execute only acts on EditPanel and returns for None.
	/// </summary>
	public class QCRequest : IDMRequest
	{
		public enum QCRequestId
		{
			None = 0,
			EditPanel = 1,
			HighlightPanel = 2
		}

		public QCRequestId RequestID { get; set; }
		public Quality_ControlRow SelectedRow { get; set; }
		public UIDocument Uidoc { get; set; }

		public void Execute()
		{
			try
			{
				switch (RequestID)
				{
					case QCRequestId.None:
						return;

					case QCRequestId.EditPanel:
						SelectedRow.DoEdit();
						break;
				}
			}
			finally
			{
			}
		}
	}
	/// <summary>
	/// Interaction logic for Quality_Control.xaml
	/// </summary>

	public partial class Quality_Control : Window
	{
		/// <summary>
		/// Cancels a cell edit when the selected row's element fails the workshare check and calls
		/// ForceRevitError on that element. The Comment setter applies the same check.
		/// </summary>
		private void datagrid_OnBeginEdit(object sender, DataGridBeginningEditEventArgs e)
		{
			if (ViewModel.Selected_Row != null)
			{
				if (!ViewModel.Selected_Row.Is_WorkShare_Status_Ok)
				{
					Element selectedElem = Doc.GetElement(ViewModel.Selected_Row.eId);
					e.Cancel = true;
					selectedElem.ForceRevitError();
				}
			}
		}

		#region Constructor
		public Quality_Control(UIDocument uidoc, string commandName, bool IsModeless = false)
		{
			InitializeComponent();
			model = new Quality_ControlModel(uidoc, commandName);
			// On cancel, the constructor returns before ViewModel, Doc and DataContext are set, so
			// callers must check IsCanceled before showing the window.
			if (model.IsCanceled) return;
			ViewModel = new Quality_ControlViewModel(model, uidoc);
			Uidoc = uidoc;
			Doc = uidoc.Document;
			this.IsModeless = IsModeless;
			DataContext = ViewModel;

			//We have to set this after the viewmodel is created because we added the fuction Highlight_Device to the ViewModel

			if (ViewModel.HighlightAction == null)
			{
				ViewModel.HighlightAction = new Action(() => HighlightDevice());
			}

			if (IsModeless)
			{
				// ExEvent is only assigned in modeless mode, and Edit_Click only uses it on that
				// path.
				ExEvent = DMExternalEventHandlerSingleton.Instance();
			}
			this.SetRevitAsOwner();
		}
		#endregion
		#region Props

		Quality_ControlModel model { get; set; }
		public bool IsCanceled { get { return model.IsCanceled; } }

		private bool IsModeless { get; set; }
		private UIDocument Uidoc { get; set; }

		private DMExternalEventHandlerSingleton ExEvent { get; set; }
		private Document Doc { get; set; }
		private Quality_ControlViewModel ViewModel { get; set; }

		#endregion

		#region Methods

		private void HighlightDevice()
		{
			if (ViewModel.Selected_Row == null)
			{
				DMUtil.MessageBox("Nothing selected to highlight.");
				return;
			}

			if (ViewModel.Selected_Row.eId != null)
			{
				// A circuit row is fetched as an ElectricalSystem; every other row is fetched as a
				// FamilyInstance before HighlightClass is built.
				if (ViewModel.Selected_Row.DeviceType == ZallaNix.UIForm.Quality_Control_Fields.Branch_Circuit_Fields.CircuitDeviceType)
				{
					ElectricalSystem circuit = Doc.GetElement(ViewModel.Selected_Row.eId) as ElectricalSystem; ;
					// WPF only allows DialogResult on a window shown as a dialog, hence the modal
					// check. The window is closed before the highlight runs.
					if (!IsModeless) this.DialogResult = true;
					this.Close();
					HighlightClass highlightClass = new HighlightClass(circuit);
					highlightClass.Highlight();
					return;
				}
				else
				{
					FamilyInstance elem = Doc.GetElement(ViewModel.Selected_Row.eId) as FamilyInstance;
					if (!IsModeless) this.DialogResult = true;
					this.Close();
					HighlightClass highlightClass = new HighlightClass(elem);
					highlightClass.Highlight();
				}
				return;
			}
		}

		private void Edit_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel.Selected_Row == null)
			{
				DMUtil.MessageBox("Nothing selected to edit.");
				return;
			}

			if (IsModeless)
			{
				var request = new QCRequest();
				request.RequestID = QCRequest.QCRequestId.EditPanel;
				request.Uidoc = Uidoc;
				request.SelectedRow = ViewModel.Selected_Row;

				// Modeless path: the request is queued and the window stays open.
				ExEvent.Make(request);
			}
			else
			{
				// Modal path: the dialog is closed first, so DoEdit runs after the window is gone.
				this.DialogResult = true;
				this.Close();
				ViewModel.Selected_Row.DoEdit();
			}

			return;
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			WPFUtil.SavePlacement(this);
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			WPFUtil.LoadPlacement(this);
		}
		#endregion

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
