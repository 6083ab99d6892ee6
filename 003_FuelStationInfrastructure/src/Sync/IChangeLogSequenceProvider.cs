namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// مزوّد تسلسل واحد متزايد لقيم <c>Seq</c> في <c>ChangeLog</c>.
/// </summary>
public interface IChangeLogSequenceProvider
{
    /// <summary>يعيد القيمة التالية في التسلسل.</summary>
    long Next();
}
