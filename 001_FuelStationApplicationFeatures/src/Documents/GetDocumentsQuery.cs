/*
 * Lists the documents attached to one entity, newest upload first, as DTOs that carry both the raw
 * DocumentType and an Arabic display label. Matching needs exact equality on both the EntityType
 * string and EntityId, so the type string must be spelled exactly as it was when the document was
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Documents;

public record DocumentDto(
    Guid      Id,
    string    EntityType,
    Guid      EntityId,
    string    FileName,
    string    FilePath,
    Domain.Enums.DocumentType DocType,
    string    DocTypeLabel,
    string?   Description,
    DateTime  UploadedAt);

public record GetDocumentsQuery(string EntityType, Guid EntityId) : IRequest<List<DocumentDto>>;

public class GetDocumentsQueryHandler : IRequestHandler<GetDocumentsQuery, List<DocumentDto>>
{
    private readonly IAppDbContext _db;
    public GetDocumentsQueryHandler(IAppDbContext db) => _db = db;

    public async Task<List<DocumentDto>> Handle(GetDocumentsQuery req, CancellationToken ct)
        => await _db.Documents
               .Where(d => d.EntityType == req.EntityType && d.EntityId == req.EntityId)
               .OrderByDescending(d => d.UploadedAt)
               .Select(d => new DocumentDto(
                   d.Id, d.EntityType, d.EntityId,
                   d.FileName, d.FilePath,
                   d.DocType,
                   d.DocType == Domain.Enums.DocumentType.Contract ? "عقد"
                   : d.DocType == Domain.Enums.DocumentType.Identity ? "هوية"
                   : d.DocType == Domain.Enums.DocumentType.Receipt  ? "إيصال"
                   : d.DocType == Domain.Enums.DocumentType.Invoice  ? "فاتورة"
                   : "أخرى",
                   d.Description, d.UploadedAt))
               .ToListAsync(ct);
}
