using System.Text.Json.Serialization;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Source-generated serializer for the Graph <c>$batch</c> payloads that
/// <see cref="GraphBrowsingService.DeleteItemsAsync"/> sends and reads.
/// </summary>
[JsonSerializable(typeof(GraphBrowsingService.GraphBatchRequest))]
[JsonSerializable(typeof(GraphBrowsingService.GraphBatchResponse))]
internal sealed partial class GraphBatchJsonContext : JsonSerializerContext;
