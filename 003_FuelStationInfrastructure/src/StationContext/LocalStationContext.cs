using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Infrastructure.StationContext;

/// <summary>
/// المحطة الحالية في وضع المحطة المحلية — تُهيَّأ مرة واحدة عند بدء التشغيل.
/// قبل التهيئة يرمي <see cref="StationId"/> استثناء InvalidOperationException
/// (تعتمد عليه الخدمات الخلفية لمعرفة أن المحطة لم تُحدَّد بعد).
/// </summary>
public sealed class LocalStationContext : IStationContext
{
    private readonly object _lock = new();
    private Guid? _stationId;

    public Guid StationId
    {
        get
        {
            lock (_lock)
                return _stationId ?? throw new InvalidOperationException("لم تُحدَّد المحطة الحالية بعد.");
        }
    }

    public void Initialize(Guid stationId)
    {
        lock (_lock) _stationId = stationId;
    }
}
