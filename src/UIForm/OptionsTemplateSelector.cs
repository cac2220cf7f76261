/*
 * Maps each Options grid row to one of the DataTemplate properties assigned in XAML, according to
 * its OptionsRowType. Bool rows reuse the combo template, in line with their "True"/"False" string
 * values, and any unrecognised row type falls back to a plain text box.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
	/// <summary>
	/// Selects the correct DataTemplate for each row in the Options DataGrid
	/// based on the row's OptionsRowType.
	/// </summary>
	public class OptionsTemplateSelector : DataTemplateSelector
	{
		public DataTemplate HeaderTemplate { get; set; }
		public DataTemplate SubHeaderTemplate { get; set; }
		public DataTemplate TextBoxTemplate { get; set; }
		public DataTemplate CheckBoxTemplate { get; set; }
		public DataTemplate ComboBoxTemplate { get; set; }
		public DataTemplate ComboBoxCustomTemplate { get; set; }
		public DataTemplate TextBoxWithBrowseTemplate { get; set; }

		/// <summary>
		/// A template property that was never assigned returns null for its row types, because each
		/// case returns the property exactly as it was set.
		/// </summary>
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item is OptionsRowModel rowModel)
			{
				switch (rowModel.RowType)
				{
					case OptionsRowType.Header:
						return HeaderTemplate;

					case OptionsRowType.SubHeader:
						return SubHeaderTemplate;

					case OptionsRowType.String:
						return TextBoxTemplate;

					case OptionsRowType.TextType:
					case OptionsRowType.LineStyle:
						return TextBoxWithBrowseTemplate;

					// Bool rows are shown as a two-item combo list, not a check box.
					case OptionsRowType.Bool:
					case OptionsRowType.ComboFixed:
					case OptionsRowType.ComboDynamic:
						return ComboBoxTemplate;

					case OptionsRowType.ComboWithCustom:
						return ComboBoxCustomTemplate;

					default:
						return TextBoxTemplate;
				}
			}

			// Items that are not OptionsRowModel are handed to the base selector.
			return base.SelectTemplate(item, container);
		}
	}
}
