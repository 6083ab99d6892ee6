/*
 * Lists, adds, deletes and opens the documents attached to one entity, which is known by a type
 * string and an id. The id comes from the station context at construction, and Initialize can
 * switch to another entity and reload. Adding copies the picked file into a per-entity folder
 * under local application data, then records that copy through the mediator, resets the form and
 * reloads. Deleting asks for confirmation, removes the record, then deletes the stored file and
 * reloads. Each operation resolves its mediator from its own DI scope, and failures land in
 * ErrorMessage.
 */
using System.IO;
using System.Collections.ObjectModel;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using FuelStation.Application.Features.Documents;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Enums;
using FuelStationSystem.Services;
using FuelStationSystem.Common;

namespace FuelStationSystem.ViewModels.Documents;

public class DocumentsViewModel : ViewModelBase
{
    /// <summary>
    /// Each operation creates its own scope from this factory, so the mediator and its dependencies
    /// live only for that one call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public ObservableCollection<DocumentDto> Documents { get; } = [];

    // نوع الكيان الذي نُعرض مستنداته
    private string _entityType = "Station";
    /// <summary>
    /// While this is Guid.Empty, LoadAsync does nothing and AddDocumentCommand stays disabled.
    /// </summary>
    private Guid   _entityId;

    // ── حالة اختيار الملف ──────────────────────────────────────
    private string _selectedFilePath = "";
    public string SelectedFilePath
    {
        get => _selectedFilePath;
        private set => SetProperty(ref _selectedFilePath, value);
    }

    private string _selectedFileName = "";
    public string SelectedFileName
    {
        get => _selectedFileName;
        private set => SetProperty(ref _selectedFileName, value);
    }

    // ── نموذج الإضافة ──────────────────────────────────────────
    private DocumentType _newDocType = DocumentType.Other;
    public DocumentType NewDocType
    {
        get => _newDocType;
        set => SetProperty(ref _newDocType, value);
    }

    private string? _newDescription;
    public string? NewDescription
    {
        get => _newDescription;
        set => SetProperty(ref _newDescription, value);
    }

    /// <summary>
    /// This is computed from the field, and the SelectedFilePath setter does not announce it, so
    /// PickFile and AddDocumentAsync raise its change by hand.
    /// </summary>
    public bool HasFile => !string.IsNullOrEmpty(_selectedFilePath);

    // ── رسالة الخطأ ───────────────────────────────────────────
    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    // ── الأوامر ────────────────────────────────────────────────
    public RelayCommand      PickFileCommand      { get; }
    public AsyncRelayCommand LoadCommand          { get; }
    public AsyncRelayCommand AddDocumentCommand   { get; }
    public AsyncRelayCommand DeleteCommand        { get; }
    public RelayCommand      OpenFileCommand      { get; }

    private DocumentDto? _selectedDoc;
    public DocumentDto? SelectedDoc
    {
        get => _selectedDoc;
        // Delete and Open both need a selected document, so each selection change makes them
        // re-check whether they can run.
        set { SetProperty(ref _selectedDoc, value); DeleteCommand.RaiseCanExecuteChanged(); OpenFileCommand.RaiseCanExecuteChanged(); }
    }

    public DocumentsViewModel(
        IServiceScopeFactory scopeFactory,
        IStationContext      stationContext)
    {
        _scopeFactory = scopeFactory;

        // دائماً من StationContext
        _entityId = stationContext.StationId;

        LoadCommand        = new AsyncRelayCommand(LoadAsync);
        PickFileCommand    = new RelayCommand(PickFile);
        // Adding is enabled only once a file has been picked and an entity id is set.
        AddDocumentCommand = new AsyncRelayCommand(
            AddDocumentAsync,
            () => HasFile && _entityId != Guid.Empty);
        DeleteCommand      = new AsyncRelayCommand(DeleteAsync, () => SelectedDoc is not null);
        OpenFileCommand    = new RelayCommand(OpenFile, () => SelectedDoc is not null);

        AddDocumentCommand.RaiseCanExecuteChanged();
    }

    // ── تهيئة للكيان المحدد ───────────────────────────────────
    public void Initialize(string entityType, Guid entityId, string label)
    {
        // The entity is set before the load runs, so the query uses the new type and id.
        _entityType = entityType;
        _entityId   = entityId;
        EntityLabel = label;
        LoadCommand.Execute(null);
    }

    /// <summary>
    /// This label stays until Initialize supplies one.
    /// </summary>
    private string _entityLabel = "مستندات المحطة العامة";
    public string EntityLabel
    {
        get => _entityLabel;
        private set => SetProperty(ref _entityLabel, value);
    }

    // ── Methods ───────────────────────────────────────────────
    private async Task LoadAsync()
    {
        // With no entity, the current list is left as it is.
        if (_entityId == Guid.Empty) return;

        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider
            .GetRequiredService<MediatR.IMediator>();
        var docs = await mediator.Send(
            new GetDocumentsQuery(_entityType, _entityId));
        // The list is cleared only after the query returns, so the old entries stay visible while
        // it runs.
        Documents.Clear();
        foreach (var d in docs) Documents.Add(d);
    }

    private void PickFile()
    {
        var dialog = new OpenFileDialog
        {
            Title  = "اختر ملفاً لرفعه",
            Filter = "جميع الملفات (*.*)|*.*" +
                     "|PDF (*.pdf)|*.pdf" +
                     "|صور (*.jpg;*.png)|*.jpg;*.png" +
                     "|Word (*.docx)|*.docx"
        };
        // ShowDialog returns a nullable bool, and only true means a file was chosen. Cancelling
        // keeps any earlier choice.
        if (dialog.ShowDialog() == true)
        {
            SelectedFilePath = dialog.FileName;
            SelectedFileName = Path.GetFileName(dialog.FileName);
            // The change to HasFile is raised by hand, and Add re-checks whether it can run now
            // that a file is chosen.
            OnPropertyChanged(nameof(HasFile));
            AddDocumentCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task AddDocumentAsync()
    {
        ErrorMessage = "";

        // The picked file may have been moved or deleted since it was chosen.
        if (!File.Exists(SelectedFilePath))
        {
            ErrorMessage = "الملف المحدد غير موجود.";
            return;
        }

        try
        {
            // ── نسخ الملف إلى مجلد التخزين الداخلي ──────────
            var storageDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FuelStationSystem", "Documents",
                _entityType, _entityId.ToString());
            Directory.CreateDirectory(storageDir);

            // The stored name is prefixed with a timestamp to the second, so report.pdf becomes
            // yyyyMMddHHmmss_report.pdf. Two adds of the same name within one second give the same
            // name, and overwrite: true replaces the earlier copy.
            var uniqueFileName = $"{DateTime.Now:yyyyMMddHHmmss}_{SelectedFileName}";
            var destPath       = Path.Combine(storageDir, uniqueFileName);
            File.Copy(SelectedFilePath, destPath, overwrite: true);

            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider
                .GetRequiredService<MediatR.IMediator>();
            // The record keeps the original file name for display and the path of the copy, not
            // the picked path. OpenFile and DeleteAsync later work on that copy.
            await mediator.Send(new AddDocumentCommand(
                _entityType,
                _entityId,
                SelectedFileName,
                destPath,
                NewDocType,
                NewDescription));

            // ── إعادة تعيين النموذج بعد النجاح ───────────────
            SelectedFilePath = "";
            // The form is reset only after the command succeeds, so after a failure the picked
            // file and inputs remain for another try.
            SelectedFileName = "";
            NewDocType       = DocumentType.Other;
            NewDescription   = null;
            OnPropertyChanged(nameof(HasFile));
            AddDocumentCommand.RaiseCanExecuteChanged();

            await LoadAsync();
        }
        catch (Exception ex)
        {
            // This catches failures from the folder creation, the copy and the mediator call
            // alike.
            ErrorMessage = DescribeError(ex);
        }
    }

    private async Task DeleteAsync()
    {
        if (SelectedDoc is null) return;

        var confirm = System.Windows.MessageBox.Show(
            $"هل تريد حذف المستند: {SelectedDoc.FileName}؟",
            "تأكيد الحذف",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Any answer other than Yes cancels the delete.
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider
                .GetRequiredService<MediatR.IMediator>();
            // The record is removed before the file. If this call throws, the file stays on disk.
            await mediator.Send(new DeleteDocumentCommand(SelectedDoc.Id));

            // حذف الملف من القرص
            if (File.Exists(SelectedDoc.FilePath))
                File.Delete(SelectedDoc.FilePath);

            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private void OpenFile()
    {
        if (SelectedDoc is null) return;

        // The stored path may no longer point to a file.
        if (!File.Exists(SelectedDoc.FilePath))
        {
            ErrorMessage = "الملف غير موجود في المسار المحدد.";
            return;
        }

        try
        {
            // UseShellExecute must be true for the operating system to open a document path with
            // its associated application. On .NET Core it defaults to false.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = SelectedDoc.FilePath,
                    UseShellExecute = true
                });
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }
}
