using FuelStation.Domain.Common;
using FuelStation.Domain.Enums;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A scanned document attached to any entity, named by its type and id.
/// </summary>
public class Document : BaseEntity
{
    public string EntityType { get; set; } = string.Empty;

    public Guid EntityId { get; set; }

    public string FileName { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;

    public DocumentType DocType { get; set; } = DocumentType.Other;

    public string? Description { get; set; }

    public DateTime UploadedAt { get; set; }
}
