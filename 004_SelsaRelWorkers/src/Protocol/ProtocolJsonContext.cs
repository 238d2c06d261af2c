/*
 * Declares the source-generated JSON context for the parent/worker protocol and the failure log.
 * The System.Text.Json generator builds its members from these attributes at compile time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelsaRel.Workers.Protocol;

/// <summary>Shared source-generated serializer for the parent/worker IPC protocol.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.General,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(ParentMessage))]
[JsonSerializable(typeof(WorkerMessage))]
[JsonSerializable(typeof(WorkerFailure))]
internal sealed partial class ProtocolJson : JsonSerializerContext;
