/*
 * Gives view models change notification and turns exceptions from requests into text a user can
 * read. Property setters go through SetProperty, which raises PropertyChanged only when the value
 * really changes. DescribeError joins the distinct messages of a validation failure, passes on the
 * message of a few known exception types, and puts a general prefix before anything else.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FluentValidation;
using FuelStation.Application.Common.Exceptions;

namespace FuelStationSystem.Common;

/// <summary>Base of every view model: change notification and readable error text.</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // A false return lets a setter with side effects skip its follow-up work when the same
        // value is assigned again, and no event is raised.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>Turns what a request threw into a message the user can read.</summary>
    public static string DescribeError(Exception ex) => ex switch
    {
        ValidationException v when v.Errors.Any() =>
            string.Join("\n", v.Errors.Select(e => e.ErrorMessage).Distinct()),
        ValidationException v => v.Message,
        ForbiddenException or LicenseExpiredException => ex.Message,
        KeyNotFoundException k => k.Message.StartsWith("The given key") ? "العنصر المطلوب غير موجود." : k.Message,
        InvalidOperationException => ex.Message,
        _ => "حدث خطأ غير متوقع: " + (ex.InnerException?.Message ?? ex.Message)
    };
}
