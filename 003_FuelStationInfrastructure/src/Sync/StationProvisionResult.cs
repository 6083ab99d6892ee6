namespace FuelStation.Infrastructure.Sync;

/// <summary>نتيجة تزويد محطة جديدة: المعرّف والاسم والرمز ومفتاحها وبيانات الاتصال.</summary>
public sealed record StationProvisionResult(
    Guid StationId,
    string Name,
    string Code,
    string ApiKey,
    string Server,
    string Database);
