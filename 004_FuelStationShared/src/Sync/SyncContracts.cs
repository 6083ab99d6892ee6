/*
 * Data records for station sync: a push request wraps change-log items, the result splits their
 * ids into applied, skipped and failed lists with the last sequence reached, and a station id plus
 * API key is exchanged for an expiring access token.
 */
using System.Text.Json;

namespace FuelStation.Shared.Sync;

/// <summary>Desktop po kolei wysyła zmiany jako JSON.</summary>
public record ChangeLogPushItem(Guid Id, long Seq, string Entity, Guid EntityId, string Op, string? Payload, DateTime OccurredAt);

public record SyncPushRequest(List<ChangeLogPushItem> Changes, string? AppVersion = null);

public record SyncItemError(Guid Id, string Message);
public record SyncPushResult(List<Guid> AppliedIds, List<Guid> SkippedIds, long LastSeq, List<SyncItemError> Errors);

public record TokenRequest(Guid StationId, string ApiKey);
/// <summary>
/// Roles defaults to null, so callers must handle a response that carries no role list.
/// </summary>
public record TokenResponse(string AccessToken, DateTime ExpiresAtUtc, List<string>? Roles = null);
