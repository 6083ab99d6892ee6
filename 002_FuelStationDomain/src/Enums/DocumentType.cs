namespace FuelStation.Domain.Enums;

/// <summary>
/// Categorization of an uploaded scanned document.
/// </summary>
public enum DocumentType
{
    Contract = 1,

    Identity = 2,

    Receipt = 3,

    Invoice = 4,

    /// <summary>
    /// Other is 99, which leaves room for new values before it.
    /// </summary>
    Other = 99
}
