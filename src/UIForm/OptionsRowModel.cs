using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// MVVM row model for the Options form DataGrid.
    /// Each instance represents one parameter row — either a section header or an editable parameter.
    /// </summary>
    public class OptionsRowModel : ViewModelBase
    {
        private bool   _doFocus;
        private object _value;
        private bool   _isEnabled = true;

        // ?? Identity ??????????????????????????????????????????????????????????

        /// <summary>Unique key of the parameter.</summary>
        public string Key { get; set; }

        /// <summary>Display label shown in the grid's Option column.</summary>
        public string Label { get; set; }

        // ?? Behavior ?????????????????????????????????????????????????????????

        public OptionsRowType RowType { get; set; }

        /// <summary>
        /// The CLR type of the keys in KeyValuePairs — used at save time to cast
        /// the stored key back to the correct type.
        /// </summary>
        public Type ComboKeyType { get; set; }

        /// <summary>
        /// Another row linked to this one.
        /// </summary>
        public OptionsRowModel LinkedRow { get; set; }

        /// <summary>
        /// Command bound to the browse button of the row.
        /// </summary>
        public ICommand BrowseCommand { get; set; }

        // ?? View-bound state ??????????????????????????????????????????????????

        /// <summary>
        /// Requests that the view moves keyboard focus into this row's editable cell.
        /// </summary>
        public bool DoFocus
        {
            get => _doFocus;
            set => SetProperty(ref _doFocus, value);
        }

        /// <summary>
        /// Controls whether the row appears greyed-out / non-interactive.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        // ?? Value (two-way bound to the grid cell) ???????????????????????????

        /// <summary>
        /// - String / TextType / LineStyle rows  ? string
        /// - Bool rows                           ? "True" / "False"
        /// - ComboFixed / ComboDynamic rows      ? display string from KeyValuePairs
        /// - ComboWithCustom rows                ? display string OR user-typed custom string
        /// </summary>
        public object Value
        {
            get => _value;
            set
            {
                // SetProperty returns false when the value is unchanged, so OnValueChanged fires
                // only on a real change and assigning the same value again does not cascade.
                if (SetProperty(ref _value, value))
                    OnValueChanged?.Invoke(this);
            }
        }
		// ?? Combo data ???????????????????????????????????????????????????????

		/// <summary>
		/// For ComboFixed / ComboWithCustom / ComboDynamic rows:
		/// Dictionary mapping internal typed key ? UI display string.
		/// Empty for non-combo rows.
		/// </summary>
		public Dictionary<object, string> KeyValuePairs { get; set; } = new();

        /// <summary>
        /// Flat list of display strings for the ComboBox ItemsSource.
        /// Derived from KeyValuePairs.Values.
        /// </summary>
        public List<string> ValuesList
            => KeyValuePairs.Values.ToList();

        // ?? Callbacks ?????????????????????????????????????????????????????????

        /// <summary>
        /// Optional cascade action fired when Value changes.
        /// </summary>
        public Action<OptionsRowModel> OnValueChanged { get; set; }

        // ?? Helpers ???????????????????????????????????????????????????????????

        /// <summary>
        /// Find the typed key whose display string matches the current Value.
        /// </summary>
        public object GetSelectedKey()
        {
            // Matching is by display string, so if two keys share a display string the first one
            // in enumeration order wins; no match yields the default pair, whose Key is null.
            if (KeyValuePairs != null && KeyValuePairs.Count > 0)
                return KeyValuePairs.FirstOrDefault(x => x.Value == Value.ToString()).Key;
            return null;
        }

        /// <summary>
        /// Set Value by looking up the display string for a given typed key.
        /// </summary>
        public void SetValueFromKey(object key)
        {
            // Dictionary lookups throw on a null key, so a null key leaves Value unchanged
            // instead.
            if (key == null) return;
            if (KeyValuePairs.TryGetValue(key, out string display))
                Value = display;
        }

        /// <summary>
        /// Populate KeyValuePairs from the given key and value lists.
        /// </summary>
        public void SetKeyValuePairs<T>(List<T> keys, List<string> values)
        {
            var dict = new Dictionary<object, string>();
            // Zip stops at the shorter list, so extra keys or extra display strings are silently
            // dropped; with keys [1,2,3] and values ["A","B"] only 1 and 2 are mapped.
            foreach (var (k, v) in keys.Zip(values, (k, v) => (k, v)))
            {
                // Only the first occurrence of a key is kept; with keys [1,1] and values
                // ["A","B"], 1 maps to "A".
                if (!dict.ContainsKey(k))  // idempotent — ignore duplicates
                    dict.Add(k, v);
            }
            // The dictionary is replaced, not merged, so earlier pairs are discarded; ComboKeyType
            // records T so the stored key can be cast back at save time.
            KeyValuePairs = dict;
            ComboKeyType  = typeof(T);
        }

        // ?? Factory helper ????????????????????????????????????????????????????

        /// <summary>
        /// Creates and fully populates a combo (Fixed, Dynamic, or WithCustom) row.
        /// </summary>
        public static OptionsRowModel Create<T>(
            string key, string label, OptionsRowType rowType,
            List<T> keys, List<string> values,
            object storedKey, bool isEnabled = true)
        {
            var row = new OptionsRowModel
            {
                Key       = key,
                Label     = label,
                RowType   = rowType,
                IsEnabled = isEnabled
            };
            // KeyValuePairs must be populated before the stored-key check below, which reads it.
            row.SetKeyValuePairs(keys, values);

            // Guard against a stored key that isn't in the valid list
            if (row.KeyValuePairs.Count > 0 && (storedKey == null || !row.KeyValuePairs.ContainsKey(storedKey)))
                storedKey = row.KeyValuePairs.Keys.First();

            // With an empty key list Value stays null, because nothing is found and the fallback
            // above is skipped.
            row.SetValueFromKey(storedKey);
            return row;
        }
    }
}
