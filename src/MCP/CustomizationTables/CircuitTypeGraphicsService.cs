using System.Linq;

namespace ZallaNix.MCP.CustomizationTables
{
	/// <summary>
	/// Circuit Types graphics for a circuitType target: the feeder segment graphic and the
	/// class A / class B end-of-line graphics of one named circuit type.
	///   - feederSegment rows = OneLineDiagram.FeederGraphics.SegmentGraphicList, grouped by
	///     SegmentGroupList;
	///   - end-of-line rows = OneLineDiagram.EquipmentGraphics.OneLineListEndOfLine, grouped by
	///     the ENDOFLINE groups of EquipmentGraphics.GroupList;
	///   - types = EquipmentGraphics.TypeList(File) / FeederGraphics.TypeList(File).
	/// Modes are Default (0), Custom (1) and None (2, end-of-line only); a mode stores an empty
	/// file and type.
	/// </summary>
	internal static class CircuitTypeGraphicsService
	{
		private const string ModeDefault = "Default";
		private const string ModeNone = "None";

		/// <summary>Feeder schema key for a circuitType's class-A end-of-line graphic; any other
		/// end-of-line slot is class B.</summary>
		private const string EolSlotKey = "classAEol";

		/// <summary>
		/// Loads the equipment and feeder graphics catalogues for the document.
		/// </summary>
		private static void EnsureLoaded(Autodesk.Revit.DB.Document doc)
		{
			OneLineDiagram.EquipmentGraphics.Load(doc);
			OneLineDiagram.FeederGraphics.Load(doc);
		}

		/// <summary>Catalogue rows for a slot as (graphic, file, group): feederSegment -> the feeder
		/// segment graphics; any other slot -> the end-of-line graphics, grouped by ENDOFLINE
		/// groups only.</summary>
		private static System.Collections.Generic.List<System.Tuple<string, string, string>> GraphicsFor(
			Autodesk.Revit.DB.Document doc, string slot)
		{
			EnsureLoaded(doc);
			var rows = new System.Collections.Generic.List<System.Tuple<string, string, string>>();
			if (slot == "feederSegment")
			{
				var byId = OneLineDiagram.FeederGraphics.SegmentGroupList == null ? new System.Collections.Generic.Dictionary<int, string>()
					: OneLineDiagram.FeederGraphics.SegmentGroupList.ToDictionary(g => g.Id, g => g.Name);
				if (OneLineDiagram.FeederGraphics.SegmentGraphicList != null)
					foreach (var o in OneLineDiagram.FeederGraphics.SegmentGraphicList)
						rows.Add(System.Tuple.Create(o.Name, o.File, byId.TryGetValue(o.GroupId, out var nm) ? nm : "Unknown"));
			}
			else
			{
				var byId = OneLineDiagram.EquipmentGraphics.GroupList == null ? new System.Collections.Generic.Dictionary<int, string>()
					: OneLineDiagram.EquipmentGraphics.GroupList.Where(x => x.Type == OneLineDiagram.EquipmentGraphics.Group.GroupType.ENDOFLINE).ToDictionary(g => g.Id, g => g.Name);
				if (OneLineDiagram.EquipmentGraphics.OneLineListEndOfLine != null)
					foreach (var o in OneLineDiagram.EquipmentGraphics.OneLineListEndOfLine)
						rows.Add(System.Tuple.Create(o.Name, o.File, byId.TryGetValue(o.GroupId, out var nm) ? nm : "Unknown"));
			}
			return rows;
		}

		/// <summary>Valid types for a (slot, file) pair.</summary>
		private static System.Collections.Generic.List<string> TypesFor(Autodesk.Revit.DB.Document doc, string slot, string file)
			=> slot == "feederSegment"
				? (OneLineDiagram.FeederGraphics.TypeList(file, doc) ?? new System.Collections.Generic.List<string>())
				: (OneLineDiagram.EquipmentGraphics.TypeList(file, doc) ?? new System.Collections.Generic.List<string>());

		/// <summary>
		/// Returns the canonical key spelling from SlotKeys for a case-insensitive, trimmed match,
		/// so later plain == comparisons with "feederSegment" and EolSlotKey hold.
		/// </summary>
		internal static string ResolveSlot(string slot)
		{
			if (string.IsNullOrWhiteSpace(slot))
				throw CustomizationCommon.BadArg("slot is required for a circuitType target: feederSegment, classAEol or classBEol.", null);
			foreach (var k in SlotKeys)
				if (string.Equals(k, slot.Trim(), System.StringComparison.OrdinalIgnoreCase)) return k;
			throw CustomizationCommon.BadArg("Unknown slot '" + slot + "'. For a circuitType: " + string.Join(", ", SlotKeys) + ".", null);
		}

		/// <summary>Finds the named circuit type through CircuitTypeService.LoadAll, or refuses with
		/// CircuitTypeNotFound listing the existing names.</summary>
		private static CircuitTypeModel Find(Autodesk.Revit.DB.Document doc, string circuitType)
		{
			var all = CircuitTypeService.LoadAll(doc);
			var m = all.FirstOrDefault(x => string.Equals(x.Name, circuitType, System.StringComparison.OrdinalIgnoreCase));
			if (m == null)
				throw CustomizationCommon.Refuse("CircuitTypeNotFound",
					"No circuit type named '" + circuitType + "'. Existing: " + string.Join(", ", all.Select(x => x.Name).ToArray()) + ".");
			return m;
		}

		/// <summary>
		/// Declared after ResolveSlot but initialised with the class, before any method runs;
		/// ResolveSlot builds its error text from this order.
		/// </summary>
		public static readonly System.Collections.Generic.IReadOnlyList<string> SlotKeys
			= new System.Collections.Generic.List<string> { "feederSegment", "classAEol", "classBEol" };

		/// <summary>list_riser_graphics target=circuitType: the complete graphic list for the slot,
		/// plus the named type's current selection and the modes the slot accepts.</summary>
		public static Newtonsoft.Json.Linq.JObject ListGraphics(Autodesk.Revit.DB.Document doc, string circuitType, string slotKey)
		{
			string slot = ResolveSlot(slotKey);
			// Only checks existence; CurrentJson looks the type up again through Find.
			Find(doc, circuitType); // existence check
			var graphics = new Newtonsoft.Json.Linq.JArray();
			foreach (var g in GraphicsFor(doc, slot))
				graphics.Add(new Newtonsoft.Json.Linq.JObject { ["group"] = g.Item3, ["graphic"] = g.Item1, ["file"] = g.Item2 });

			var o = new Newtonsoft.Json.Linq.JObject
			{
				["circuitType"] = circuitType,
				["slot"] = slot,
				["graphics"] = graphics,
				["current"] = CurrentJson(doc, circuitType, slot)
			};
			if (slot == "feederSegment")
			{
				o["modes"] = new Newtonsoft.Json.Linq.JArray(ModeDefault);
				o["modesNote"] = "Pass graphic:'Default' to inherit the project's feeder segment graphic " +
					"(the dialog's 'Use project options setting'). Any other value sets that graphic on the circuit type.";
			}
			else
			{
				o["modes"] = new Newtonsoft.Json.Linq.JArray(new object[] { ModeDefault, ModeNone });
				o["modesNote"] = "Pass graphic:'Default' to inherit the project's end-of-line graphic, or graphic:'None' to draw none. " +
					"Any other value sets the graphic and switches the slot to Custom.";
			}
			return o;
		}

		/// <summary>
		/// The valid graphic types for one graphic (matched by name or file) of a slot.
		/// </summary>
		public static Newtonsoft.Json.Linq.JObject ListTypes(Autodesk.Revit.DB.Document doc, string circuitType, string slotKey, string graphic)
		{
			string slot = ResolveSlot(slotKey);
			Find(doc, circuitType);
			if (string.IsNullOrWhiteSpace(graphic))
				throw CustomizationCommon.BadArg("graphic is required (a name or file from list_riser_graphics).");

			var g = MatchGraphic(doc, slot, graphic);
			var types = new Newtonsoft.Json.Linq.JArray();
			foreach (var t in TypesFor(doc, slot, g.Item2)) types.Add(t);
			return new Newtonsoft.Json.Linq.JObject { ["circuitType"] = circuitType, ["slot"] = slot, ["graphic"] = g.Item1, ["file"] = g.Item2, ["types"] = types };
		}

		/// <summary>The graphic row matched by name, else by file, or REFUSE GraphicNotFound with
		/// the first 50 available names.</summary>
		private static System.Tuple<string, string, string> MatchGraphic(Autodesk.Revit.DB.Document doc, string slot, string graphic)
		{
			var rows = GraphicsFor(doc, slot);
			// A name match wins over a file match, so a graphic whose file text equals another
			// graphic's name resolves to the named one.
			var g = rows.FirstOrDefault(r => string.Equals(r.Item1, graphic, System.StringComparison.OrdinalIgnoreCase))
				?? rows.FirstOrDefault(r => string.Equals(r.Item2, graphic, System.StringComparison.OrdinalIgnoreCase));
			if (g == null)
				throw CustomizationCommon.Refuse("GraphicNotFound",
					$"No graphic '{graphic}' for slot '{slot}'. See list_riser_graphics.",
					new Newtonsoft.Json.Linq.JObject { ["available"] = new Newtonsoft.Json.Linq.JArray(rows.Select(r => r.Item1).Take(50).ToArray()) });
			return g;
		}

		/// <summary>set_riser_graphics target=circuitType. Result = list_riser_graphics(circuitType).current.</summary>
		public static Newtonsoft.Json.Linq.JObject Set(Autodesk.Revit.UI.UIDocument uidoc, string circuitType, string slotKey,
			string graphic, string type)
		{
			Autodesk.Revit.DB.Document doc = uidoc.Document;
			string slot = ResolveSlot(slotKey);
			if (string.IsNullOrWhiteSpace(graphic))
				throw CustomizationCommon.BadArg("graphic is required.");

			// The list is materialised so the model changed below is the same object passed to
			// SaveAll; finding the type again after loading would change a copy that is never
			// saved.
			var all = CircuitTypeService.LoadAll(doc).ToList();
			var m = all.FirstOrDefault(x => string.Equals(x.Name, circuitType, System.StringComparison.OrdinalIgnoreCase));
			if (m == null) throw CustomizationCommon.Refuse("CircuitTypeNotFound", "No circuit type named '" + circuitType + "'.");

			string gSan = graphic.Trim();
			var applied = new Newtonsoft.Json.Linq.JObject { ["circuitType"] = m.Name, ["slot"] = slot };

			// None is a mode only for end-of-line slots; on feederSegment the text "None" falls
			// through and is matched as a graphic name, and refused if no graphic has that name.
			bool isMode = string.Equals(gSan, ModeDefault, System.StringComparison.OrdinalIgnoreCase)
				|| (slot != "feederSegment" && string.Equals(gSan, ModeNone, System.StringComparison.OrdinalIgnoreCase));
			if (isMode)
			{
				bool setNone = string.Equals(gSan, ModeNone, System.StringComparison.OrdinalIgnoreCase);
				int mode = setNone ? 2 : 0;
				if (!string.IsNullOrWhiteSpace(type))
					throw CustomizationCommon.BadArg("type is not valid with graphic '" + gSan + "' — that selects a MODE, which has no graphic or type.");
				// Modes store an empty file and type. For feederSegment the mode value is ignored
				// by SetSlot, so an empty file and type is what makes the slot read back as
				// Default.
				SetSlot(m, slot, mode, "", "");
				applied["mode"] = setNone ? ModeNone : ModeDefault;
				applied["graphic"] = ""; applied["type"] = "";
			}
			else
			{
				var g = MatchGraphic(doc, slot, gSan);

				string chosenType = type;
				if (!string.IsNullOrWhiteSpace(chosenType))
				{
					// The type is checked against the types of the matched graphic's file, not its
					// name, and the catalogue spelling is stored in place of the caller's.
					var valid = TypesFor(doc, slot, g.Item2);
					var tn = valid.FirstOrDefault(t => string.Equals(t, chosenType, System.StringComparison.OrdinalIgnoreCase));
					if (tn == null)
						throw CustomizationCommon.Refuse("GraphicTypeNotFound", $"'{chosenType}' is not a type of graphic '{g.Item1}'.",
							new Newtonsoft.Json.Linq.JObject { ["validTypes"] = new Newtonsoft.Json.Linq.JArray(valid.ToArray()) });
					chosenType = tn;
				}
				else
				{
					// An empty or absent type is treated as empty; for feederSegment the graphic's
					// first catalogue type is used, since an empty segment type reads back as Default.
					chosenType = slot == "feederSegment" ? (TypesFor(doc, slot, g.Item2).FirstOrDefault() ?? "") : "";
				}

				// An empty type is stored as is; for feederSegment (a graphic with no types) that
				// makes SegmentJson report the slot as Default even though a graphic file was set.
				SetSlot(m, slot, mode: 1, file: g.Item2, type: chosenType);
				applied["graphic"] = g.Item1;
				applied["file"] = g.Item2;
				applied["type"] = chosenType;
				applied["mode"] = slot == "feederSegment" && chosenType == "" ? ModeDefault : "Custom";
			}

			using (var tg = new Autodesk.Revit.DB.TransactionGroup(doc, "Set circuit type graphic"))
			{
				tg.Start();
				// SaveAll writes the whole list loaded above, so the changed model is saved
				// together with every other circuit type in one undoable step; on failure the
				// group is rolled back and the original exception is rethrown.
				try { CircuitTypeService.SaveAll(doc, all); tg.Assimilate(); }
				catch { try { tg.RollBack(); } catch { } throw; }
			}

			// CurrentJson reloads through CircuitTypeService.LoadAll, so the result reflects what
			// was saved rather than the in-memory model.
			var o = new Newtonsoft.Json.Linq.JObject { ["circuitType"] = m.Name, ["applied"] = applied, ["current"] = CurrentJson(doc, m.Name, slot) };
			
			return o;
		}

		/// <summary>Sets one circuit type's graphic for a named slot: feederSegment writes the
		/// segment file and type; an end-of-line slot writes the mode, file and type of class A
		/// or class B.</summary>
		private static void SetSlot(CircuitTypeModel m, string slot, int mode, string file, string type)
		{
			if (slot == "feederSegment")
			{
				m.SegmentFamily = file;
				m.SegmentType = type;
			}
			else if (slot == EolSlotKey)
			{
				m.iEolGraphicClassA = mode;
				m.sEolGraphicClassA = file;
				m.sEolTypeClassA = type;
			}
			else
			{
				m.iEolGraphicClassB = mode;
				m.sEolGraphicClassB = file;
				m.sEolTypeClassB = type;
			}
		}

		/// <summary>A segment object: an empty file or type is Default and reports the project's
		/// inherited graphic; otherwise Custom, with a warning when the file is not in the
		/// feeder graphics catalogue.</summary>
		internal static Newtonsoft.Json.Linq.JObject SegmentJson(Autodesk.Revit.DB.Document doc, CircuitTypeModel m)
		{
			var o = new Newtonsoft.Json.Linq.JObject
			{
				["mode"] = string.IsNullOrEmpty(m.SegmentFamily) || string.IsNullOrEmpty(m.SegmentType) ? ModeDefault : "Custom",
				["graphic"] = m.SegmentFamily ?? "",
				["type"] = m.SegmentType ?? ""
			};
			if (string.IsNullOrEmpty(m.SegmentFamily) || string.IsNullOrEmpty(m.SegmentType))
			{
				var doci = ElementInfo.GetDocumentInfo(doc);
				// The inherited values come from the document's project settings and fall back to
				// empty strings when absent.
				o["inherits"] = new Newtonsoft.Json.Linq.JObject
				{
					["graphic"] = doci.GetString("OLD_feeder_default_Fire") ?? "",
					["type"] = doci.GetString("OLD_feederType_default_Fire") ?? ""
				};
			}
			else if (!GraphicsFor(doc, "feederSegment").Any(g => string.Equals(g.Item2, m.SegmentFamily, System.StringComparison.OrdinalIgnoreCase)
				|| string.Equals(g.Item1, m.SegmentFamily, System.StringComparison.OrdinalIgnoreCase)))
			{
				o["warning"] = "'" + m.SegmentFamily + "' is not in " + OneLineDiagram.FeedersFileName + ", so the Circuit Types dialog " +
					"shows this type as 'Use project options setting' and set_riser_graphics cannot re-select it.";
			}
			return o;
		}

		private static Newtonsoft.Json.Linq.JObject CurrentJson(Autodesk.Revit.DB.Document doc, string circuitType, string slot)
		{
			var m = Find(doc, circuitType);
			if (slot == "feederSegment")
				return SegmentJson(doc, m);
			if (slot == EolSlotKey)
				return new Newtonsoft.Json.Linq.JObject { ["mode"] = CircuitTypeService.ModeName(m.iEolGraphicClassA), ["graphic"] = m.sEolGraphicClassA ?? "", ["type"] = m.sEolTypeClassA ?? "" };
			return new Newtonsoft.Json.Linq.JObject { ["mode"] = CircuitTypeService.ModeName(m.iEolGraphicClassB), ["graphic"] = m.sEolGraphicClassB ?? "", ["type"] = m.sEolTypeClassB ?? "" };
		}
	}
}
