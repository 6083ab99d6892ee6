using System.Text.Json;
using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;
using FuelStation.Infrastructure.Persistence.Tenant;
using FuelStation.Shared.Sync;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// تطبيق صافي التغييرات على قاعدة السحابة المشتركة:
///  (1) سجل الاستيعاب: التغيير المستوعَب مسبقاً يُتخطّى؛
///  (2) فحص الطابع: عند التحديث لا يفوز إلا الوارد الأحدث.
/// الإدخال يُستعاد بنوعه الحقيقي من تسمية الكيان الموحّدة. الطابع الوارد يُحفظ كما هو.
/// خطأ تغيير واحد لا يوقف بقية الدفعة.
/// </summary>
public sealed class ChangeApplyService : IChangeApplyService
{
    /// <summary>
    /// Changes are applied in ascending Seq order, each saved on its own, and split into applied,
    /// skipped and error lists.
    /// </summary>
    public async Task<SyncPushResult> ApplyAsync(
        StationDbContext db,
        IReadOnlyList<ChangeLogPushItem> changes,
        CancellationToken ct = default)
    {
        var applied = new List<Guid>();
        var skipped = new List<Guid>();
        var errors = new List<SyncItemError>();

        foreach (var change in changes.OrderBy(c => c.Seq))
        {
            // Cancellation is checked only between changes, so a change already being saved is
            // allowed to finish.
            ct.ThrowIfCancellationRequested();
            try
            {
                // (1) إن سبق استيعاب هذا المعرّف فلا يُطبَّق مرة أخرى.
                if (await db.SyncIngestLogs.AnyAsync(s => s.SourceChangeLogId == change.Id, ct))
                {
                    skipped.Add(change.Id);
                    continue;
                }

                // An entity name outside the catalog is reported as an error and is not logged as
                // ingested, so a later push can retry it.
                if (!SyncEntityCatalog.TryGetType(change.Entity, out var type))
                {
                    errors.Add(new SyncItemError(change.Id, $"نوع كيان غير معروف: {change.Entity}"));
                    continue;
                }

                if (string.Equals(change.Op, "Delete", StringComparison.OrdinalIgnoreCase))
                {
                    // طرف غائب = نجاح (حذف مكرّر لا شيء ينتظره).
                    var local = await db.FindAsync(type, new object[] { change.EntityId }, ct);
                    // Deleting an entity that is already absent still counts as success and is
                    // recorded in the ingest log.
                    if (local is not null) db.Remove(local);
                }
                else
                {
                    // A non-delete change with no payload is reported as an error and left
                    // unlogged.
                    if (string.IsNullOrEmpty(change.Payload))
                    {
                        errors.Add(new SyncItemError(change.Id, "لا توجد بيانات (Payload) مرفقة مع التغيير"));
                        continue;
                    }
                    var incoming = (BaseEntity)JsonSerializer.Deserialize(change.Payload, type, SyncJson.Options)!;
                    // المعرّف المعتمد هو معرّف الكيان في سجل التغييرات.
                    typeof(BaseEntity).GetProperty(nameof(BaseEntity.Id))!.SetValue(incoming, change.EntityId);

                    var existing = (BaseEntity?)await db.FindAsync(type, new object[] { change.EntityId }, ct);
                    // An unknown row is inserted with the incoming timestamp, so later comparisons
                    // use the station's clock.
                    if (existing is null)
                    {
                        // جديد على السيرفر: الطابع الوارد محفوظ كما هو.
                        db.Entry(incoming).State = EntityState.Added;
                    }
                    else if (!(existing.UpdatedAt > incoming.UpdatedAt) &&
                             incoming.UpdatedAt > existing.UpdatedAt)
                    {
                        // (2) الأحدث يفوز (عند تعادل الطابعات تبقى النسخة الحالية):
                        // نسخ قيم الحقول كما هي مع مسار المُحدِّث لطبقة EF.
                        db.Entry(existing).CurrentValues.SetValues(incoming);
                    }
                    // وإلا: النسخة الحالية أحدث أو متطابقة → يُقبل إدخال السجل (لا يتكرر).
                }

                // (1) يُسجَّل مع التغيير في الحفظ نفسه: إن فشل الحفظ يُلتقط أدناه.
                db.SyncIngestLogs.Add(new SyncIngestLog
                {
                    SourceChangeLogId = change.Id,
                    Entity = change.Entity,
                    EntityId = change.EntityId,
                    Op = change.Op,
                    AppliedAt = DateTime.UtcNow,
                });

                // Saving the ingest log together with the change means a resend after a failed
                // save is retried rather than skipped.
                await db.SaveChangesAsync(ct);  // حفظ لكل تغيير
                applied.Add(change.Id);
            }
            catch (Exception ex)
            {
                // Clearing the tracker discards the failed change's pending entries so they are
                // not saved along with the next change.
                db.ChangeTracker.Clear();   // لا يلوّث الخطأ لاحق التغييرات في الدفعة
                errors.Add(new SyncItemError(change.Id, $"{ex.GetBaseException().GetType().Name}: {ex.GetBaseException().Message}"));
            }
        }

        // أعلى Seq مستلم في الدفعة؛ أخطاء المعرّف الواحد لا تجمّد المحطة كلها.
        var maxSeq = changes.Count > 0 ? changes.Max(c => c.Seq) : 0;
        // maxSeq is the highest Seq in the batch even when some items failed, for example 42 when
        // Seq 40 errors.
        return new SyncPushResult(applied, skipped, maxSeq, errors);
    }
}
