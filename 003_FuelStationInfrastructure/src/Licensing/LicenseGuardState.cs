using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Infrastructure.Licensing;

/// <summary>
/// تنفيذ <see cref="ILicenseGuardState"/> قابل للكتابة: يحتفظ بآخر نتيجة تحقق من الترخيص
/// في الذاكرة ويطلق الحدث <see cref="Changed"/> عند تغيّرها فقط.
/// </summary>
public sealed class LicenseGuardState : ILicenseGuardState
{
    /// <summary>
    /// Starts valid, so the guard allows use until the first Update(false); volatile makes the flag
    /// visible across threads without a lock.
    /// </summary>
    private volatile bool _isValid = true;

    public bool IsValid => _isValid;

    public event EventHandler? Changed;

    public void Update(bool isValid)
    {
        if (_isValid == isValid)
        {
            return;
        }

        _isValid = isValid;
        // Raised on the calling thread after the new value is set, and only when the value
        // changes.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
