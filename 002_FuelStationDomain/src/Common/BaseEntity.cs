namespace FuelStation.Domain.Common;

/// <summary>
/// Base of every entity: a Guid key set on creation (so it is known before saving), the UTC
/// timestamps and the RowVersion counter that the contexts raise on every save and use as the
/// concurrency token.
/// </summary>
public abstract class BaseEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public long RowVersion { get; set; }
}
