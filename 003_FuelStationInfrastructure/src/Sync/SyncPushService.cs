using System.Net.Http.Json;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;
using FuelStation.Infrastructure.Persistence;
using FuelStation.Shared.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// تنفيذ دفع المزامنة — يقرأ صفوف ChangeLog غير المؤكَّدة بترتيب Seq،
/// يحوّلها إلى حمولة العقد المشترك، يرسلها إلى السحابة
/// ثم يؤشّر النجاح/الفشل لكل صف بناءً على النتيجة.
///
/// <para>
/// <b>مبدأ المصدر الوحيد</b>: لا تُعدِّل هذه الخدمة بياناتٍ تشغيليةً
/// على المحلي — الصفوف التي لم تُطبَّق على السحابة تبقى كما هي
/// (Pending/Failed) ويُعاد إرسالها في الدورة التالية إلى أن ينشأ
/// الاتصال. الكائن الوحيد الذي يُحدَّث محلياً هو ChangeLog
/// نفسه بأعلام المزامنة.
/// </para>
///
/// <para>
/// <b>صمود أمام انقطاع الشبكة واستعادة الخادم</b>: جميع رسائل الشبكة ملتفّة
/// داخل try/catch ولا يغيّر «الفشل المؤقت» SyncStatus إلى Failed؛ يُسجَّل فقط
/// وقت المحاولة ويزداد RetryCount. الوسم «Failed» محجوز للصف الذي لم تقبله
/// السحابة ضمن نتيجة دفعةٍ ناجحة.
/// </para>
/// </summary>
public sealed class SyncPushService : ISyncPushService
{
    /// <summary>
    /// إصدار الحزمة الحالي — يُقرأ مرّةً من تجميعة الدخول ويُخزَّن
    /// ليرسَل كمعلومة تشخيصية مع كل دفعةٍ. غياب تجميعة الدخول أو
    /// إصدارها يُعيد null بدلاً من تعطيل الدفع بأكمله لمسألة تشخيصية.
    /// </summary>
    private static readonly string? AppVersion = System.Reflection.Assembly
        .GetEntryAssembly()?.GetName().Version?.ToString(3);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ISyncTokenProvider _tokenProvider;
    private readonly IStationContext _stationContext;
    private readonly IOptionsMonitor<SyncAgentOptions> _options;
    private readonly ISyncStatusService _status;
    private readonly ILogger<SyncPushService> _logger;

    /// <summary>
    /// مانع تزامن داخل العملية: إذا كانت دورة دفع ما تزال جارية فإن
    /// الدورة التالية تُتخطّى بدل أن تبدأ بالتوازي معها. وبدون هذا المانع
    /// يمكن لدورتين متوازيتين أن تقرأا الصفوف <i>نفسها</i> من ChangeLog
    /// (كلاهما ما يزال غير مؤكَّد لأن التأشير Synced يحدث بعد استجابة
    /// السحابة)، فترسلان حزمتين مكرَّرتين.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncPushService(
        IServiceScopeFactory scopeFactory,
        IHttpClientFactory httpFactory,
        ISyncTokenProvider tokenProvider,
        IStationContext stationContext,
        IOptionsMonitor<SyncAgentOptions> options,
        ISyncStatusService status,
        ILogger<SyncPushService> logger)
    {
        _scopeFactory = scopeFactory;
        _httpFactory = httpFactory;
        _tokenProvider = tokenProvider;
        _stationContext = stationContext;
        _options = options;
        _status = status;
        _logger = logger;
    }

    /// <summary>
    /// Entry point for one push cycle. Cycles never overlap: a call made while another runs returns
    /// at once without waiting, and cancellation through ct can also end the wait with an
    /// exception.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        // دخول «غير متداخل»: إذا كانت دورة دفع سابقة ما تزال جارية نتركها
        // تكمل بدل بدء دورة متوازية على الصفوف نفسها (انظر _gate أعلاه).
        // الدورة التالية تلتقط أيَّ صفوف ما تزال غير مؤكَّدة بعدها.
        if (!await _gate.WaitAsync(0, ct))
        {
            _logger.LogDebug("وكيل المزامنة: دورة سابقة ما تزال قيد التنفيذ — تم تخطي هذه الدورة.");
            return;
        }
        try
        {
            // The gate is released in finally, so a cycle that throws (cancellation, a database
            // error) does not leave every later cycle skipped for good.
            await RunCoreAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task RunCoreAsync(CancellationToken ct)
    {
        // Options are read once per cycle, so a settings change takes effect on the next cycle,
        // not partway through this one.
        var opts = _options.CurrentValue;

        // الإعدادات غير مكتملة (لا عنوان خادم أو لا مفتاح API):
        // نبلّغ الحالة للواجهة فقط ولا نحاول الاتصال.
        if (string.IsNullOrWhiteSpace(opts.BaseUrl) || string.IsNullOrWhiteSpace(opts.ApiKey))
        {
            _status.ReportNotConfigured();
            return;
        }

        try
        {
            // Reading StationId is only a probe. An InvalidOperationException means no station is
            // set yet, and the cycle ends without reporting any status.
            _ = _stationContext.StationId;
        }
        catch (InvalidOperationException)
        {
            // قاعدة بلا محطة (تهيئة بعد التثبيت) — لا شيء نزامنه بعد.
            return;
        }

        _status.ReportAttemptStarted();

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // الصفوف المعلَّقة: كل ما في ChangeLog حالته ليست Synced
        // (Pending/Failed)، بترتيب Seq، بحدٍّ أقصى حجم الدفعة.
        var pending = await db.ChangeLogs
            .Where(c => c.SyncStatus != SyncStatus.Synced)
            .OrderBy(c => c.Seq)
            .Take(Math.Max(1, opts.BatchSize))
            .ToListAsync(ct);

        if (pending.Count == 0)
        {
            _status.ReportSuccess(0);
            return;
        }

        var token = await _tokenProvider.GetTokenAsync(ct);
        if (string.IsNullOrEmpty(token))
        {
            _logger.LogDebug("وكيل المزامنة: لا يوجد رمز دخول صالح حالياً — ستُعاد المحاولة لاحقاً.");
            _status.ReportFailure("تعذّر الحصول على رمز الدخول من السحابة — تحقّق من عنوان الخادم ومفتاح API.");
            return;
        }

        // Math.Max(1, BatchSize) above means a zero or negative batch size still pushes one row
        // per cycle instead of none.
        var request = new SyncPushRequest(
            pending.Select(c => new ChangeLogPushItem(c.Id, c.Seq, c.Entity, c.EntityId, c.Op, c.Payload, c.UpdatedAt)).ToList(),
            AppVersion);

        var client = _httpFactory.CreateClient("CloudSync");
        if (client.BaseAddress == null && !string.IsNullOrWhiteSpace(opts.BaseUrl))
        {
            client.BaseAddress = new Uri(opts.BaseUrl);
        }

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "api/sync/push")
        {
            Content = JsonContent.Create(request, options: SyncJson.Http)
        };
        httpRequest.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(httpRequest, ct);
        }
        catch (Exception ex)
        {
            // انقطاع الشبكة / الخادم: ستُعاد المحاولة في الدورة التالية.
            // لا نثبّت الصفوف على «Failed» بل نحافظ على حالتها الحالية
            // (Pending أو Failed سابقاً) ونسجّل المحاولة فقط، كي
            // يعاد إرسالها بعد استعادة الاتصال.
            _logger.LogDebug(ex, "وكيل المزامنة: تعذّر الاتصال بالسحابة — الدفعة تبقى معلَّقة وستُعاد لاحقاً.");
            // The rows keep their current SyncStatus here. Only LastAttemptAt and RetryCount
            // change, so a network outage never turns Pending rows into Failed.
            MarkAttempt(pending, success: false);
            await db.SaveChangesAsync(ct);
            _status.ReportFailure("تعذّر الاتصال بالخادم السحابي.");
            return;
        }

        // رمز مرفوض: نُفرغ التخزين المؤقت حتى تسحبه الدورة المقبلة من جديد.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // Invalidate drops the cached token so the next cycle fetches a new one instead of
            // resending the rejected one.
            _tokenProvider.Invalidate();
            MarkAttempt(pending, success: false);
            await db.SaveChangesAsync(ct);
            _status.ReportFailure("رمز الدخول مرفوض من الخادم — تحقّق من مفتاح API.");
            return;
        }

        // رفض الدفعة كلها من الخادم: لا نؤشّر أيَّ صفٍّ بعينه «Failed»
        // (قد يكون السبب مؤقتاً وقابلاً للحل على الخادم) — نسجّل المحاولة
        // ونحاول في الدورة التالية.
        if (!response.IsSuccessStatusCode)
        {
            MarkAttempt(pending, success: false);
            await db.SaveChangesAsync(ct);
            _status.ReportFailure($"استجابة غير ناجحة من الخادم ({(int)response.StatusCode}).");
            return;
        }

        // النجاح على المستوى الكلي لا يعني نجاح كل عنصر هنا — النجاح
        // الجزئي مشروع، والعناصر التي فشل تطبيقها على السحابة تُعاد
        // لاحقاً.
        var serverResult = await response.Content.ReadFromJsonAsync<SyncPushResult>(SyncJson.Http, ct);
        // A null body leaves the rows untouched, with no attempt time and no retry count, so they
        // are sent again unchanged next cycle.
        if (serverResult == null)
        {
            _status.ReportFailure("استجابة غير متوقَّعة من الخادم.");
            return;
        }

        // Skipped ids count as success. The server already holds those rows, so confirming them
        // stops endless resends of duplicates. Ids in the result that are not in this batch are
        // ignored.
        var successIds = new HashSet<Guid>(
            serverResult.AppliedIds.Concat(serverResult.SkippedIds));

        var attemptedAt = DateTime.UtcNow;
        int confirmedCount = 0;
        foreach (var change in pending)
        {
            change.LastAttemptAt = attemptedAt;
            if (successIds.Contains(change.Id))
            {
                change.SyncStatus = SyncStatus.Synced;
                change.ConfirmedAt = attemptedAt;
                confirmedCount++;
            }
            else
            {
                // لم تقبله السحابة — يزداد عدّاد المحاولات ويؤشَّر Failed،
                // ويُعاد إرساله في الدورة التالية.
                change.RetryCount++;
                // A row missing from both lists becomes Failed. Since the query selects everything
                // not Synced, Failed rows are still picked up and resent.
                change.SyncStatus = SyncStatus.Failed;
            }
        }
        // حفظ أعلام المزامنة محلياً بعد رد السحابة.
        try
        {
            // Statuses are saved only after the server has answered. If the process dies before
            // this save, the same rows are resent and will come back as skipped.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // سباق تزامن نادر — لا حاجة للتسجيل كخطأ؛
            // ستُصحَّح الحالة في الدورة التالية بطبيعتها.
            _logger.LogDebug("وكيل المزامنة: تضارب تزامن أثناء تحديث حالات ChangeLog — ستُصحَّح في الدورة التالية.");
        }

        if (serverResult.Errors.Count > 0)
        {
            // الصفوف المرفوضة تحديداً هي تشخيصٌ حقيقيٌّ على مستوى البيانات
            // أو الخادم — نسجّلها صريحةً في السجلات مع أول الأسباب بدل
            // المرور عليها بصمت.
            _logger.LogWarning(
                "وكيل المزامنة: {Count} عنصر فشل تطبيقه على السحابة وسيُعاد إرساله. أول الأسباب: {Reasons}",
                serverResult.Errors.Count,
                string.Join(" | ", serverResult.Errors.Take(3).Select(e => e.Message)));
            // The failure message compares the server's error count with the batch size. For
            // example, 2 errors in a batch of 50 reads "2 of 50".
            _status.ReportFailure(
                $"فشل تطبيق {serverResult.Errors.Count} من {pending.Count} تغييراً على السحابة — ستُعاد المحاولة.");
        }
        else
        {
            _status.ReportSuccess(confirmedCount);
        }
    }

    public async Task<int> GetPendingCountAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // This uses the same "not Synced" filter as the push query, so Failed rows are counted
        // as pending too.
        return await db.ChangeLogs.CountAsync(c => c.SyncStatus != SyncStatus.Synced, ct);
    }

    /// <summary>
    /// اختبار اتصال منفصل عن حالة آخر دورة: يطلب نقطة <c>health</c> خفيفة
    /// بمهلة خمس ثوانٍ — نداء HTTP منفرد، لا يمسّ قاعدة البيانات ولا أي
    /// حالة مخزّنة للوكيل. يُعيد false عند غياب عنوان الخادم أو عند أي خطأ.
    /// </summary>
    public async Task<bool> CheckServerReachableAsync(CancellationToken ct = default)
    {
        var opts = _options.CurrentValue;
        if (string.IsNullOrWhiteSpace(opts.BaseUrl))
        {
            return false;
        }
        try
        {
            var client = _httpFactory.CreateClient("CloudSync");
            if (client.BaseAddress == null)
            {
                client.BaseAddress = new Uri(opts.BaseUrl);
            }
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source keeps the caller's cancellation and adds a 5-second cap. A timeout
            // throws and ends up in the catch as false.
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            using var response = await client.GetAsync("health", cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The success parameter only controls the retry count. Every call in this class passes false.
    /// </summary>
    private static void MarkAttempt(IEnumerable<ChangeLog> rows, bool success)
    {
        var now = DateTime.UtcNow;
        foreach (var change in rows)
        {
            change.LastAttemptAt = now;
            // يُسجَّل وقت المحاولة دائماً؛ ويزداد عدّاد المحاولات فقط
            // عند فشل الدفعة، دون تغيير حالة المزامنة.
            if (!success)
            {
                change.RetryCount++;
            }
        }
    }
}
