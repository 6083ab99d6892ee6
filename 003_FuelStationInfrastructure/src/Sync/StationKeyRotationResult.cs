namespace FuelStation.Infrastructure.Sync;

/// <summary>نتيجة تدوير مفتاح المحطة: المعرّف والمفتاح الجديد.</summary>
public sealed record StationKeyRotationResult(Guid StationId, string ApiKey);
