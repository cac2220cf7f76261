/*
 * Manages the extensible-storage schemas that a Revit document or family carries for this add-in,
 * and gates use of the add-in on a version number stored in the document. Each Get…Schema method
 * caches its schema in a static field: it first tries Schema.Lookup by GUID and builds the schema
 * with SchemaBuilder only when none is registered yet. CheckDocumentSchemas and CheckFamilySchemas
 * read the version entity from the document's data storage element. They then initialise, upgrade
 * or refuse the document, and record a passed document in the shared hashSchemasChecked table so
 * later calls return at once. The remaining methods set and read the project and family flags,
 * migrate the circuit-type table into its newer schema, and let a user inspect the key/value "data
 * lists" stored on elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

using ZallaNix.Utilities;

namespace ZallaNix
{
    /// <summary>
    /// Holds only static state and static methods, so its schema caches and the checked-document
    /// table last for the whole session and are shared by every open document.
    /// </summary>
    internal class ElectricalSchemas
    {
        /// <summary>
        /// Keys are Document objects and values are always true. A document is added once it has
        /// passed CheckDocumentSchemas or CheckFamilySchemas, and both methods then skip all
        /// further work for it. Project and family checks share this one table.
        /// </summary>
        public static Hashtable hashSchemasChecked = new Hashtable();

        /// <summary>
        /// Number written into a newly initialised project and compared against the number stored
        /// in existing projects. A lower stored number triggers the upgrade path and a higher one
        /// blocks the project.
        /// </summary>
        private static readonly int iDocumentSchemaVersion = (int)DMSchemaVersion.Latest;
        /// <summary>
        /// Family documents use their own version counter, separate from the project counter, and
        /// are checked against it in CheckFamilySchemas.
        /// </summary>
        private static readonly int iFamilySchemaVersion = 1;

        /// <summary>
        /// Passed to SetApplicationGUID on every schema built here, so all of these schemas are
        /// tagged with the same application id.
        /// </summary>
        public static Guid ApplicationID = new Guid("CC733F84-60F8-4756-9E70-B9EDEFB29DE6");

        //**************************************************
        //Define additional Guid's of the schemas here.
        //Each schema should be a UNIQUE 128 bit value.
        #region GUID's

        //Config Appications
        private static readonly Guid schemaIsFireBIMProjectGuid = new Guid("06D5D6C2-303E-459E-BE69-C25CE1B63F4F");
        /// <summary>
        /// This and the other public Schema fields start as null and are filled on the first call
        /// to their getter. After that the getter returns the cached object without looking it up
        /// again.
        /// </summary>
        public static Schema schemaIsFireBIMProject = null;

        private static readonly Guid schemaIsFireBIMFamilyGuid1 = new Guid("0BDDEE8B-DD21-4E04-B8C7-52370520B3B4");
        public static Schema schemaIsFireBIMFamily = null;

        private static readonly Guid schemaVersionGuid1 = new Guid("CF540CE9-0E2E-424E-99C6-13FA82D8D87D");
        public static Schema schemaVersion = null;

        //Data Applications
        private static readonly Guid schemaDataListsGuid1 = new Guid("1587515D-F1BE-4E25-AF36-2F87A39B2073");
        /// <summary>
        /// Schema for a companion map from string keys to ElementId values. Element ids are kept in
        /// a separate schema from the strings/ints/doubles/bools maps.
        /// </summary>
        private static readonly Guid schemaDataIdListsGuid1 = new Guid("A0B44001-D763-40B1-AE3E-153D4773AFA0");

        public static Schema schemaDataLists = null;
        public static Schema schemaDataIdLists = null;

        /// <summary>
        /// A registered extensible-storage schema cannot change its fields, so each layout of the
        /// circuit-type table has its own GUID. GetCircuitTypeSchema1 builds from
        /// schemaCircuitTypeGuid2 and GetCircuitTypeSchema2 builds from schemaCircuitTypeGuid3.
        /// </summary>
        private static readonly Guid schemaCircuitTypeGuid1 = new Guid("19932E4D-E549-4E67-9315-B37B4B453AE6");
        private static readonly Guid schemaCircuitTypeGuid2 = new Guid("6C024193-417F-46A0-A483-FAC537E876EF");
        private static readonly Guid schemaCircuitTypeGuid3 = new Guid("5D7E2491-B923-43C9-8F8C-0B63FAA5DA04");  //v27
        /// <summary>
        /// Cache for the older circuit-type layout, which has no address prefix or suffix columns.
        /// It is read when migrating old projects.
        /// </summary>
        public static Schema schemaCircuitType = null;
        /// <summary>
        /// Cache for the current circuit-type layout returned by GetCircuitTypeSchema.
        /// </summary>
        public static Schema schemaCircuitType2 = null;

        private static readonly Guid schemaWireSizeGroupGuid1 = new Guid("C6BFFCC8-4C11-4983-956D-3910BBCDC5AF");
        public static Schema schemaWireSizeGroup = null;

        /// <summary>
        /// GetWireSizeSchema1 builds its schema under schemaWireSizeGuid2.
        /// </summary>
        private static readonly Guid schemaWireSizeGuid1 = new Guid("2EB2C424-4301-4C9A-87D5-FB53E03EB002");
        private static readonly Guid schemaWireSizeGuid2 = new Guid("8076F2A1-0867-42FB-BB76-540E364E46CB");
        public static Schema schemaWireSize = null;

        #endregion //GUID's

        #region Document Schemas

        #region Common
        //Document Schema's
        public static bool CheckDocumentSchemas(UIDocument uidoc)
        {
            // Runs once per document per session and returns false only when the stored version is
            // newer than the installed one. When it returns true, the document has been
            // initialised, upgraded or confirmed current.
            Document doc = uidoc.Document;
            // A document already recorded is not re-read, so a version change made elsewhere
            // during the session is not seen until the document is opened again.
            if (hashSchemasChecked.Contains(doc)) return true;

            // The version lives as an entity on the document's data storage element. If that
            // element has no entity of this schema, IsValid is false, and that marks a project
            // that was never initialised.
            Schema schemaVersion = ElectricalSchemas.GetVersionSchema();
            Entity infoVersion = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schemaVersion);
            if (!infoVersion.IsValid())
            {
                //This project has not been initialzed for FireBIM yet.
                //Lets initialize it here.
                using (Transaction trans = new Transaction(doc, "Initializing project for FireBIM"))
                {
                    // The first transaction seeds the project's circuit types and wire-size data
                    // through the Circuit and WireSizeCustomization helpers.
                    trans.Start();

                    Circuit.InitTypes(doc);
                    WireSizeCustomization.InitProject(doc);
                    trans.Commit();
                }

                // The document info save and the version stamp go in a second transaction, after
                // the seeding transaction has committed.
                using (Transaction trans = new Transaction(doc, "Initializing project for FireBIM"))
                {
                    trans.Start();

                    DMElementInfo elemInfo = ElementInfo.GetDocumentInfo(doc);
                    elemInfo.SaveDuringTransaction();

                    //Set the Project Version Entity
                    infoVersion = new Entity(schemaVersion);
                    // A new project is stamped straight away with the latest version, so none of
                    // the upgrade steps in the else branch ever run for it.
                    infoVersion.Set("iVersion", iDocumentSchemaVersion);
                    ElementInfo.GetDocumentDataStorage(doc).SetEntity(infoVersion);
                    trans.Commit();
                }
            }
            else
            {
                //Check the project size
                int iVersion = infoVersion.Get<int>("iVersion");
                // A stored version of 0 gets no data migration. It is only re-stamped to the
                // installed version, for example 0 becomes (int)DMSchemaVersion.Latest, and the
                // method returns true.
                if (iVersion == 0)
                {
                    hashSchemasChecked.Add(doc, true);

                    //Update the project size
                    using (Transaction trans = new Transaction(doc, "Updating FireBIM to schema version 1"))
                    {
                        trans.Start();
                        infoVersion.Set("iVersion", iDocumentSchemaVersion);
                        ElementInfo.GetDocumentDataStorage(doc).SetEntity(infoVersion);
                        trans.Commit();
                    }
                    return true;
                }
                else if (iVersion < iDocumentSchemaVersion)
                {
                    int iVersionOriginal = iVersion;
                    string sOutput = "";
                    // Every upgrade transaction below runs inside this group, and Assimilate
                    // merges them into a single undo entry.
                    using (TransactionGroup tg = new TransactionGroup(doc, "Updated FireBIM Project"))
                    {
                        tg.Start();
                        // This is the only migration step. It runs when the stored version is
                        // below V0_1_BETA_1. The local iVersion is then advanced to match what
                        // UpdateSchemaV0_1_BETA_1 wrote, so any later step can test against it.
                        if (iVersion < (int)DMSchemaVersion.V0_1_BETA_1)
                        {
                            UpdateSchemaV0_1_BETA_1(doc, infoVersion);
                            iVersion = DMSchemaVersion.V0_1_BETA_1.UpdateNumber;
                        }

                        DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);
                        // Records the installed name and build in the document info. The
                        // newer-version branch below reads these same two strings back to show the
                        // user which build last touched the project.
                        infoDoc.SetString("sProjectVersion", Version.Name);
                        infoDoc.SetString("sProjectBuild", Version.Build);
                        infoDoc.Save();

                        tg.Assimilate();
                    }
                }
                else if (iVersion > iDocumentSchemaVersion)
                {
                    // Reached when the project was saved by a build with a higher schema number
                    // than this one.
                    DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);
                    string sExtra = "";
                    // The project's name and build lines are added only when they are non-empty.
                    // Each build line depends on its name line being present.
                    if (infoDoc.GetString("sProjectVersion") != "")
                    {
                        sExtra = sExtra + "\n\nProject " + infoDoc.GetString("sProjectVersion");
                        if (infoDoc.GetString("sProjectBuild") != "")
                        {
                            sExtra = sExtra + "\nProject " + infoDoc.GetString("sProjectBuild");
                        }
                    }
                    // The value returned tells which button was pressed. In the branches below, 1
                    // is the first (update) button, 2 is the second (send) button, and any other
                    // value means the dialog was closed another way.
                    int iDlgResult = DMUtil.DoTaskDialog(
                        "This project has been updated to a newer version of FireBIM.",
                        "Installed " + Version.Name + "\nInstalled " + Version.Build + sExtra + "\n\n" +
                        "Press the \"Update\" button first.\nThis button will confirm you are running the latest version of the software.\nInstall the latest version if it is not already installed.\n\n" +
                        "Press the \"Send\" button second.\nThis button will prepare an email to send to DorleRa support.\nIt will help us determine why your project is a more recent version than the one that is posted on our website."
                        , "Update (Press this button first)", "Send (Press this button second)", DMTaskDialogOptions.Right, true
                        );

                    if (iDlgResult == 1)
                    {
                        // The current form reference is cleared before Version.Check runs with its
                        // first argument set to true.
                        DMThread.currentForm = null;
                        Version.Check(true, doc.Application);
                    }
                    else if (iDlgResult == 2)
                    {
                        // Builds an email body with the project's stored version, the installed
                        // version and both sets of build strings, so support can compare them.
                        DMUtil.EmailTaskDialog(
                            "Project has been updated.", "", "FireBIM Version Error",
                            "***REVIT PROJECT VERSION ERROR***" +
                            "Project Document Version: " + iVersion.ToString() + "\n" +
                            "Installed Document Version: " + iDocumentSchemaVersion.ToString() + sExtra + "\n" +
                            "\n" +
                            "Installed " + Version.Name + "\n" +
                            "Installed " + Version.Build);
                    }
                    else
                    {
                        DMUtil.MessageBox("You cannot work in this project until this version error is resolved.");
                    }
                    // The document is not added to hashSchemasChecked here, so every later call
                    // repeats this check and shows the dialog again until the versions agree.
                    return false;
                }
            }
            // Reached after first-time initialisation, after an upgrade, or when the stored
            // version equals the installed one.
            hashSchemasChecked.Add(doc, true);
            return true;
        }

        /// <summary>
        /// Must run outside an open transaction, because it opens its own transactions; its caller
        /// wraps them in a transaction group. It stamps the version first, then copies the
        /// circuit-type table, then logs the new version number.
        /// </summary>
        private static void UpdateSchemaV0_1_BETA_1(Document doc, Entity infoVersion)
        {
            using (Transaction trans = new Transaction(doc, "trans"))
            {
                trans.Start();
                DataStorage configStorage = ElementInfo.GetDocumentDataStorage(doc);
                Schema schemaVersion = ElectricalSchemas.GetVersionSchema();
                // Writes through the Field object from the version schema into the entity the
                // caller already read, then stores that entity back on the data storage element.
                infoVersion.Set(schemaVersion.GetField("iVersion"), DMSchemaVersion.V0_1_BETA_1.UpdateNumber);
                configStorage.SetEntity(infoVersion);
                trans.Commit();
            }

            // Uses the version number just written as the input for the circuit-type copy, which
            // runs in a separate transaction.
            UpdateSchemaV0_1_BETA_1_CircuitType(doc);

            DMUtil.LogSchemaVersion(doc, DMSchemaVersion.V0_1_BETA_1.UpdateNumber);
            return;
        }

        /// <summary>
        /// Copies every row of the old circuit-type table into the new layout under the same row
        /// index. The new columns are seeded so existing circuits keep their labels.
        /// </summary>
        public static void UpdateSchemaV0_1_BETA_1_CircuitType(Document doc)
        {
            using (Transaction trans = new Transaction(doc, "trans"))
            {
                trans.Start();
                // DMTable wraps a map-based schema on the document: each field is a column keyed
                // by row index.
                DMTable tableOriginal = new DMTable(ElectricalSchemas.GetCircuitTypeSchema1(), doc);
                DMTable table = new DMTable(ElectricalSchemas.GetCircuitTypeSchema2(), doc);

                string output = "";

                List<double> dListFix = new List<double>();
                // The "sxCircuitType" map goes from a circuit-type key string to its integer row
                // index. Iterating it visits each row once, and the same index is reused in the
                // new table so row references stay valid.
                foreach (var charIndex in tableOriginal.GetMapIndex("sxCircuitType"))
                {
                    // An exception on one row skips the rest of that row's copies and its save.
                    // The loop then moves on to the next key.
                    try
                    {
                        string key = charIndex.Key;
                        Int32 iIndex = charIndex.Value;

                        string sName = tableOriginal.GetFieldString("sName", iIndex);
                        string sLabel = tableOriginal.GetFieldString("sLabel", iIndex);
                        string sSegmentFamily = tableOriginal.GetFieldString("sSegment_family", iIndex);
                        string sSegmentType = tableOriginal.GetFieldString("sSegment_type", iIndex);
                        string sCableType = tableOriginal.GetFieldString("sCableType", iIndex);
                        string sCableSize = tableOriginal.GetFieldString("sCableSize", iIndex);
                        bool bUpsizeForVoltageDrop = tableOriginal.GetFieldBool("bUpsizeForVoltageDrop", iIndex);
                        bool bCalculateVoltageDrop = tableOriginal.GetFieldBool("bCalculateVoltageDrop", iIndex);

                        Int32 iEolGraphicClassA = tableOriginal.GetFieldInt("iEolGraphicClassA", iIndex);
                        string sEolGraphicClassA = tableOriginal.GetFieldString("sEolGraphicClassA", iIndex);
                        string sEolTypeClassA = tableOriginal.GetFieldString("sEolTypeClassA", iIndex);
                        Int32 iEolGraphicClassB = tableOriginal.GetFieldInt("iEolGraphicClassB", iIndex);
                        string sEolGraphicClassB = tableOriginal.GetFieldString("sEolGraphicClassB", iIndex);
                        string sEolTypeClassB = tableOriginal.GetFieldString("sEolTypeClassB", iIndex);

                        string sEolDeviceLabel = tableOriginal.GetFieldString("sEolDeviceLabel", iIndex);

                        // The key map has the form key to index, so SetField here takes the key
                        // first. Every other column takes the index first, followed by the value.
                        table.SetField("sxCircuitType", key, iIndex);
                        table.SetField("sName", iIndex, sName);
                        table.SetField("sLabel", iIndex, sLabel);
                        // The new address prefix is seeded from the old label and the suffix from
                        // an empty string. For example, a row whose sLabel is "A" becomes
                        // sAddressPrefix "A" with sAddressSuffix "".
                        table.SetField("sAddressPrefix", iIndex, sLabel);  //sAddressPrefix
                        table.SetField("sAddressSuffix", iIndex, "");     //sAddressSuffix
                        table.SetField("sSegment_family", iIndex, sSegmentFamily);
                        table.SetField("sSegment_type", iIndex, sSegmentType);
                        table.SetField("sCableType", iIndex, sCableType);
                        table.SetField("sCableSize", iIndex, sCableSize);
                        table.SetField("bUpsizeForVoltageDrop", iIndex, bUpsizeForVoltageDrop);
                        table.SetField("bCalculateVoltageDrop", iIndex, bCalculateVoltageDrop);
                        table.SetField("iEolGraphicClassA", iIndex, iEolGraphicClassA);
                        table.SetField("sEolGraphicClassA", iIndex, sEolGraphicClassA);
                        table.SetField("sEolTypeClassA", iIndex, sEolTypeClassA);
                        table.SetField("iEolGraphicClassB", iIndex, iEolGraphicClassB);
                        table.SetField("sEolGraphicClassB", iIndex, sEolGraphicClassB);
                        table.SetField("sEolTypeClassB", iIndex, sEolTypeClassB);
                        table.SetField("sEolDeviceLabel", iIndex, sEolDeviceLabel);

                        table.SaveDuringTransaction();
                    }
                    catch (Exception)
                    {
                    }
                }

                trans.Commit();
            }
        }

        /// <summary>
        /// Read-only check that opens no transaction. It returns the stored flag only when the
        /// document has data storage and that storage carries the project flag entity; in every
        /// other case it returns false.
        /// </summary>
        public static bool CheckIfIsFireBIMProject(Document doc)
        {
            // The boolean arguments select whether the storage element is looked up and whether it
            // may be created. Here creation is disabled, so a project with no storage returns
            // false rather than being changed.
            DataStorage configStorage = ElementInfo.GetDocumentDataStorage(doc, true, false);
            if (configStorage == null) {
                //No document data storage
                //The project has not been initilaized
                return false;
            }
            Schema schemaIsFireBIMProject = ElectricalSchemas.GetIsFireBIMProjectSchema();
            if (schemaIsFireBIMProject == null) {
                //No schema
                //The project has not been initilaized
                return false;
            }
            Entity infoDocument = configStorage.GetEntity(schemaIsFireBIMProject);
            if (infoDocument.IsValid()){
                //Project has been initialzed and is a valid FireBIM project
                bool bIsFireBIMProject = infoDocument.Get<bool>(schemaIsFireBIMProject.GetField("bIsFireBIMProject"));
                return bIsFireBIMProject;
            }

            //Info is not valid.
            return false;
        }

        /// <summary>
        /// Writes the project flag onto the document's data storage inside its own transaction. It
        /// returns true when the flag is set or was already true, and false when storage cannot be
        /// reached or the commit fails.
        /// </summary>
        public static bool SetIsFireBIMProject(Document doc, bool bIsFireBIMProject){
            using (Transaction t = new Transaction(doc, "Initializing project for FireBIM"))
            {
                t.Start();
                string sError;
                // This overload is allowed to create the storage element and reports a reason
                // through sError. An empty sError with a null result rolls back silently.
                DataStorage d = ElementInfo.GetDocumentDataStorage(doc, true, true, out sError);
                if (d == null) {
                    if (sError != "") {
                        DMUtil.MessageBox("Error configuring project.\nUnable to connect to data storage.\n" + sError);
                    }
                    t.RollBack();
                    return false;
                }
                Schema schema = ElectricalSchemas.GetIsFireBIMProjectSchema();
                Entity e = d.GetEntity(schema);
                bool bProjectInfo = false;
                // When the storage element has no flag entity, the method falls back to an entity
                // kept on the ProjectInformation element. bProjectInfo records that fallback so
                // the already-set case below can commit instead of rolling back.
                if (!e.IsValid())
                {
                    if (doc.ProjectInformation != null) { 
                        e = doc.ProjectInformation.GetEntity(schema);
                        bProjectInfo = true;
                    }
                }
                if (!e.IsValid())
                {
                    e = new Entity(schema);
                }else{
                    bool bIsProjectCheck = e.Get<bool>(schema.GetField("bIsFireBIMProject"));
                    // If the flag is already true, nothing is written. The transaction is
                    // committed when the flag was found on ProjectInformation and rolled back when
                    // it was found on the storage element.
                    if (bIsProjectCheck)
                    {
                        if (bProjectInfo)
                        {
                            t.Commit();
                        }
                        else
                        {
                            t.RollBack();
                        }
                        return true;
                    }
                }

                // Whatever the entity's source, the value is stored on the data storage element.
                // An entity read from ProjectInformation is therefore also written onto the
                // storage element.
                e.Set(schema.GetField("bIsFireBIMProject"), bIsFireBIMProject);
                d.SetEntity(e);
                TransactionStatus status = t.Commit();

                // A commit that does not finish is treated as a worksharing conflict: the storage
                // element's checkout status is queried to name the user who holds it.
                if (status != TransactionStatus.Committed)
                {
                    string sUserCheckingOut;
                    WorksharingUtils.GetCheckoutStatus(doc, d.Id, out sUserCheckingOut);
                    // An empty owner name from the checkout query is replaced with a generic
                    // phrase so the message still reads correctly.
                    if (sUserCheckingOut == "") {
                        sUserCheckingOut = "Another user";
                    }
                    DMUtil.MessageBox("Project needs to be configured for FireBIM.\n\n" + sUserCheckingOut + " is modifying the project settings.\n\nThat user needs to \"Synchronize with Central\", then you need to \"Synchronize with Central\".");
                    return false;
                }

                return true;
            }

        }

        /// <summary>
        /// Returns the cached schema if one exists. Otherwise it looks the schema up by GUID and
        /// builds it only when nothing is registered yet. Once built, the schema's fields cannot
        /// change, so adding a field would need a new GUID.
        /// </summary>
        public static Schema GetIsFireBIMProjectSchema(){

            if (schemaIsFireBIMProject != null){
                return schemaIsFireBIMProject;
            }

            //Lets try to find our user defined config schema
            schemaIsFireBIMProject = Schema.Lookup(schemaIsFireBIMProjectGuid);

            if (schemaIsFireBIMProject == null){
                //Managed Elements Schema
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaIsFireBIMProjectGuid);
                // Public read and write access lets any add-in read and write entities of this
                // schema.
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetVendorId("FireBIM");
                schemaBuilder.SetSchemaName("FireBIM_IsProject");
                schemaBuilder.SetApplicationGUID(ApplicationID);
                schemaBuilder.AddSimpleField("bIsFireBIMProject", typeof(bool));

                //Create the schema, the arguments here need to be the same as input to SchemaBuilder later on.
                schemaIsFireBIMProject = schemaBuilder.Finish();
            }
            return schemaIsFireBIMProject;
        }

        /// <summary>
        /// Family counterpart of CheckDocumentSchemas. It returns an empty string on success and an
        /// error message otherwise, and it never upgrades: a family with a lower stored version
        /// passes unchanged.
        /// </summary>
        public static string CheckFamilySchemas(Document doc)
        {
            // An invalid or null document is rejected before the hashtable lookup, so it is never
            // recorded as checked.
            if (doc == null || !doc.IsValidObject)
                return "Family document is not valid.";

            if (hashSchemasChecked.Contains(doc)) return "";

            Schema schemaVersion = ElectricalSchemas.GetVersionSchema();
            Entity infoVersion = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schemaVersion);
            if (!infoVersion.IsValid())
            {
                //This family has not been initialzed for FireBIM yet.
                //Lets initialize it here.
                using (Transaction trans = new Transaction(doc, "Initializing family for FireBIM"))
                {
                    trans.Start();

                    //Set the Project Version Entity
                    infoVersion = new Entity(schemaVersion);
                    // New families are stamped with the family version counter, not the project
                    // one.
                    infoVersion.Set("iVersion", iFamilySchemaVersion);
                    ElementInfo.GetDocumentDataStorage(doc).SetEntity(infoVersion);
                    trans.Commit();

                }
            }
            else
            {
                //Check the version
                int iVersion = infoVersion.Get<int>("iVersion");
                // Only a newer family version is refused, and it is not recorded, so later calls
                // re-read it and return the same message.
                if (iVersion > iFamilySchemaVersion)
                {
                    return "Family has been updated to a newer version.\nUpdate your software to use this project.";
                }
            }
            // Reached after first-time stamping or when the stored version is at or below the
            // installed family version.
            hashSchemasChecked.Add(doc, true);
            return "";
        }

        /// <summary>
        /// Family counterpart of CheckIfIsFireBIMProject. It passes the same non-creating storage
        /// flags, and a missing storage element or entity gives false.
        /// </summary>
        public static bool CheckIfIsFireBIMFamily(Document doc)
        {
            DataStorage d = ElementInfo.GetDocumentDataStorage(doc, true, false);
            if (d == null) { return false; }

            Schema schemaIsFireBIMFamily = ElectricalSchemas.GetIsFireBIMFamilySchema();
            Entity e = d.GetEntity(schemaIsFireBIMFamily);
            if (e.IsValid())
            {
                bool bIsFireBIMFamily = e.Get<bool>(schemaIsFireBIMFamily.GetField("bIsFireBIMFamily"));
                return bIsFireBIMFamily;
            }

            return false;
        }

        /// <summary>
        /// Always writes the flag, creating the entity when the family storage element has none.
        /// Unlike SetIsFireBIMProject, it has no ProjectInformation fallback and no commit-status
        /// handling.
        /// </summary>
        public static void SetIsFireBIMFamily(Document doc, bool bIsFireBIMFamily)
        {
            using (Transaction t = new Transaction(doc, "Initializing family for FireBIM"))
            {
                t.Start();
                Schema schema = ElectricalSchemas.GetIsFireBIMFamilySchema();
                Entity e = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schema);
                if (!e.IsValid())
                {
                    e = new Entity(schema);
                }
                e.Set(schema.GetField("bIsFireBIMFamily"), bIsFireBIMFamily);

                ElementInfo.GetDocumentDataStorage(doc).SetEntity(e);
                t.Commit();

            }

        }

        /// <summary>
        /// Built with the same lookup-then-build pattern as the project flag schema, under its own
        /// GUID and schema name.
        /// </summary>
        public static Schema GetIsFireBIMFamilySchema()
        {

            if (schemaIsFireBIMFamily != null)
            {
                return schemaIsFireBIMFamily;
            }

            //Lets try to find our user defined config schema
            schemaIsFireBIMFamily = Schema.Lookup(schemaIsFireBIMFamilyGuid1);

            if (schemaIsFireBIMFamily == null)
            {
                //Managed Elements Schema
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaIsFireBIMFamilyGuid1);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetVendorId("FireBIM");
                schemaBuilder.SetSchemaName("FireBIM_IsFamily");
                schemaBuilder.SetApplicationGUID(ApplicationID);
                schemaBuilder.AddSimpleField("bIsFireBIMFamily", typeof(bool));

                //Create the schema, the arguments here need to be the same as input to SchemaBuilder later on.
                schemaIsFireBIMFamily = schemaBuilder.Finish();
            }
            return schemaIsFireBIMFamily;
        }



        /// <summary>
        /// Both the project and family version stamps use this single-field schema. The same
        /// "iVersion" integer is read against different counters depending on the kind of document.
        /// </summary>
        public static Schema GetVersionSchema()
        {
            if (schemaVersion != null)
            {
                return schemaVersion;
            }
            //Lets try to find our user defined schema
            schemaVersion = Schema.Lookup(schemaVersionGuid1);

            if (schemaVersion == null)
            {
                //Not found, so lets define one.
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaVersionGuid1);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetVendorId("FireBIM");
                schemaBuilder.SetSchemaName("FireBIM_Version");
                schemaBuilder.SetApplicationGUID(ApplicationID);

                //Add the fields
                schemaBuilder.AddSimpleField("iVersion", typeof(int));

                //Create the schema, the arguments here need to be the same as input to SchemaBuilder later on.
                schemaVersion = schemaBuilder.Finish();
            }

            return schemaVersion;
        }




        /// <summary>
        /// One entity of this schema holds four maps keyed by string, one per value type. Together
        /// they give an element a free-form bag of named values.
        /// </summary>
        public static Schema GetDataListsSchema()
        {

            if (schemaDataLists != null)
            {
                return schemaDataLists;
            }

            //Lets try to find our user defined schema
            schemaDataLists = Schema.Lookup(schemaDataListsGuid1);

            if (schemaDataLists == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaDataListsGuid1);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetVendorId("FireBIM");
                schemaBuilder.SetSchemaName("FireBIM_DataLists");
                schemaBuilder.SetApplicationGUID(ApplicationID);

                schemaBuilder.AddMapField("strings", typeof(string), typeof(string));
                schemaBuilder.AddMapField("ints", typeof(string), typeof(int));
                // A double-valued map field must have a spec; SpecTypeId.Custom is used, so
                // readers pass UnitTypeId.Custom when getting these values, as DataListsMessageBox
                // does.
                FieldBuilder fieldBuilder = schemaBuilder.AddMapField("doubles", typeof(string), typeof(double));
                fieldBuilder.SetSpec(SpecTypeId.Custom);
                schemaBuilder.AddMapField("bools", typeof(string), typeof(bool));

                schemaDataLists = schemaBuilder.Finish();
            }
            return schemaDataLists;
        }

        /// <summary>
        /// ElementId values are not mixed into the typed maps of GetDataListsSchema. They get a
        /// schema of their own, so they are read and written through a separate entity.
        /// </summary>
        public static Schema GetDataIdListsSchema()
        {

            if (schemaDataIdLists != null)
            {
                return schemaDataIdLists;
            }

            //Lets try to find our user defined schema
            schemaDataIdLists = Schema.Lookup(schemaDataIdListsGuid1);

            if (schemaDataIdLists == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaDataIdListsGuid1);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetVendorId("FireBIM");
                schemaBuilder.SetSchemaName("FireBIM_DataIdLists");
                schemaBuilder.SetApplicationGUID(ApplicationID);

                schemaBuilder.AddMapField("ids", typeof(string), typeof(ElementId));

                schemaDataIdLists = schemaBuilder.Finish();
            }
            return schemaDataIdLists;
        }



        /// <summary>
        /// Returns the element's existing data-lists entity. If the element is null, invalid or has
        /// no such entity, it returns a new empty entity that is attached to nothing; callers must
        /// call SetEntity on an element to keep any changes.
        /// </summary>
        public static Entity GetDataLists(Element e)
        {
            Schema schemaDataLists = ElectricalSchemas.GetDataListsSchema();

            if (e != null && e.IsValidObject)
            {
                if (schemaDataLists == null || !schemaDataLists.IsValidObject)
                {
                    string name = schemaDataLists.SchemaName;
                }
                // Entity.IsValid is false when the element carries no entity of this schema.
                Entity entityDataLists = e.GetEntity(schemaDataLists);
                if (entityDataLists.IsValid())
                {
                    return entityDataLists;
                }
            }

            return new Entity(schemaDataLists);
        }

        /// <summary>
        /// Same contract as GetDataLists, applied to the ElementId map schema.
        /// </summary>
        public static Entity GetDataIdLists(Element e)
        {
            Schema schemaDataIdLists = ElectricalSchemas.GetDataIdListsSchema();

            if (e != null && e.IsValidObject)
            {
                if (schemaDataIdLists == null || !schemaDataIdLists.IsValidObject)
                {
                    string name = schemaDataIdLists.SchemaName;
                }
                Entity entityDataIdLists = e.GetEntity(schemaDataIdLists);
                if (entityDataIdLists.IsValid())
                {
                    return entityDataIdLists;
                }
            }

            return new Entity(schemaDataIdLists);
        }





        /// <summary>
        /// Lets the user pick an element on a one-line diagram and shows the data lists of the
        /// model element it stands for. It first tries a model device and, when there is none, the
        /// model circuit.
        /// </summary>
        public static void ViewModelDataLists(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            ElementId idEntity = null;
            Element entity = null;

            try
            {
                // PickObject throws OperationCanceledException when the user cancels, and that
                // quietly ends the command. It throws InvalidOperationException when the active
                // view does not allow picking.
                Reference selectCenter = uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, "Select element to view:");
                idEntity = selectCenter.ElementId;
                entity = doc.GetElement(idEntity);

            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                DMUtil.MessageBox("You cannot run this command in the current view.");
                return;
            }


            //Case ONE: Selected on a 1 line device
            FamilyInstance fi1line = entity as FamilyInstance;
            // Only FamilyInstance selections are followed; any other element type ends the command
            // without output.
            if (fi1line == null) { }
            else
            {
                FamilyInstance fiModel = OneLineDiagram.DeviceModelFromOneLine(fi1line);
                if (fiModel == null)
                {
                    //Case TWO: Selected a circuit
                    ElectricalSystem electricalSystemModel = OneLineDiagram.CircuitModelFromOneLine(fi1line);
                    // When the selection maps to neither a device nor a circuit, the command
                    // returns without any message.
                    if (electricalSystemModel == null) { return; }
                    DataListsMessageBox(electricalSystemModel);
                } 
                    
                    
                    else
                {
                    DataListsMessageBox(fiModel);
                }
            }
        }




        /// <summary>
        /// Shows the data lists of a picked element. Cancelling the pick shows the lists on the
        /// document's data storage element instead.
        /// </summary>
        public static void ViewDataLists(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            ElementId idEntity = null;
            Element entity = null;

            try
            {
                Reference selectCenter = uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, "Select element to view:");
                idEntity = selectCenter.ElementId;
                entity = doc.GetElement(idEntity);

            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { entity = ElementInfo.GetDocumentDataStorage(uidoc.Document); }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                DMUtil.MessageBox("You cannot run this command in the current view.");
                return;
            }

            DataListsMessageBox(entity);
        }

        /// <summary>
        /// Gathers one line per stored value into a list, grouped under the headers Strings, Ints,
        /// Doubles, Bools and Ids. It then shows the list in a selection dialog. An element with no
        /// data-lists entity gets a plain message box instead.
        /// </summary>
        public static void DataListsMessageBox(Element e)
        {
            Schema schema = GetDataListsSchema();
            var entity = e.GetEntity(schema);


            if (entity.IsValid())
            {
                List<object> output = new List<object>();

                if (e.Id != null)
                {
                    output.Add("ID: " + e.Id.ToString());
                }
                Field fieldStrings = schema.GetField("strings");
                IDictionary<string, string> dictStrings = entity.Get<IDictionary<string, string>>(fieldStrings);
                output.Add("Strings:");
                foreach (KeyValuePair<string, string> string_Iterator in dictStrings)
                {
                    output.Add("    " + string_Iterator.Key + ": " + string_Iterator.Value);
                }

                Field fieldInts = schema.GetField("ints");
                IDictionary<string, int> dictInts = entity.Get<IDictionary<string, int>>(fieldInts);
                output.Add("Ints:");
                foreach (KeyValuePair<string, int> pair in dictInts)
                {
                    output.Add("    " + pair.Key + ": " + pair.Value.ToString());
                }

                Field fieldDoubles = schema.GetField("doubles");
                // The doubles map was built with the Custom spec, so it must be read with
                // UnitTypeId.Custom. Reading it without a unit would not match the field's spec.
                var dictDbl = entity.Get<IDictionary<string, double>>(fieldDoubles, UnitTypeId.Custom);
                output.Add("Doubles:");
                foreach (KeyValuePair<string, double> pair in dictDbl)
                {
                    output.Add("    " + pair.Key + ": " + pair.Value.ToString());
                }

                Field fieldBools = schema.GetField("bools");
                var dictBool = entity.Get<IDictionary<string, bool>>(fieldBools);
                output.Add("Bools:");
                foreach (KeyValuePair<string, bool> pair in dictBool)
                {
                    output.Add("    " + pair.Key + ": " + pair.Value.ToString());
                }

                // The Ids header is always added. Its entries come from the separate id-list
                // entity and appear only when the element carries one.
                output.Add("Ids:");


                var schemaIds = GetDataIdListsSchema();
                var entityIds = e.GetEntity(schemaIds);
                if (entityIds.IsValid())
                {
                    Field fieldIds = schemaIds.GetField("ids");
                    IDictionary<string, ElementId> dictIds = entityIds.Get<IDictionary<string, ElementId>>(fieldIds);
                    foreach (KeyValuePair<string, ElementId> pair in dictIds)
                    {
                        output.Add("    " + pair.Key + ": " + pair.Value.ToString());
                    }
                }
                // The output list is handed to the view model's TheList before the form is
                // constructed and shown modally.
                var listModel = new ZallaNix.UIForm.SelectFromListModel();
                var vm = new ZallaNix.UIForm.SelectFromListViewModel(listModel);
                vm.TheList = output;
                var form = new ZallaNix.UIForm.SelectFromList("Data Lists", "Data", "DataLists", vm);
                form.ShowDialog();
            }
            else {
                DMUtil.MessageBox("No DataList on selected element.\n\n" + "ID: " + e.Id.ToString() + "\n");
            }
        }




        /// <summary>
        /// Collects every element in the document that carries a data-lists entity and shows one
        /// message box per element. Despite the method name, it does not filter to family elements.
        /// </summary>
        public static void ViewFamilyDataLists(UIDocument uidoc)
        {

            Document doc = uidoc.Document;
            Schema schema = GetDataListsSchema();

            FilteredElementCollector v = new FilteredElementCollector(doc);
            // ExtensibleStorageFilter keeps only elements that have an entity of the given schema
            // GUID, so the loop visits just those elements.
            v.WherePasses(new ExtensibleStorageFilter(schema.GUID));

            foreach (Element e in v.ToElements())
            {
                var entity = e.GetEntity(schema);


                if (entity.IsValid())
                {
                    string output = "ID: " + e.Id.ToString() + "\n";
                    

                    Field fieldStrings = schema.GetField("strings");
                    IDictionary<string, string> dictStrings = entity.Get<IDictionary<string, string>>(fieldStrings);
                    output += "\nStrings:\n";
                    foreach (KeyValuePair<string, string> pair in dictStrings)
                    {
                        output += "\n    " + pair.Key + ": " + pair.Value;
                    }
                    // A blank line is added after a section only when it had entries. This keeps
                    // empty sections compact in the message text.
                    if (dictStrings.Count > 0) { output += "\n"; }

                    Field fieldInts = schema.GetField("ints");
                    IDictionary<string, int> dictInts = entity.Get<IDictionary<string, int>>(fieldInts);
                    output += "\nInts:\n";
                    foreach (KeyValuePair<string, int> pair in dictInts)
                    {
                        output += "\n    " + pair.Key + ": " + pair.Value.ToString();
                    }
                    if (dictInts.Count > 0) { output += "\n"; }

                    Field fieldDoubles = schema.GetField("doubles");
                    var dictDbl = entity.Get<IDictionary<string, double>>(fieldDoubles, UnitTypeId.Custom);
                    output += "\nDoubles:\n";
                    foreach (KeyValuePair<string, double> pair in dictDbl)
                    {
                        output += "\n    " + pair.Key + ": " + pair.Value.ToString();
                    }
                    if (dictDbl.Count > 0) { output += "\n"; }

                    Field fieldBools = schema.GetField("bools");
                    var dictBool = entity.Get<IDictionary<string, bool>>(fieldBools);
                    output += "\nBools:\n";
                    foreach (KeyValuePair<string, bool> pair in dictBool)
                    {
                        output += "\n    " + pair.Key + ": " + pair.Value.ToString();
                    }
                    if (dictBool.Count > 0) { output += "\n"; }

                    output += "\nIds:\n";

                    var schemaIds = GetDataIdListsSchema();
                    var entityIds = e.GetEntity(schemaIds);
                    if (entityIds.IsValid())
                    {
                        Field fieldIds = schemaIds.GetField("ids");
                        IDictionary<string, ElementId> dictIds = entityIds.Get<IDictionary<string, ElementId>>(fieldIds);
                        foreach (KeyValuePair<string, ElementId> pair in dictIds)
                        {
                            output += "\n    " + pair.Key + ": " + pair.Value.ToString();
                        }
                    }

                    // One message box per element is shown in turn, so a document with many tagged
                    // elements produces many dialogs in a row.
                    DMUtil.MessageBox(output);
                }
                else
                {
                    DMUtil.MessageBox("No DataList on selected element.\n\n" + "ID: " + e.Id.ToString() + "\n");
                }


            }
        }


        #endregion // Common

        /// <summary>
        /// Returns the schema stored in the given table under the document when it is present and
        /// non-null. Otherwise it falls back to Schema.Lookup by GUID, which yields null if no
        /// schema with that GUID is registered. It never adds anything to the table.
        /// </summary>
        public static Schema GetSchema(Hashtable _hashSchema, Guid _hashGuid, Document _doc)
        {
            try
            {
                // A Hashtable returns null for a missing key, so the cast gives null and the code
                // falls through to the lookup. InvalidObjectException from a stale Revit object
                // also leads to the lookup.
                Schema s = (Schema)_hashSchema[_doc];
                if (s != null) { return s; }
            }
            catch (Autodesk.Revit.Exceptions.InvalidObjectException)
            {
            }
            return Schema.Lookup(_hashGuid);
        }   

        #region Circuit Types

        /// <summary>
        /// Current circuit-type schema for callers that do not need a specific version. Migration
        /// code calls GetCircuitTypeSchema1 and GetCircuitTypeSchema2 directly.
        /// </summary>
        public static Schema GetCircuitTypeSchema() {
            return GetCircuitTypeSchema2();
        }

        /// <summary>
        /// Built under schemaCircuitTypeGuid3. Its fields match GetCircuitTypeSchema1 plus the two
        /// address columns, so the migration can copy every old column by name.
        /// </summary>
        public static Schema GetCircuitTypeSchema2()
        {
            if (schemaCircuitType2 != null)
            {
                return schemaCircuitType2;
            }

            //Lets try to find our user defined schema
            schemaCircuitType2 = Schema.Lookup(schemaCircuitTypeGuid3);

            if (schemaCircuitType2 == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaCircuitTypeGuid3);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetVendorId("FireBIM");
                schemaBuilder.SetSchemaName(FireSchemas.GetSchemaName("CircuitType2"));
                schemaBuilder.SetApplicationGUID(ElectricalSchemas.ApplicationID);

                // "sxCircuitType" maps each type key to its row index. Every other field maps that
                // index to one column value, so the same index read from each map gives one
                // circuit type.
                schemaBuilder.AddMapField("sxCircuitType", typeof(string), typeof(int));
                schemaBuilder.AddMapField("sName", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sLabel", typeof(int), typeof(string));

                // These two columns exist only in this layout. For migrated rows they are filled
                // in UpdateSchemaV0_1_BETA_1_CircuitType.
                schemaBuilder.AddMapField("sAddressPrefix", typeof(int), typeof(string));  //sAddressPrefix
                schemaBuilder.AddMapField("sAddressSuffix", typeof(int), typeof(string));  //sAddressSuffix

                schemaBuilder.AddMapField("sSegment_family", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sSegment_type", typeof(int), typeof(string));

                schemaBuilder.AddMapField("sCableType", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sCableSize", typeof(int), typeof(string));
                schemaBuilder.AddMapField("bUpsizeForVoltageDrop", typeof(int), typeof(bool));
                schemaBuilder.AddMapField("bCalculateVoltageDrop", typeof(int), typeof(bool));

                schemaBuilder.AddMapField("iEolGraphicClassA", typeof(int), typeof(int));
                schemaBuilder.AddMapField("sEolGraphicClassA", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sEolTypeClassA", typeof(int), typeof(string));

                schemaBuilder.AddMapField("iEolGraphicClassB", typeof(int), typeof(int));
                schemaBuilder.AddMapField("sEolGraphicClassB", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sEolTypeClassB", typeof(int), typeof(string));

                schemaBuilder.AddMapField("sEolDeviceLabel", typeof(int), typeof(string));


                schemaCircuitType2 = schemaBuilder.Finish();
            }

            return schemaCircuitType2;
        }

        /// <summary>
        /// Older circuit-type layout, built under schemaCircuitTypeGuid2 when no schema with that
        /// GUID is registered. It is read as the source table during migration.
        /// </summary>
        public static Schema GetCircuitTypeSchema1()
        {
            if (schemaCircuitType != null)
            {
                return schemaCircuitType;
            }

            //Lets try to find our user defined schema
            schemaCircuitType = Schema.Lookup(schemaCircuitTypeGuid2);

            if (schemaCircuitType == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaCircuitTypeGuid2);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetVendorId("FireBIM");
                schemaBuilder.SetSchemaName(FireSchemas.GetSchemaName("CircuitType"));
                schemaBuilder.SetApplicationGUID(ElectricalSchemas.ApplicationID);

                schemaBuilder.AddMapField("sxCircuitType", typeof(string), typeof(int));
                schemaBuilder.AddMapField("sName", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sLabel", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sSegment_family", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sSegment_type", typeof(int), typeof(string));

                schemaBuilder.AddMapField("sCableType", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sCableSize", typeof(int), typeof(string));
                schemaBuilder.AddMapField("bUpsizeForVoltageDrop", typeof(int), typeof(bool));
                schemaBuilder.AddMapField("bCalculateVoltageDrop", typeof(int), typeof(bool));

                schemaBuilder.AddMapField("iEolGraphicClassA", typeof(int), typeof(int));
                schemaBuilder.AddMapField("sEolGraphicClassA", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sEolTypeClassA", typeof(int), typeof(string));

                schemaBuilder.AddMapField("iEolGraphicClassB", typeof(int), typeof(int));
                schemaBuilder.AddMapField("sEolGraphicClassB", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sEolTypeClassB", typeof(int), typeof(string));

                schemaBuilder.AddMapField("sEolDeviceLabel", typeof(int), typeof(string));


                schemaCircuitType = schemaBuilder.Finish();
            }

            return schemaCircuitType;
        }




        #endregion

        #region Wire Sizes

        /// <summary>
        /// Current wire-size group schema for callers that do not need a specific version.
        /// </summary>
        public static Schema GetWireSizeGroupSchema() {
            return GetWireSizeGroupSchema1();
        }

        /// <summary>
        /// A two-field table: "sxWireSizeGroup" maps a group key to its row index, and "sName" maps
        /// the index to the group name.
        /// </summary>
        public static Schema GetWireSizeGroupSchema1()
        {
            if (schemaWireSizeGroup != null)
            {
                return schemaWireSizeGroup;
            }

            //Lets try to find our user defined schema
            schemaWireSizeGroup = Schema.Lookup(schemaWireSizeGroupGuid1);

            if (schemaWireSizeGroup == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaWireSizeGroupGuid1);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetVendorId("DMRT");
                schemaBuilder.SetSchemaName("FIREBIM_WireSizeGroup1");
                schemaBuilder.SetApplicationGUID(ElectricalSchemas.ApplicationID);

                schemaBuilder.AddMapField("sxWireSizeGroup", typeof(string), typeof(int));
                schemaBuilder.AddMapField("sName", typeof(int), typeof(string));

                schemaWireSizeGroup = schemaBuilder.Finish();
            }
            return schemaWireSizeGroup;
        }






        /// <summary>
        /// Current wire-size schema for callers that do not need a specific version.
        /// </summary>
        public static Schema GetWireSizeSchema() {
            return GetWireSizeSchema1();
        }




        /// <summary>
        /// Built under schemaWireSizeGuid2. It uses the same key-to-index plus index-to-value
        /// layout as the other tables. Its "sxWireSizeGroup" column holds a group key string rather
        /// than an index.
        /// </summary>
        public static Schema GetWireSizeSchema1()
        {
            if (schemaWireSize != null)
            {
                return schemaWireSize;
            }

            //Lets try to find our user defined schema
            schemaWireSize = Schema.Lookup(schemaWireSizeGuid2);

            if (schemaWireSize == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaWireSizeGuid2);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetVendorId("DMRT");
                schemaBuilder.SetSchemaName("FIREBIM_WireSize1");
                schemaBuilder.SetApplicationGUID(ElectricalSchemas.ApplicationID);

                //To easily identify the wire sizes using Data Lists
                schemaBuilder.AddMapField("sxWireSize", typeof(string), typeof(int));
                schemaBuilder.AddMapField("sName", typeof(int), typeof(string));
                schemaBuilder.AddMapField("sxWireSizeGroup", typeof(int), typeof(string));


                //For circuit wire sizing and voltage drop calculations
                schemaBuilder.AddMapField("sLabel", typeof(int), typeof(string));
                // dArea uses the Area spec, so its values must be read and written with an area
                // unit. dAreaConductor and dZ use the Custom spec and are read with
                // UnitTypeId.Custom.
                FieldBuilder fieldBuilderArea = schemaBuilder.AddMapField("dArea", typeof(int), typeof(double));
                fieldBuilderArea.SetSpec(SpecTypeId.Area);
                FieldBuilder fieldBuilderAreaConductor = schemaBuilder.AddMapField("dAreaConductor", typeof(int), typeof(double));
                fieldBuilderAreaConductor.SetSpec(SpecTypeId.Custom);
                FieldBuilder fieldBuilderZ = schemaBuilder.AddMapField("dZ", typeof(int), typeof(double));
                fieldBuilderZ.SetSpec(SpecTypeId.Custom);

                schemaWireSize = schemaBuilder.Finish();
            }
            return schemaWireSize;
        }







        #endregion

        #endregion //Document Schemas
    }

}
