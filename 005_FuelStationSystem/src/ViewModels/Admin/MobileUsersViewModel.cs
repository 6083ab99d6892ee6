/*
 * Backs the mobile-app accounts admin screen, where accounts are listed, created, edited (display
 * name, active flag, linked partner), given a new password and deleted. Each operation opens its
 * own DI scope, resolves IMediator and sends one query or command, then reports the outcome in
 * SuccessMessage or ErrorMessage. Picking a row copies its values into the Edit* fields, which
 * update and reset send back with the selected account's Id. LoadAsync rebuilds both the partner
 * options and the user list, and create, update and delete call it afterwards.
 */
using System.Collections.ObjectModel;
using FuelStationSystem.Common;

using FuelStation.Application.Features.Accounting.Partners;
using FuelStation.Application.Features.MobileUsers;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Admin;

/// <summary>خيار في قائمة ربط الحساب بشريك (<see cref="Id"/> فارغ = كل الشركاء/مالك).</summary>
public record PartnerLinkOption(Guid? Id, string Name)
{
    /// <summary>
    /// Returns only Name, so wherever the option is turned into text the user sees the partner name
    /// rather than the record's generated text with the Id.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// شاشة إدارة مستخدمي تطبيق الموبايل. تدعم الإنشاء وتعديل
/// الاسم/الحالة/الشريك + تغيير كلمة المرور والحذف.
/// </summary>
public class MobileUsersViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ObservableCollection<MobileUserDto> Users { get; } = new();

    private MobileUserDto? _selectedUser;
    public MobileUserDto? SelectedUser
    {
        get => _selectedUser;
        set
        {
            // The edit fields are filled only when SetProperty reports a change and the new value
            // is non-null; clearing the selection leaves them, and IsEditing, as they were.
            if (SetProperty(ref _selectedUser, value) && value is not null)
            {
                EditDisplayName = value.DisplayName;
                EditIsActive = value.IsActive;
                // Takes the option whose Id equals the account's PartnerId; if none matches it
                // falls back to the first option, which after LoadAsync is the null-Id owner
                // entry, and with no options loaded it becomes null.
                EditPartner = PartnerOptions.FirstOrDefault(o => o.Id == value.PartnerId)
                              ?? PartnerOptions.FirstOrDefault();
                IsEditing = true;
                ClearMessages();
            }
        }
    }

    private bool _isEditing;
    public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }

    private string _editDisplayName = "";
    public string EditDisplayName { get => _editDisplayName; set => SetProperty(ref _editDisplayName, value); }

    private string _newPassword = "";
    public string NewPassword { get => _newPassword; set => SetProperty(ref _newPassword, value); }

    private bool _editIsActive = true;
    public bool EditIsActive { get => _editIsActive; set => SetProperty(ref _editIsActive, value); }

    /// <summary>الشركاء المتاحون + خيار "كل الشركاء (مالك)" (Id=null).</summary>
    public ObservableCollection<PartnerLinkOption> PartnerOptions { get; } = new();

    /// <summary>الشريك المرتبط للحساب قيد التعديل (null = المالك/جميع الشركاء).</summary>
    private PartnerLinkOption? _editPartner;
    public PartnerLinkOption? EditPartner { get => _editPartner; set => SetProperty(ref _editPartner, value); }

    // ═══ Create ══════════════════════════════════════════════════════

    private string _newUsername = "";
    public string NewUsername { get => _newUsername; set => SetProperty(ref _newUsername, value); }

    private string _newDisplayName = "";
    public string NewDisplayName { get => _newDisplayName; set => SetProperty(ref _newDisplayName, value); }

    private string _newPass = "";
    public string NewPass { get => _newPass; set => SetProperty(ref _newPass, value); }

    /// <summary>الشريك المرتبط للحساب الجديد (null = المالك/جميع الشركاء).</summary>
    private PartnerLinkOption? _newPartner;
    public PartnerLinkOption? NewPartner { get => _newPartner; set => SetProperty(ref _newPartner, value); }

    // ═══ Messages ════════════════════════════════════════════════════

    private string _successMessage = "";
    public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    // ═══ Commands ════════════════════════════════════════════════════

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand CreateCommand { get; }
    public AsyncRelayCommand UpdateCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public AsyncRelayCommand ResetPasswordCommand { get; }

    public MobileUsersViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        CreateCommand = new AsyncRelayCommand(CreateAsync);
        UpdateCommand = new AsyncRelayCommand(UpdateAsync);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync);
        ResetPasswordCommand = new AsyncRelayCommand(ResetPasswordAsync);
    }

    /// <summary>
    /// Sends the users query before the partners query in one scope; nothing is caught here, so a
    /// failure goes to the caller, which for create, update and delete is their own catch block.
    /// </summary>
    private async Task LoadAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        var users = await mediator.Send(new GetMobileUsersQuery());

        // قائمة الشركاء لربط حساب الموبايل: الخيار الأول = كل الشركاء/مالك (null)،
        // ثم الشركاء مرتّبون أبجدياً.
        var partners = await mediator.Send(new GetPartnersQuery());
        // The null-Id owner option is rebuilt at index 0 on every load, and both the SelectedUser
        // fallback and the create-form reset rely on that position.
        PartnerOptions.Clear();
        PartnerOptions.Add(new PartnerLinkOption(null, "كل الشركاء (مالك)"));
        foreach (var p in partners.OrderBy(p => p.Name))
            PartnerOptions.Add(new PartnerLinkOption(p.Id, p.Name));
        // NewPartner is filled only when null, so a partner chosen in the create form survives a
        // reload; as a record it still equals the rebuilt option with the same Id and Name.
        NewPartner ??= PartnerOptions.First();

        Users.Clear();
        foreach (var u in users) Users.Add(u);
    }

    private async Task CreateAsync()
    {
        ClearMessages();

        // Only username and password are required; an empty display name and the owner (null)
        // partner are sent as they are.
        if (string.IsNullOrWhiteSpace(NewUsername))
        { ErrorMessage = "اسم المستخدم مطلوب."; return; }
        if (string.IsNullOrWhiteSpace(NewPass))
        { ErrorMessage = "كلمة المرور مطلوبة."; return; }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            // NewPartner?.Id gives null both for the owner option and when nothing is selected.
            await mediator.Send(new CreateMobileUserCommand(NewUsername, NewDisplayName, NewPass, NewPartner?.Id));

            // إعادة ضبط النموذج.
            NewUsername = NewDisplayName = NewPass = "";
            NewPartner = PartnerOptions.FirstOrDefault();
            SuccessMessage = "تم إنشاء حساب الموبايل بنجاح — سيصل للسحابة مع المزامنة القادمة.";
            // If this reload throws, the catch below replaces the success message with the error
            // even though the create command was already sent.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private async Task UpdateAsync()
    {
        ClearMessages();
        if (SelectedUser is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            // The password is not part of this command; it changes only through
            // ResetPasswordAsync.
            await mediator.Send(new UpdateMobileUserCommand(SelectedUser.Id, EditDisplayName, EditIsActive, EditPartner?.Id));

            SuccessMessage = "تم تحديث بيانات الحساب.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    /// <summary>يحذف حساب الموبايل المحدد بعد تأكيد المستخدم.</summary>
    private async Task DeleteAsync()
    {
        ClearMessages();
        if (SelectedUser is null) return;

        // Captured before the await and before SelectedUser is cleared, so the success message can
        // still name the deleted account.
        var username = SelectedUser.Username;
        if (System.Windows.MessageBox.Show(
                $"حذف حساب الموبايل \"{username}\"؟",
                "تأكيد", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new DeleteMobileUserCommand(SelectedUser.Id));

            // A null selection skips the setter's edit branch, so IsEditing has to be reset
            // explicitly on the next line.
            SelectedUser = null;
            IsEditing = false;
            SuccessMessage = $"تم حذف الحساب \"{username}\" بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private async Task ResetPasswordAsync()
    {
        ClearMessages();
        if (SelectedUser is null) return;

        // Blank or whitespace-only input is refused before any scope is created; on success only
        // NewPassword is cleared and the list is not reloaded.
        if (string.IsNullOrWhiteSpace(NewPassword))
        {
            ErrorMessage = "أدخل كلمة المرور الجديدة.";
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new ResetMobileUserPasswordCommand(SelectedUser.Id, NewPassword));
            NewPassword = "";
            SuccessMessage = "تم تغيير كلمة المرور بنجاح.";
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    /// <summary>
    /// Called at the start of each action so only the latest outcome is shown.
    /// </summary>
    private void ClearMessages()
    {
        SuccessMessage = "";
        ErrorMessage = "";
    }
}
