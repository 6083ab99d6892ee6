/*
 * Removes one document metadata row by its Id and saves at once; this code does not touch the
 * stored file at FilePath.
 */
using System;
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Documents;

public record DeleteDocumentCommand(Guid DocumentId) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Documents.Manage";
}

public class DeleteDocumentCommandHandler : IRequestHandler<DeleteDocumentCommand>
{
    private readonly IAppDbContext _db;
    public DeleteDocumentCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(DeleteDocumentCommand req, CancellationToken ct)
    {
        // An unknown Id throws InvalidOperationException instead of doing nothing, so deleting the
        // same document twice fails on the second call.
        var doc = await _db.Documents.FirstOrDefaultAsync(d => d.Id == req.DocumentId, ct)
                  ?? throw new InvalidOperationException("المستند غير موجود.");
        _db.Documents.Remove(doc);
        await _db.SaveChangesAsync(ct);
    }
}
