using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solriria.Windows;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(WifiStore))]
internal sealed partial class WifiJson : JsonSerializerContext
{
}
