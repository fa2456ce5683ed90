using System.Text.Json.Serialization;
namespace Solriria.Windows;
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Prefs))]
internal partial class PrefsJson : JsonSerializerContext;
