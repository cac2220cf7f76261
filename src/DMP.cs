/*
 * Holds a fixed set of Guid identifiers, parsed once from string literals when the class is first
 * used. Some of them are also grouped into two circuit lists and one list of every identifier, and
 * most have a short read-only accessor. Static field initializers run in textual order, so every
 * list has to be declared below the fields it reads. Nothing here changes after start-up unless a
 * caller assigns one of the public fields.
 */
using System;
using System.Collections.Generic;




namespace ZallaNix { 
    /// <summary>
    /// Static class, so it has no instances and all state is shared process-wide; the first access
    /// to any member runs every initializer below.
    /// </summary>
    public static class DMP
    {

        /// <summary>
        /// Each field is parsed with the Guid(string) constructor during type initialization; a
        /// malformed literal would throw there, and every later access to this class would then
        /// fail with a TypeInitializationException.
        /// </summary>
        public static Guid SYVAREN_LastModified = new Guid("DCCAAD2F-D542-415A-97EF-54664414D5F3");
        /// <summary>
        /// The Length accessor does not return this field; it returns SYVAREN_Revit_Length instead.
        /// </summary>
        public static Guid SYVAREN_Length = new Guid("3F61ED71-6847-43A9-AD16-F9C78DFA4FC3");
        public static Guid SYVAREN_Type = new Guid("8D272DD2-DCA4-49E3-9B30-B00553BC597E");
        public static Guid SYVAREN_Cable = new Guid("2C444B21-497E-4A69-94F8-3A8F4CDAEFEE");
        public static Guid SYVAREN_Conductor = new Guid("A0972E75-DDDB-4509-B526-7D89329F9B2C");
        public static Guid SYVAREN_EndOfLineLabel = new Guid("F3767E25-08C5-4704-A8DD-696D9E91B4AA");
        /// <summary>
        /// The Class field goes in circuit_Text_Guid_List, while Class_Index on the next line goes
        /// in circuit_Number_Guid_List.
        /// </summary>
        public static Guid SYVAREN_Class = new Guid("28760C35-EE24-4FF2-9D96-BC2CB378289B");
        public static Guid SYVAREN_Class_Index = new Guid("CCB08C00-56FC-4682-B106-D50B72609A4F");
        /// <summary>
        /// AlarmLoad, StandbyLoad, SpeakerPower and StrobeOutputRating are in neither circuit list
        /// and have no accessor, so all_Guid_List is the only grouping that contains them.
        /// </summary>
        public static Guid SYVAREN_AlarmLoad = new Guid("0A2101E9-8BC5-4390-9D71-14F9770A8D20");
        public static Guid SYVAREN_StandbyLoad = new Guid("32AB52A6-BD93-4940-8B83-A33F4C289110");
        public static Guid SYVAREN_SpeakerPower = new Guid("D0CE2A31-0F36-4E17-9AE3-1CCC188189B3");
        public static Guid SYVAREN_StrobeOutputRating = new Guid("1818BE66-F914-433F-9A99-8DEE3396E612");

        /// <summary>
        /// Reached through the Device_Address accessor rather than an accessor named Address.
        /// </summary>
        public static Guid SYVAREN_Address = new Guid("EA20B0BC-3062-4FEA-82ED-1353DEC6F114");
        /// <summary>
        /// In neither circuit list; only all_Guid_List contains it.
        /// </summary>
        public static Guid SYVAREN_Mounting = new Guid("BC2C0144-BEE3-4F01-8DE0-36CEE1DF35B4");

        /// <summary>
        /// Has no accessor and is in neither circuit list, so code reaches it only through this
        /// field or all_Guid_List.
        /// </summary>
        public static Guid SYVAREN_Note = new Guid("91D71575-0964-4152-A610-357EBD8E2F76");

        /// <summary>
        /// Every field in this group except Type_Name has an accessor, named like the field without
        /// the SYVAREN_Revit_ prefix. None of these fields are in either circuit list.
        /// </summary>
        public static Guid SYVAREN_Revit_Circuit_Number = new Guid("C6D66EAD-BFBB-4887-A3EA-3E74DD8007B8");
        public static Guid SYVAREN_Revit_Comments = new Guid("EE150B82-F30D-44EB-A34A-1A8B9969ECC1");
        public static Guid SYVAREN_Revit_Elevation_from_Level = new Guid("F32AC9A8-AC1A-424C-8002-7ABAC1AC73EE");
        public static Guid SYVAREN_Revit_Enclosure = new Guid("8C247705-1E9A-4194-9301-AD63EC846460");
        public static Guid SYVAREN_Revit_Height = new Guid("A666AC45-831C-4386-8B03-BC110595DEA4");
        public static Guid SYVAREN_Revit_Length = new Guid("0189F78D-AB3F-4F6E-A99D-C7DC95524C7D");
        public static Guid SYVAREN_Revit_Location = new Guid("7FAA4863-2B35-4916-BAC0-9126D92011F3");
        public static Guid SYVAREN_Revit_Mark = new Guid("DF1CD44A-A48C-4008-BD0A-05D7FBB56AFA");
        public static Guid SYVAREN_Revit_Modifications = new Guid("1999AAFB-85A8-4B3B-B196-04D69DDD9165");
        public static Guid SYVAREN_Revit_Mounting = new Guid("6023B118-8F08-4728-B3AA-D927B9EEE913");
        /// <summary>
        /// Its accessor is Number_of_Elements, declared near the end of the class rather than in
        /// field order.
        /// </summary>
        public static Guid SYVAREN_Revit_Number_of_Elements = new Guid("E689B867-278B-489F-A3AE-74AFB80174D3"); 
        public static Guid SYVAREN_Revit_Panel = new Guid("60BCD22A-F6D0-4E86-8B3B-295AEEFA1FF9");
        public static Guid SYVAREN_Revit_Panel_Name = new Guid("9850381D-F145-4C5F-9C2E-AB3BA92C6CF7");
        public static Guid SYVAREN_Revit_PhaseCreatedIndex = new Guid("216CEDCF-0E90-43CA-8337-1A78E5B44E15");
        public static Guid SYVAREN_Revit_PhaseCreatedName = new Guid("7AD5A726-517D-4647-8B96-61C1780A733D");
        public static Guid SYVAREN_Revit_PhaseDemolishedIndex = new Guid("325F07D0-318E-46F5-9C1B-D32B5AE46B14");
        public static Guid SYVAREN_Revit_PhaseDemolishedName = new Guid("923B793B-166F-4856-AED2-7367CB4CB327");
        public static Guid SYVAREN_Revit_Schedule_Circuit_Notes = new Guid("54228540-0F4D-45D0-A92D-5CA80966CA62");
        public static Guid SYVAREN_Revit_Schedule_Footer_Notes = new Guid("C5A37F47-A25A-4780-900A-6BEE1F43FCB2");
        public static Guid SYVAREN_Revit_Schedule_Header_Notes = new Guid("B37C87D7-B541-4CFE-B51A-8174749913F6");
        public static Guid SYVAREN_Revit_Supply_From = new Guid("85975A14-297B-4A44-A5B9-7425D35B9F78");
        public static Guid SYVAREN_Revit_Type_Comments = new Guid("4A6C9FC6-E050-4E68-8BF1-D88F2AAE647F");
        public static Guid SYVAREN_Revit_Type_Mark = new Guid("D8E896D9-2CA4-4250-B1B4-A8A383D5A2CD");
        /// <summary>
        /// The last declared field. It is reachable only by this name or through all_Guid_List,
        /// since no accessor returns it.
        /// </summary>
        public static Guid SYVAREN_Revit_Type_Name = new Guid("EA239A93-6A3C-486D-BB8F-A1011240F230");

        /// <summary>
        /// Captures the current values of SYVAREN_Length and SYVAREN_Class_Index when the type
        /// initializes. Guid is a value type, so later assignments to those fields do not change
        /// this list. If this line moved above the fields it reads, it would capture Guid.Empty
        /// twice.
        /// </summary>
        public static List<Guid> circuit_Number_Guid_List = new List<Guid> { SYVAREN_Length, SYVAREN_Class_Index }; 
        /// <summary>
        /// Six entries, none shared with circuit_Number_Guid_List, so the two lists together cover
        /// 8 of the 15 fields outside the SYVAREN_Revit_ group. The list is a mutable
        /// List&lt;Guid&gt; that any caller can add to or clear.
        /// </summary>
        public static List<Guid> circuit_Text_Guid_List = new List<Guid> { SYVAREN_Type, SYVAREN_Cable, SYVAREN_Conductor, SYVAREN_EndOfLineLabel, SYVAREN_Class,  SYVAREN_LastModified };

        /// <summary>
        /// Every identifier declared above, each listed once: 39 entries, 15 ahead of the
        /// SYVAREN_Revit_ group and 24 within it. Its order differs from the declaration order:
        /// Address, Mounting and Note come before StandbyLoad. A new identifier has to be added
        /// here by hand, or anything that walks this list will skip it.
        /// </summary>
        public static List<Guid> all_Guid_List = new List<Guid> { SYVAREN_LastModified, 
                                                                    SYVAREN_Length, 
                                                                    SYVAREN_Type, 
                                                                    SYVAREN_Cable, 
                                                                    SYVAREN_Conductor, 
                                                                    SYVAREN_EndOfLineLabel, 
                                                                    SYVAREN_Class, 
                                                                    SYVAREN_Class_Index, 
                                                                    SYVAREN_AlarmLoad, 
                                                                    SYVAREN_Address, 
                                                                    SYVAREN_Mounting, 
                                                                    SYVAREN_Note, 
                                                                    SYVAREN_StandbyLoad, 
                                                                    SYVAREN_SpeakerPower,
                                                                    SYVAREN_StrobeOutputRating, 
                                                                    SYVAREN_Revit_Circuit_Number, 
                                                                    SYVAREN_Revit_Comments, 
                                                                    SYVAREN_Revit_Elevation_from_Level, 
                                                                    SYVAREN_Revit_Enclosure,
                                                                    SYVAREN_Revit_Height, 
                                                                    SYVAREN_Revit_Length, 
                                                                    SYVAREN_Revit_Location, 
                                                                    SYVAREN_Revit_Mark,
                                                                    SYVAREN_Revit_Modifications, 
                                                                    SYVAREN_Revit_Mounting, 
                                                                    SYVAREN_Revit_Number_of_Elements, 
                                                                    SYVAREN_Revit_Panel,
                                                                    SYVAREN_Revit_Panel_Name, 
                                                                    SYVAREN_Revit_PhaseCreatedIndex, 
                                                                    SYVAREN_Revit_PhaseCreatedName, 
                                                                    SYVAREN_Revit_PhaseDemolishedIndex,
                                                                    SYVAREN_Revit_PhaseDemolishedName,
                                                                    SYVAREN_Revit_Schedule_Circuit_Notes, 
                                                                    SYVAREN_Revit_Schedule_Footer_Notes, 
                                                                    SYVAREN_Revit_Schedule_Header_Notes, 
                                                                    SYVAREN_Revit_Supply_From,
                                                                    SYVAREN_Revit_Type_Comments, 
                                                                    SYVAREN_Revit_Type_Mark, 
                                                                    SYVAREN_Revit_Type_Name };

        /// <summary>
        /// Short accessors return the same values as the fields; most of them map to the
        /// SYVAREN_Revit_ group.
        /// </summary>
        public static Guid Comments { get { return SYVAREN_Revit_Comments; } }
        /// <summary>
        /// Each accessor reads its field on every call. If a public field is reassigned, the
        /// accessor follows the new value, while the lists keep the value captured at start-up.
        /// </summary>
        public static Guid Elevation_from_Level { get { return SYVAREN_Revit_Elevation_from_Level; } }
        public static Guid Panel { get { return SYVAREN_Revit_Panel; } }
        /// <summary>
        /// Returns SYVAREN_Revit_Circuit_Number, which does not appear in either circuit list
        /// despite its name.
        /// </summary>
        public static Guid Circuit_Number { get { return SYVAREN_Revit_Circuit_Number; } }
        public static Guid Enclosure { get { return SYVAREN_Revit_Enclosure; } }
        public static Guid Height { get { return SYVAREN_Revit_Height; } }
        public static Guid Location { get { return SYVAREN_Revit_Location; } }
        public static Guid Mark { get { return SYVAREN_Revit_Mark; } }
        /// <summary>
        /// As with every other accessor, it is get-only, but the field behind it is not readonly.
        /// </summary>
        public static Guid Modifications { get { return SYVAREN_Revit_Modifications; } }
        /// <summary>
        /// Mounting returns SYVAREN_Revit_Mounting, not SYVAREN_Mounting. SYVAREN_Mounting has no accessor.
        /// </summary>
        public static Guid Mounting { get { return SYVAREN_Revit_Mounting; } }
        /// <summary>
        /// Panel_Name and Panel return two different identifiers, SYVAREN_Revit_Panel_Name and
        /// SYVAREN_Revit_Panel.
        /// </summary>
        public static Guid Panel_Name { get { return SYVAREN_Revit_Panel_Name; } }
        public static Guid Schedule_Footer_Notes { get { return SYVAREN_Revit_Schedule_Footer_Notes; } }
        public static Guid Schedule_Header_Notes { get { return SYVAREN_Revit_Schedule_Header_Notes; } }
        public static Guid Supply_From { get { return SYVAREN_Revit_Supply_From; } }
        /// <summary>
        /// The four phase accessors come in index and name pairs, each backed by its own distinct
        /// field.
        /// </summary>
        public static Guid PhaseCreatedIndex { get { return SYVAREN_Revit_PhaseCreatedIndex; } }
        public static Guid PhaseCreatedName { get { return SYVAREN_Revit_PhaseCreatedName; } }
        public static Guid PhaseDemolishedIndex { get { return SYVAREN_Revit_PhaseDemolishedIndex; } }
        public static Guid PhaseDemolishedName { get { return SYVAREN_Revit_PhaseDemolishedName; } }
        /// <summary>
        /// Backed by the field declared between Mounting and Panel.
        /// </summary>
        public static Guid Number_of_Elements { get { return SYVAREN_Revit_Number_of_Elements; } }
        /// <summary>
        /// Schedule_Circuit_Notes sits apart from the header and footer note accessors above, but
        /// all three map one-to-one to their fields.
        /// </summary>
        public static Guid Schedule_Circuit_Notes { get { return SYVAREN_Revit_Schedule_Circuit_Notes; } }
        /// <summary>
        /// Length returns SYVAREN_Revit_Length, not the circuit field SYVAREN_Length that appears in
        /// circuit_Number_Guid_List.
        /// </summary>
        public static Guid Length { get { return SYVAREN_Revit_Length; } }
        /// <summary>
        /// Type_Comments and Type_Mark have accessors; their neighbouring field
        /// SYVAREN_Revit_Type_Name does not.
        /// </summary>
        public static Guid Type_Comments { get { return SYVAREN_Revit_Type_Comments; } }
        public static Guid Type_Mark { get { return SYVAREN_Revit_Type_Mark; } }
        /// <summary>
        /// Device_Address and LastModified are the only accessors that map to fields outside the
        /// SYVAREN_Revit_ group. Type_Name has no accessor.
        /// </summary>
        public static Guid Device_Address { get { return SYVAREN_Address; } }
        /// <summary>
        /// The only accessor whose value also appears in a circuit list, namely
        /// circuit_Text_Guid_List; every other accessor maps to a field that neither circuit list
        /// contains.
        /// </summary>
        public static Guid LastModified { get { return SYVAREN_LastModified; } }
    }
}
