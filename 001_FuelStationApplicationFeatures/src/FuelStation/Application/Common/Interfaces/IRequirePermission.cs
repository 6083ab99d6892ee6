/*
 * Declares a permission code string, the kind HasPermission takes as input.
 */
namespace FuelStation.Application.Common.Interfaces;

public interface IRequirePermission
{
    string RequiredPermission { get; }
}
