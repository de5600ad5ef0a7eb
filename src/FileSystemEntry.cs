using System;
using Newtonsoft.Json;

namespace dradaria.agent.ReactiveManagement
{
    public class EntryCommonProperty
    {
        [JsonProperty("name")]
        public string name { get; set; }
        [JsonProperty("dateModified")]
        public string dateModified { get; set; }
        [JsonProperty("dateCreated")]
        public string dateCreated { get; set; }
        [JsonProperty("dateAccessed")]
        public string dateAccessed { get; set; }
        [JsonProperty("archive")]
        public bool archive { get; set; }
        [JsonProperty("compressed")]
        public bool compressed { get; set; }
        [JsonProperty("encrypted")]
        public bool encrypted { get; set; }
        [JsonProperty("hidden")]
        public bool hidden { get; set; }
        [JsonProperty("readOnly")]
        public bool readOnly { get; set; }
        [JsonProperty("system")]
        public bool system { get; set; }
        [JsonProperty("temporary")]
        public bool temporary { get; set; }
    }

    public class FileEntry
    {
        [JsonProperty("commonProperty")]
        public EntryCommonProperty commonProperty { get; set; }
        [JsonProperty("type")]
        public string type { get; set; }
        [JsonProperty("size")]
        public Int64 size { get; set; }
    }

    public class FileSystemEntry
    {
        [JsonProperty("commonProperty")]
        public EntryCommonProperty commonProperty { get; set; }
        [JsonProperty("expandable")]
        public bool expandable { get; set; }
        [JsonProperty("fileList")]
        public FileEntry[] fileList { get; set; }
        [JsonProperty("entryList")]
        public FileSystemEntry[] entryList { get; set; }
    }


    public class DriveEntry
    {
        [JsonProperty("name")]
        public string name { get; set; }
        [JsonProperty("type")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public System.IO.DriveType type { get; set; }
        [JsonProperty("totalSize")]
        public Int64 totalSize { get; set; }
        [JsonProperty("totalFreeSpace")]
        public Int64 totalFreeSpace { get; set; }
        [JsonProperty("usedSpace")]
        public Int64 usedSpace { get; set; }
        [JsonProperty("expandable")]
        public bool expandable { get; set; }
        [JsonProperty("entryList")]
        public FileSystemEntry entryList { get; set; }
    }
}
