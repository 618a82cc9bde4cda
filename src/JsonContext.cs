using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrasaVio.Launcher;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
// Reply plus every body/wire DTO reachable under it; explicit keeps AOT/NativeAOT trimming honest.
[JsonSerializable(typeof(Reply))]
[JsonSerializable(typeof(RegisterBody))]
[JsonSerializable(typeof(LoginBody))]
[JsonSerializable(typeof(EmailBody))]
[JsonSerializable(typeof(CodeBody))]
[JsonSerializable(typeof(ResetBody))]
[JsonSerializable(typeof(EmptyBody))]
[JsonSerializable(typeof(GameManifest))]
[JsonSerializable(typeof(Session.Stored))]
internal sealed partial class JsonContext : JsonSerializerContext;
