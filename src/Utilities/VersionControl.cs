using System;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Selection;
using ZallaNix;
using System.Windows.Controls;

namespace ZallaNix.Utilities
{
    /// <summary>
    /// Version Object including major, minor and patch version
    /// </summary>
    public class VersionObject
    {
        /// <summary>
        /// Major, Minor and Patch are only used for display. UpdateNumber is the value that orders
        /// versions.
        /// </summary>
        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }
        public string CodeName { get; }
        public int UpdateNumber { get; }

        public VersionObject(int major, int minor, int patch, string codeName, int updateNumber)
        {
            Major = major;
            Minor = minor;
            Patch = patch;

            CodeName = codeName;

            UpdateNumber = updateNumber;
        }

        public override string ToString()
        {
            return $"{Major}.{Minor}.{Patch}";
        }

        /// <summary>
        /// Lets a version be compared as an Int32 through its UpdateNumber. For example, V1_1
        /// converts to 2 and V1_0 converts to 1, so V1_1 &gt; V1_0.
        /// </summary>
        public static implicit operator Int32(VersionObject version)
        {
            return version.UpdateNumber;
        }
    }

    /// <summary>
    /// Version of a document "PROJECTINFO" that holds all ElectroBIM information
    /// </summary>
    public class DMDocumentVersion: VersionObject
    {
        public DMDocumentVersion(int major, int minor, int patch, string codeName, int updateNumber) : base(major,minor,patch,codeName,updateNumber)
        {
        }

        /// <summary>
        /// The lastest version of the project version possible
        /// </summary>
        public static DMDocumentVersion Latest
        {
            get
            {
                // When a new version is added, Latest must be pointed at it, or documents will be
                // stamped with the older number.
                return DMDocumentVersion.V1_1;
            }
        }
        /// <summary>
        /// Version applied to Projects Initialized in ElectroBIM from v1.0 until pre-v1.1
        /// </summary>
        public static readonly DMDocumentVersion V1_0 = new DMDocumentVersion(1, 1, 1, "v1.0", 1);

        /// <summary>
        /// The dotted string is "1.1.2" although the code name is v1.1. Ordering relies only on the
        /// update number 2.
        /// </summary>
        public static readonly DMDocumentVersion V1_1 = new DMDocumentVersion(1, 1, 2, "v1.1", 2);
    }
    /// <summary>
    /// This is not the family version that was deprecated long ago. It is family version but instead of resetting to 1.0 this versions off of the Family Version element.
    /// </summary>
    public class DMFamilyVersion: VersionObject
    {
        public DMFamilyVersion(int major, int minor, int patch, string codeName, int updateNumber) : base(major, minor, patch, codeName, updateNumber)
        {
        }

        /// <summary>
        /// The lastest version of the project version possible
        /// </summary>
        public static DMFamilyVersion Latest
        {
            get
            {
                // Update numbers run 1 to 4 across INIT, V0_1, V0_1_BETA_1 and V0_1_BETA_2. INIT
                // and V0_1 share the dotted string 1.1.1 and differ only in update number.
                return DMFamilyVersion.V0_1_BETA_2;
            }
        }

        /// <summary>
        /// Version applied to Projects Initialized in ElectroBIM from v1.0 until pre-v1.1
        /// </summary>
        public static readonly DMFamilyVersion INIT = new DMFamilyVersion(1, 1, 1, "INIT",1);

        /// <summary>
        /// Version initialized in 2 families across the entirety of BETA.
        /// </summary>
        public static readonly DMFamilyVersion V0_1 = new DMFamilyVersion(1, 1, 1, "v1.0", 2);

        /// <summary>
        /// Version initialized in 2 families in BETA-1 as a safety check against old family version checks.
        /// </summary>
        public static readonly DMFamilyVersion V0_1_BETA_1 = new DMFamilyVersion(1, 1, 2, "v0.1 BETA 1", 3);

        /// <summary>
        /// v0.1 moving into BETA-2, where lighting fixture templates names use to be 'xxx.14" are changed to 'xxx' in name.
        /// </summary>
        public static readonly DMFamilyVersion V0_1_BETA_2 = new DMFamilyVersion(1, 1, 3, "v0.1 BETA 2", 4);

    }
    /// <summary>
    /// Version of a Panel that begins at v1.0 There were some changes to the schedule
    /// </summary>
    public class DMPanelVersion : VersionObject
    {
        public DMPanelVersion(int major, int minor, int patch, string codeName, int updateNumber) : base(major, minor, patch, codeName, updateNumber)
        {
        }

        /// <summary>
        /// The lastest version of the project version possible
        /// </summary>
        public static DMPanelVersion Latest
        {
            get
            {
                return DMPanelVersion.V1_1;
            }
        }

        /// <summary>
        /// Panels associated with v1.0
        /// </summary>
        public static readonly DMPanelVersion V1_0 = new DMPanelVersion(1, 1, 1, "v1.0", 1);

        /// <summary>
        /// Panels not on the schedule are delineated by the word "Center"
        /// </summary>
        public static readonly DMPanelVersion V1_1 = new DMPanelVersion(1, 1, 2, "v1.1", 2);
    }
    /// <summary>
    /// Circuit version is exclusively applied in BETA
    /// </summary>
    public class DMCircuitVersion : VersionObject
    {
        public DMCircuitVersion(int major, int minor, int patch, string codeName, int updateNumber) : base(major, minor, patch, codeName, updateNumber)
        {
        }

        /// <summary>
        /// The lastest version of the project version possible
        /// </summary>
        public static DMCircuitVersion Latest
        {
            get
            {
                return DMCircuitVersion.V0_1_BETA_2;
            }
        }

        /// <summary>
        /// Initial version in December 2024.
        /// </summary>
        public static readonly DMCircuitVersion V0_1 = new DMCircuitVersion(0, 1, 1, "v0.1", 1);

        /// <summary>
        /// Initial version in January 2024.
        /// </summary>
        public static readonly DMCircuitVersion V0_1_BETA_1 = new DMCircuitVersion(0, 1, 2, "v0.1 BETA-1", 2);

        /// <summary>
        /// Changes made to circuit fields list, addition of ixCircuit
        /// </summary>
        public static readonly DMCircuitVersion V0_1_BETA_2 = new DMCircuitVersion(0, 1, 3, "v0.1 BETA-2", 3);
    }

    /// <summary>
    /// Annotation group version is exclusively applied in BETA
    /// </summary>
    public class DMOneLineVersion : VersionObject
    {
        public DMOneLineVersion(int major, int minor, int patch, string codeName, int updateNumber) : base(major, minor, patch, codeName, updateNumber)
        {
        }

        /// <summary>
        /// The lastest version of the project version possible
        /// </summary>
        public static DMOneLineVersion Latest
        {
            get
            {
                return DMOneLineVersion.V1_0;
            }
        }

        /// <summary>
        /// Version applied to Projects Initialized in ElectroBIM on v1.0 release.
        /// </summary>
        public static readonly DMOneLineVersion V1_0 = new DMOneLineVersion(1, 1, 1, "v1.0", 1);
    }

    /// <summary>
    /// DMFamilyInstanceVersion is similar to DMFamilyVersion and is not the deprecated family instance version for families in v1.0 but instead used for Families in BETA-1 and beyond to operate in conjunction with DMFamilyVersion
    /// </summary>
    public class DMFamilyInstanceVersion : VersionObject
    {
        public DMFamilyInstanceVersion(int major, int minor, int patch, string codeName, int updateNumber) : base(major, minor, patch, codeName, updateNumber)
        {
        }

        /// <summary>
        /// The lastest version of the project version possible
        /// </summary>
        public static DMFamilyInstanceVersion Latest
        {
            get
            {
                // The update numbers here are 1, 2 and 3, while the dotted strings go from 1.1.1
                // down to 1.0.x. That makes the strings useless for ordering.
                return DMFamilyInstanceVersion.V1_0_BETA_2;
            }
        }

        /// <summary>
        /// Version applied to Projects Initialized in ElectroBIM on v1.0 Release. An update to the Panel Worksheet will correct this to v1.1
        /// </summary>
        public static readonly DMFamilyInstanceVersion V1_0 = new DMFamilyInstanceVersion(1, 1, 1, "v1.0", 1);

        /// <summary>
        /// Family Instances Initialized in January 2024.  The update ties DMFIV to DMFV
        /// </summary>
        public static readonly DMFamilyInstanceVersion V1_0_BETA_1 = new DMFamilyInstanceVersion(1, 0, 2, "v1_0_BETA_1", 2);

        /// <summary>
        /// Family Instances Initialized BETA-2 This is the first version with a one line setup and "uniSet" 
        /// </summary>
        public static readonly DMFamilyInstanceVersion V1_0_BETA_2 = new DMFamilyInstanceVersion(1, 0, 3, "v1_0_BETA_2", 3);
    }

    /// <summary>
    /// The update number is what separates schema versions: V0_1 is 1 and V0_1_BETA_1 is 2.
    /// </summary>
    public class DMSchemaVersion : VersionObject
    {
        public DMSchemaVersion(int major, int minor, int patch, string codeName, int updateNumber) : base(major,minor,patch,codeName,updateNumber)
        {
        }

        /// <summary>
        /// The lastest version of the project version possible
        /// </summary>
        public static DMSchemaVersion Latest
        {
            get
            {
                return DMSchemaVersion.V0_1_BETA_1;
            }
        }

        /// <summary>
        /// v0.1 version schema requirements for new addition of FrameType using Updater
        /// </summary>
        public static readonly DMSchemaVersion V0_1 = new DMSchemaVersion(0, 1, 1, "v0.1", 1);

        /// <summary>
        /// v0.1 BETA-1 version schema requirements for new circuit info requirements.
        /// </summary>
        public static readonly DMSchemaVersion V0_1_BETA_1 = new DMSchemaVersion(0, 1, 2, "v0.1 BETA 1", 2);
    }

}
