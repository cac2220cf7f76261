/*
 * Wraps one WireSize as an editable row whose Name, Label and dZ setters write straight into the
 * wire-size schema entity on the document's data storage element. Each setter updates its backing
 * field, runs a Save_ method that opens its own Revit transaction, and then raises a property
 * change (dZ defers it through the dispatcher). The schema keeps dictionaries keyed by the wire
 * size's ixWireSize, plus a reverse name-to-index map, so each save removes the old entry before
 * adding the new one. HasSaved turns true after any committed save.
 */
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Units;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix.UIForm
{
    public class WireSizeRow : ViewModelBase, IEquatable<WireSizeRow>
    {
        /// <summary>
        /// Set after a transaction in Save_Label, Save_Name or Save_Z commits, and never reset in
        /// this class.
        /// </summary>
        public bool HasSaved { get; set; } = false;
        public WireSizeRow(WireSize wireSize, Document doc)
        {
            this.wireSize = wireSize;
            this.doc = doc;
            name = wireSize.sName;
            // name and old_name start out equal, so the first rename can find the stored entry
            // under the current name.
            old_name = wireSize.sName;
            dz = GetResistanceDisplay();
            isSelected = false;
            index = 0;
            label = wireSize.sLabel;
        }

        /// <summary>
        /// This is a shallow copy, so the clone shares the same WireSize and Document references.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        Document doc { get; set; }
        public WireSize wireSize { get; set; }
        string name { get; set; }
        string label { get; set; }
        string old_name { get; set; }
        public string Label
        {
            get => label;
            set
            {
                if (value == label)
                    return;
                label = value;

                // Save_Label reads the label field, so the field must be assigned before this
                // call.
                Save_Label();

                RaisePropertyChanged("Label");
            }

        }

        void Save_Label()
        {
            Schema WireSizeSchema = ElectricalSchemas.GetWireSizeSchema();
            Entity entity = ((Element)ElementInfo.GetDocumentDataStorage(doc)).GetEntity(WireSizeSchema);
            if (!entity.IsValid())
            {
                entity = new Entity(WireSizeSchema);

            }

            if (this.wireSize != null)
                this.wireSize.sLabel = label;

            using (Transaction tran = new Transaction(doc))
            {
                tran.SetName("Changed label of \"" + this.name + "\" cable type");
                tran.Start();

                var dLabel = entity.Get<IDictionary<Int32, string>>(WireSizeSchema.GetField("sLabel"));

                // sLabel maps ixWireSize to the label text. Removing the entry first lets Add
                // replace an existing one without a duplicate-key exception, and it also covers
                // the first label ever stored.
                dLabel.Remove(this.wireSize.ixWireSize);

                dLabel.Add(this.wireSize.ixWireSize, label);

                entity.Set<IDictionary<Int32, string>>(WireSizeSchema.GetField("sLabel"), dLabel);

                ((Element)ElementInfo.GetDocumentDataStorage(doc)).SetEntity(entity);



                tran.Commit();

                this.HasSaved = true;
            }
        }


        public string Name
        {
            get { return name; }
            set
            {
                if (value != name)
                {
                    // Save_Name looks up old_name in the stored name-to-index map, so old_name
                    // must capture the previous name before name changes.
                    this.old_name = name;
                    name = value;

                    Save_Name();



                    // This is raised even when Save_Name rejected the rename and put the old name
                    // back, so the bound cell shows the restored name.
                    RaisePropertyChanged("Name");
                }
            }
        }

        void Save_Name()
        {
            Schema WireSizeSchema = ElectricalSchemas.GetWireSizeSchema();
            Entity entity = ((Element)ElementInfo.GetDocumentDataStorage(doc)).GetEntity(WireSizeSchema);
            if (!entity.IsValid())
            {
                entity = new Entity(WireSizeSchema);
            }

            var new_name = this.name;

            // sxWireSize maps name to index and sName maps index to name, so both must change
            // together. For example, renaming index 3 from "A" to "B" turns {"A":3} into {"B":3}
            // and {3:"A"} into {3:"B"}.
            var xWireSize = entity.Get<IDictionary<string, Int32>>(WireSizeSchema.GetField("sxWireSize"));
            var sName = entity.Get<IDictionary<Int32, string>>(WireSizeSchema.GetField("sName"));
            var old_name = this.old_name; // copy the old name so that it will be there after
                                          // we remove it from the dictionary.
            if (new_name == "None")
            {
                // The rename is rejected before any dictionary changes: name reverts and nothing
                // is written.
                DMUtil.MessageBox("Cable type cannot be named \"None\".");
                this.name = old_name;
                return;
            }
            xWireSize.Remove(old_name);
            sName.Remove(this.wireSize.ixWireSize);
            Int32 x;
            // If the new name already maps to an index that has an sxWireSizeGroup entry, the
            // rename is refused and the method returns without calling SetEntity. Otherwise that
            // name entry is dropped so the Add below does not hit a duplicate key.
            if (xWireSize.TryGetValue(new_name, out x))
            {
                var sxWireSizeGroup = entity.Get<IDictionary<Int32, string>>(WireSizeSchema.GetField("sxWireSizeGroup"));
                if (sxWireSizeGroup.ContainsKey(x))
                {
                    DMUtil.MessageBox("Cable type with that name already exists.");
                    this.name = old_name;
                    return;
                }
                xWireSize.Remove(new_name);
            }

            xWireSize.Add(new_name, this.wireSize.ixWireSize);
            sName.Add(this.wireSize.ixWireSize, new_name);
            entity.Set<IDictionary<string, Int32>>(WireSizeSchema.GetField("sxWireSize"), xWireSize);
            entity.Set<IDictionary<Int32, string>>(WireSizeSchema.GetField("sName"), sName);

            using (Transaction tran = new Transaction(doc))
            {
                tran.SetName("Renamed \"" + new_name + "\" cable type");
                tran.Start();

                // Each circuit's sxWireSize string has old_name replaced by new_name through
                // UpdateString, inside the same transaction as the schema change.
                foreach (Autodesk.Revit.DB.Element e in Circuit.FindAllCircuits(doc))
                {
                    ElectricalSystem circuit = (ElectricalSystem)e;
                    DMElementInfo dmci = ElementInfo.GetCircuitInfo(circuit);
                    dmci.UpdateString("sxWireSize", old_name, new_name);
                    dmci.SaveDuringTransaction();
                }

                ((Element)ElementInfo.GetDocumentDataStorage(doc)).SetEntity(entity);

                tran.Commit();

                this.HasSaved = true;
            }

            // The WireSize object is updated only after the commit, so a rejected rename leaves
            // its sName untouched.
            if (this.wireSize != null)
                this.wireSize.sName = new_name;
        }

        /// <summary>
        /// Formats the stored dZ with three decimals. In projects with metric length units the
        /// value first goes through MetersToFeet, the reverse of the FeetToMeters step in Save_Z.
        /// </summary>
        string GetResistanceDisplay()
        {
            if (DmUnitUtils.AreLengthProjectUnitsMetric(this.doc))
                return DmUnitUtils.MetersToFeet(this.wireSize.dZ).ToString("0.000");
            else
                return this.wireSize.dZ.ToString("0.000");
        }

        string dz { get; set; }
        public string dZ
        {
            get => dz;
            set
            {
                if (dz == value)
                    return;
                dz = value;
                Save_Z();

                // The notification is deferred rather than raised directly, so the cell picks up
                // the text Save_Z reformatted into dz once the dispatcher reaches background
                // priority.
                RefreshCell("dZ");

            }
        }

        void Save_Z()
        {
            Schema WireSizeSchema = ElectricalSchemas.GetWireSizeSchema();
            // Note specifying the unit type in this .Get() call assures it matches what was used in the .Set().
            Entity entity = ((Element)ElementInfo.GetDocumentDataStorage(doc)).GetEntity(WireSizeSchema);
            if (!entity.IsValid())
            {
                entity = new Entity(WireSizeSchema);

            }

            using (Transaction tran = new Transaction(doc))
            {
                tran.SetName("Changed impedance of \"" + this.name + "\" cable type");
                tran.Start();

                var dZDict = entity.Get<IDictionary<Int32, double>>(WireSizeSchema.GetField("dZ"), UnitTypeId.Custom);

                dZDict.Remove(this.wireSize.ixWireSize);

                // The parsed text is made non-negative, and with metric project length units it is
                // converted by FeetToMeters before it is stored. GetResistanceDisplay undoes this
                // for display.
                double feet = Math.Abs(DMUtil.atof(dZ));
                if (DmUnitUtils.AreLengthProjectUnitsMetric(doc))
                    feet = DmUnitUtils.FeetToMeters(feet);

                dZDict.Add(this.wireSize.ixWireSize, feet);

                if (this.wireSize != null)
                {
                    this.wireSize.dZ = feet;
                    // This reformats the field directly, bypassing the dZ setter so Save_Z is not
                    // re-entered. For example, a parsed value of -2 is stored as 2 and shown as
                    // "2.000" in a non-metric project.
                    this.dz = GetResistanceDisplay();
                }

                entity.Set<IDictionary<Int32, double>>(WireSizeSchema.GetField("dZ"), dZDict, UnitTypeId.Custom);

                ((Element)ElementInfo.GetDocumentDataStorage(doc)).SetEntity(entity);

                tran.Commit();

                this.HasSaved = true;
            }
        }


        bool isSelected { get; set; }
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // Setting true raises once. Setting false raises twice, first while the value is
                // still true and then with false.
                if (!value)
                {
                    this.isSelected = true; // If IsSelected started out being true, we can get a false
                    // value here, setting IsSelected to false. We need to keep it true for a moment
                    // so MainPage can tell which row we clicked.
                    this.RaisePropertyChanged("IsSelected");
                }
                isSelected = value;
                this.RaisePropertyChanged("IsSelected");
            }
        }

        public int index { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            WireSizeRow psObj = obj as WireSizeRow;
            if (psObj == null)
                return false;
            else
                return Equals(psObj);
        }

        public bool Equals(WireSizeRow other)
        {
            if (other == null)
                return false;

            // Rows are equal when their Name strings match, whatever their other fields or wrapped
            // WireSize.
            if (this.Name == other.Name)
                return true;
            else
                return false;
        }

        public static bool operator ==(WireSizeRow info1, WireSizeRow info2)
        {
            // The casts to object keep these null checks from calling this operator recursively.
            // With a null operand, Object.Equals is true only when both operands are null.
            if (((object)info1 == null) || ((object)info2 == null))
                return Object.Equals(info1, info2);

            return info1.Equals(info2);
        }

        public static bool operator !=(WireSizeRow info1, WireSizeRow info2)
        {
            if (((object)info1 == null) || ((object)info2 == null))
                return !Object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }

        private void RefreshCell(string propertyName)
        {
            // CurrentDispatcher belongs to the thread that ran the setter.
            var uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            uiDispatcher.BeginInvoke(new Action(() => RaisePropertyChanged(propertyName)), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
