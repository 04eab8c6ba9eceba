using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solrenor.Contracts;

/// <summary>JSON으로 오가는 DTO의 소스 생성 직렬화 정보. 열거형은 이름으로 적는다.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, UseStringEnumConverter = true)]
[JsonSerializable(typeof(AppStatusDto))]
[JsonSerializable(typeof(CachedAppStatus))]
[JsonSerializable(typeof(PairingPayload))]
[JsonSerializable(typeof(E2eRequest))]
[JsonSerializable(typeof(E2eResponse))]
[JsonSerializable(typeof(StatusDto))]
[JsonSerializable(typeof(ProjectPageDto))]
[JsonSerializable(typeof(ProjectDetailDto))]
[JsonSerializable(typeof(OkDto))]
[JsonSerializable(typeof(SaveDraftRequest))]
[JsonSerializable(typeof(BidDraftDto))]
[JsonSerializable(typeof(List<MemoryItemDto>))]
public sealed partial class ContractsJson : JsonSerializerContext;
