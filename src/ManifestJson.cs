using System.Text.Json.Serialization;

namespace WarTd.Launcher;

[JsonSerializable(typeof(Manifest))]
internal partial class ManifestJson : JsonSerializerContext;
