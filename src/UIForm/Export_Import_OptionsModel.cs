/*
 * Holds the state behind the customization import/export dialog: the file path, and for each of
 * seven sections a pair of flags. Include records whether the user wants the section and DoesExist
 * whether it can be chosen. In import mode the constructor recalls the last path saved in the
 * document, anchors a bare file name to the document's folder and drops the path if no such file
 * exists. It then reads the file's header to learn which sections the file contains. In export
 * mode every section starts present and checked, and the path starts empty. SaveFileToProject
 * writes the path back under the same document key the constructor reads.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System.IO;


namespace ZallaNix.UIForm
{
    //=========================================================================================
    // Export_Import_OptionsModel
    public class Export_Import_OptionsModel
    {
        public Export_Import_OptionsModel(UIDocument uidoc, bool isImport = false)
        {
            Uidoc = uidoc;
            Doc = uidoc.Document;
            IsImport = isImport;
            FilePath = "";
            if (IsImport)
            {
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(Doc);
                string filePath = docInfo.GetString("sExportCustomizationFileName");
                // A missing stored value falls back to a fixed default file name.
                if (filePath == "")
                {
                    filePath = "syvaren-customization-export.fbimc";
                }
                FilePath = filePath;
                // GetDirectoryName returns an empty string for a bare name such as the default, so
                // that name is joined to DMUtil.GetDirectoryPath(Doc); a stored full path is kept
                // as is.
                if (Path.GetDirectoryName(FilePath) == "")
                {
                    FilePath = DMUtil.GetDirectoryPath(Doc) + "\\" + FilePath;
                }
                // Clearing the path keeps OK disabled until the user browses and makes
                // UpdateFromFile do nothing, so every section stays present and checked.
                if (!File.Exists(FilePath)) FilePath = "";
            }
            // All flags start true so that only UpdateFromFile can narrow them, and it does so
            // only for an import file that was found.
            Include_Options_General = true;
            Include_Options_Riser_Diagram = true;
            Include_Options_Circuits = true;
            Include_Options_Battery_Calculations = true;
            Include_Options_Voltage_Drop_Calculations = true;
            Include_Wires = true;
            Include_Circuit_Types = true;
            DoesExist_Options_General = true;
            DoesExist_Options_Riser_Diagram = true;
            DoesExist_Options_Circuits = true;
            DoesExist_Options_Battery_Calculations = true;
            DoesExist_Options_Voltage_Drop_Calculations = true;
            DoesExist_Wires = true;
            DoesExist_Circuit_Types = true;
            if (IsImport)
            {
                UpdateFromFile();
            }
        }



        //=========================================================================================
        // IsImport
        public bool IsImport { get; set; }



        //=========================================================================================
        // Doc
        public Document Doc { get; set; }



        //=========================================================================================
        // Uidoc
        public UIDocument Uidoc { get; set; }



        //=========================================================================================
        // FilePath
        public string FilePath { get; set; }



        //=========================================================================================
        // Include Booleans
        public bool Include_Options_General { get; set; }
        /// <summary>
        /// CheckIncludenExist keeps each Include flag false wherever its DoesExist partner is
        /// false.
        /// </summary>
        public bool DoesExist_Options_General { get; set; }

        public bool Include_Options_Riser_Diagram { get; set; }
        public bool DoesExist_Options_Riser_Diagram { get; set; }

        public bool Include_Options_Circuits { get; set; }
        public bool DoesExist_Options_Circuits { get; set; }

        public bool Include_Options_Battery_Calculations { get; set; }
        public bool DoesExist_Options_Battery_Calculations { get; set; }

        public bool Include_Options_Voltage_Drop_Calculations { get; set; }
        public bool DoesExist_Options_Voltage_Drop_Calculations { get; set; }

        public bool Include_Wires { get; set; }
        public bool DoesExist_Wires { get; set; }

        public bool Include_Circuit_Types { get; set; }
        public bool DoesExist_Circuit_Types { get; set; }


        //=========================================================================================
        // Save The File To The Project
        public void SaveFileToProject()
        {
            DMElementInfo docInfo = ElementInfo.GetDocumentInfo(Doc);
            DMElementInfo docInfo2 = ElementInfo.GetDocumentInfo(Doc);
            // Stores the path under the key the constructor reads, so the next import dialog
            // starts from it.
            docInfo2.SetString("sExportCustomizationFileName", FilePath);
            // SaveDuringTransaction is called without a transaction being opened here.
            docInfo2.SaveDuringTransaction();
        }



        //=========================================================================================
        // TunrOffDoesExist
        private void TurnOffDoesExist()
        {
            // Called before scanning a file, so only the sections the file lists end up present.
            DoesExist_Options_General = false;
            DoesExist_Options_Battery_Calculations = false;
            DoesExist_Options_Circuits = false;
            DoesExist_Options_Riser_Diagram = false;
            DoesExist_Options_Voltage_Drop_Calculations = false;
            DoesExist_Wires = false;
            DoesExist_Circuit_Types = false;
        }



        //=========================================================================================
        // CheckIncludeExist
        private void CheckIncludenExist()
        {
            // Unchecks every section the file lacks, so no section can stay checked while
            // disabled. This method never sets Include back to true, so after switching to a file
            // that offers the section again, it shows unchecked until the user checks it.
            if (!DoesExist_Options_General) Include_Options_General = false;
            if (!DoesExist_Options_Battery_Calculations) Include_Options_Battery_Calculations = false;
            if (!DoesExist_Options_Circuits) Include_Options_Circuits = false;
            if (!DoesExist_Options_Riser_Diagram) Include_Options_Riser_Diagram = false;
            if (!DoesExist_Options_Voltage_Drop_Calculations) Include_Options_Voltage_Drop_Calculations = false;
            if (!DoesExist_Wires) Include_Wires = false;
            if (!DoesExist_Circuit_Types) Include_Circuit_Types = false;
        }



        //=========================================================================================
        // UpdateFromFile()
        public void UpdateFromFile()
        {
            // Does nothing in export mode or when the path is empty or names no file, leaving the
            // flags as they were.
            if (IsImport && FilePath != "" && File.Exists(FilePath))
            {
                using (StreamReader file = new StreamReader(FilePath))
                {
                    // The first line is consumed as a header before any section tags are read.
                    int version = DMUtil.atoi(file.ReadLine());
                    TurnOffDoesExist();
                    // Reads pairs of lines: each "<INCLUDE>" line is followed by a section name.
                    // The scan stops at the first line in the tag position that isn't "<INCLUDE>",
                    // or at end of file, where ReadLine returns null. For example, "<INCLUDE>",
                    // "CABLE TYPES", "<INCLUDE>", "CIRCUIT TYPES" followed by any other line marks
                    // only Wires and Circuit_Types as present.
                    while (file.ReadLine() == INCLUDE_display)
                    {
                        string sType = file.ReadLine();
                        // A name that matches none of the seven display strings is skipped without
                        // error.
                        if (sType == Options_General_display)
                        {
                            DoesExist_Options_General = true;
                        }
                        if (sType == Options_Circuits_display)
                        {
                            DoesExist_Options_Circuits = true;
                        }
                        if (sType == Options_Riser_Diagram_display)
                        {
                            DoesExist_Options_Riser_Diagram = true;
                        }
                        if (sType == Options_Battery_Calculations_display)
                        {
                            DoesExist_Options_Battery_Calculations = true;
                        }
                        if (sType == Options_Voltage_Drop_Calculations_display)
                        {
                            DoesExist_Options_Voltage_Drop_Calculations = true;
                        }
                        if (sType == Wires_display)
                        {
                            DoesExist_Wires = true;
                        }
                        if (sType == Circuit_Types_display)
                        {
                            DoesExist_Circuit_Types = true;
                        }
                    }
                    // Runs after the scan, so sections absent from the file lose their checked
                    // state.
                    CheckIncludenExist();
                }
            }
        }



        //=========================================================================================
        // Display Contants
        public string Options_General_display
        {
            // These strings are the exact section names matched against lines of the file, so
            // changing one stops existing files from matching that section.
            get
            {
                return "OPTIONS GENERAL";
            }
        }

        public string Options_Riser_Diagram_display
        {
            get
            {
                return "OPTIONS RISER DIAGRAM";
            }
        }

        public string Options_Circuits_display
        {
            get
            {
                return "OPTIONS CIRCUITS";
            }
        }

        public string Options_Battery_Calculations_display
        {
            get
            {
                return "OPTIONS BATTERY CALCULATIONS";
            }
        }

        public string Options_Voltage_Drop_Calculations_display
        {
            get
            {
                return "OPTIONS VOLTAGE DROP CALCULATIONS";
            }
        }

        public string Wires_display
        {
            get
            {
                return "CABLE TYPES";
            }
        }

        public string Circuit_Types_display
        {
            get
            {
                return "CIRCUIT TYPES";
            }
        }

        public string INCLUDE_display
        {
            get
            {
                // The tag line that must precede each section name in the file header.
                return "<INCLUDE>";
            }
        }
    }
}
