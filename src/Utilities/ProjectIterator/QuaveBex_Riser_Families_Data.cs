/*
 * Plain data classes that Json.NET fills from the family library files: a root holding the
 * "families" array, one entry per family, and the nested type grid, explicit types, connectors,
 * load specs and load-by tables. JsonProperty attributes bind the snake_case keys. A key absent
 * from the JSON leaves its property at its default, which is null for references and nullable
 * numbers. FamilyLibraryCopier reads only the source family, output name and output directory of
 * each entry.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.Utilities.ProjectIterator {
    internal class SyvarenLibraryRoot {
        [JsonProperty("families")] public List<SyvarenLibraryEntry> Families { get; set; }
    }

    /// <summary>
    /// Width, Height and Depth are nullable, so an omitted size stays null and is not read as 0.
    /// </summary>
    internal class SyvarenLibraryEntry {
        [JsonProperty("source_family")]    public string SourceFamily { get; set; }
        [JsonProperty("output_name")]      public string OutputName { get; set; }
        [JsonProperty("output_directory")] public string OutputDirectory { get; set; }
        [JsonProperty("manufacturer")]     public string Manufacturer { get; set; }
        [JsonProperty("model")]            public string Model { get; set; }
        [JsonProperty("description")]      public string Description { get; set; }
        [JsonProperty("symbol")]           public string Symbol { get; set; }
        [JsonProperty("riser_graphic")]    public string RiserGraphic { get; set; }
        [JsonProperty("riser_type")]       public string RiserType { get; set; }
        [JsonProperty("width")]            public double? Width { get; set; }
        [JsonProperty("height")]           public double? Height { get; set; }
        [JsonProperty("depth")]            public double? Depth { get; set; }
        [JsonProperty("heat_subscript")]   public string HeatSubscript { get; set; }
        /// <summary>
        /// Kept as a raw JObject: its keys are not bound to a class and stay JSON until read.
        /// </summary>
        [JsonProperty("horn_parameters")]  public JObject HornParameters { get; set; }
        [JsonProperty("type_grid")]        public SyvarenTypeGrid TypeGrid { get; set; }
        [JsonProperty("types")]            public List<SyvarenExplicitType> Types { get; set; }
        [JsonProperty("connectors")]       public List<SyvarenConnectorSpec> Connectors { get; set; }
    }

    internal class SyvarenTypeGrid {
        [JsonProperty("name_format")] public string NameFormat { get; set; }
        /// <summary>
        /// Maps each dimension name to its list of values, e.g. {"width": [1, 2]}; the keys are
        /// whatever the JSON gives.
        /// </summary>
        [JsonProperty("dimensions")]  public Dictionary<string, List<double>> Dimensions { get; set; }
    }

    internal class SyvarenExplicitType {
        [JsonProperty("name")]          public string Name { get; set; }
        [JsonProperty("recycle_match")] public string RecycleMatch { get; set; }
        [JsonProperty("manufacturer")]  public string Manufacturer { get; set; }
        [JsonProperty("model")]         public string Model { get; set; }
        [JsonProperty("description")]   public string Description { get; set; }
        [JsonProperty("symbol")]        public string Symbol { get; set; }
        [JsonProperty("riser_graphic")] public string RiserGraphic { get; set; }
        [JsonProperty("riser_type")]    public string RiserType { get; set; }
        [JsonProperty("connectors")]    public List<SyvarenConnectorSpec> Connectors { get; set; }
        [JsonProperty("heat_subscript")] public string HeatSubscript { get; set; }
        [JsonProperty("family_type")] public string FamilyType { get; set; }
        [JsonProperty("internal_loads")] public List<SyvarenPanelLoadSpec> InternalLoads { get; set; }
    }

    /// <summary>
    /// Unlike SyvarenConnectorSpec, both loads here are plain double, so a missing key reads as 0
    /// rather than null.
    /// </summary>
    internal class SyvarenPanelLoadSpec {
        [JsonProperty("component")] public string Component { get; set; }
        [JsonProperty("standby_load")] public double StandbyLoad { get; set; }
        [JsonProperty("alarm_load")] public double AlarmLoad { get; set; }
    }

    /// <summary>
    /// Alarm and standby loads each come in two forms, a fixed nullable number and a load-by table,
    /// bound independently, so either, both or neither may be present.
    /// </summary>
    internal class SyvarenConnectorSpec {
        [JsonProperty("name")]            public string Name { get; set; }
        [JsonProperty("alarm_load")]      public double? AlarmLoad { get; set; }
        [JsonProperty("standby_load")]    public double? StandbyLoad { get; set; }
        [JsonProperty("alarm_load_by")]   public SyvarenLoadBy AlarmLoadBy { get; set; }
        [JsonProperty("standby_load_by")] public SyvarenLoadBy StandbyLoadBy { get; set; }
    }

    internal class SyvarenLoadBy {
        [JsonProperty("dimension")]  public string Dimension { get; set; }
        [JsonProperty("dimensions")] public List<string> Dimensions { get; set; }
        /// <summary>
        /// JToken accepts any JSON shape (object, array or scalar), so Values is not checked when
        /// loaded.
        /// </summary>
        [JsonProperty("values")]     public JToken Values { get; set; }
    }
}
