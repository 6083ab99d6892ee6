/*
 * Follows the documents screen on a station fixture shared by the class. A source file is copied
 * into a per-station storage folder under a timestamped name, and the copy is then recorded,
 * listed and deleted.
 */
using FuelStation.Application.Features.Documents;
using FuelStation.Domain.Enums;
using FuelStation.Tests.Support;

namespace FuelStation.Tests.Documents;

/// <summary>DocumentsViewModel: a copied file recorded for the station, listed, deleted.</summary>
public class DocumentsTests : IClassFixture<StationFixture>
{
    private readonly StationFixture _station;

    public DocumentsTests(StationFixture station) => _station = station;

    [Fact]
    public async Task Station_document_is_added_listed_and_deleted()
    {
        var source = Path.Combine(_station.Folder, "عقد-الإيجار.pdf");
        await File.WriteAllTextAsync(source, "%PDF-1.4");
        var storageDir = Directory.CreateDirectory(Path.Combine(_station.Folder, "Documents", "Station", _station.StationId.ToString())).FullName;
        // The second-resolution timestamp prefix keeps copies apart; overwrite lets a copy made
        // within the same second replace the earlier one.
        var copy = Path.Combine(storageDir, $"{DateTime.Now:yyyyMMddHHmmss}_{Path.GetFileName(source)}");
        File.Copy(source, copy, overwrite: true);

        var id = await _station.Send(new AddDocumentCommand("Station", _station.StationId, Path.GetFileName(source), copy, DocumentType.Contract, "عقد المحطة"));
        var doc = Assert.Single(await _station.Send(new GetDocumentsQuery("Station", _station.StationId)));
        Assert.Equal((id, "عقد-الإيجار.pdf", copy, "عقد", "عقد المحطة"), (doc.Id, doc.FileName, doc.FilePath, doc.DocTypeLabel, doc.Description));
        // Listing filters by owner kind as well as by id, so the same id under Partner finds
        // nothing.
        Assert.Empty(await _station.Send(new GetDocumentsQuery("Partner", _station.StationId)));

        await _station.Send(new DeleteDocumentCommand(doc.Id));
        Assert.Empty(await _station.Send(new GetDocumentsQuery("Station", _station.StationId)));
        // A second delete of the same id throws rather than doing nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _station.Send(new DeleteDocumentCommand(doc.Id)));
    }
}
