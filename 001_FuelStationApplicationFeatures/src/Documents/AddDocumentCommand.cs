/*
 * Records metadata for an already stored file against any owning entity, identified by a free-form
 * type string plus its Guid. The handler copies each command field onto a new Document, stamps
 * UploadedAt with the current UTC time, saves, and returns the document's Id.
 */
using System;
using MediatR;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;

namespace FuelStation.Application.Features.Documents;

/// <summary>يرفع وثيقة (صور/ملف) مرتبطة بكيان (حفار، متعاقد، …).</summary>
public record AddDocumentCommand(
    string    EntityType,
    Guid      EntityId,
    string    FileName,
    string    FilePath,
    DocumentType DocType,
    string?   Description) : IRequest<Guid>, IRequirePermission
{
    /// <summary>
    /// Same permission key as DeleteDocumentCommand, so one grant covers both adding and removing
    /// documents.
    /// </summary>
    public string RequiredPermission => "Documents.Manage";
}

public class AddDocumentCommandHandler : IRequestHandler<AddDocumentCommand, Guid>
{
    private readonly IAppDbContext _db;
    public AddDocumentCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(AddDocumentCommand req, CancellationToken ct)
    {
        var doc = new Document
        {
            EntityType  = req.EntityType,
            EntityId    = req.EntityId,
            FileName    = req.FileName,
            FilePath    = req.FilePath,
            DocType     = req.DocType,
            Description = req.Description,
            UploadedAt  = DateTime.UtcNow
        };
        _db.Documents.Add(doc);
        await _db.SaveChangesAsync(ct);
        // Read after SaveChangesAsync, so an Id generated during the save is already set.
        return doc.Id;
    }
}
