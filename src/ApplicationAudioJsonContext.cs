using System.Text.Json.Serialization;


namespace Galdanix.ApplicationAudio;

[JsonSourceGenerationOptions( PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase )]
[JsonSerializable( typeof( ReadyStatus ) )]
[JsonSerializable( typeof( ErrorStatus ) )]
[JsonSerializable( typeof( MixingStatus ) )]
[JsonSerializable( typeof( TargetsStatus ) )]
[JsonSerializable( typeof( StatsStatus ) )]
[JsonSerializable( typeof( SessionListStatus ) )]
[JsonSerializable( typeof( MixCommandInput ) )]
internal partial class ApplicationAudioJsonContext : JsonSerializerContext
{
}
