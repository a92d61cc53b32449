/*
 * Manages step templates and their numbered versions through EF Core, with one context per method
 * call. Templates are looked up by id or key and listed by key. Versions are listed newest first,
 * and the latest version is the first row of that same order. Version numbers are assigned only in
 * AddVersionAsync, which locks the template row inside a transaction so that two concurrent calls
 * for one template do not both read the same maximum.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

/// <summary>Pg-реализация <see cref="IStepTemplateRepository"/>: каталог шаблонов и их неизменяемые версии.</summary>
public sealed class StepTemplateRepository : IStepTemplateRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public StepTemplateRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<StepTemplate?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StepTemplates.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<StepTemplate?> GetByKeyAsync(string key, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StepTemplates.AsNoTracking().FirstOrDefaultAsync(x => x.Key == key, ct);
    }

    public async Task<IReadOnlyList<StepTemplate>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StepTemplates.AsNoTracking().OrderBy(x => x.Key).ToListAsync(ct);
    }

    public async Task AddAsync(StepTemplate template, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.StepTemplates.Add(template);
        await db.SaveChangesAsync(ct);
    }

    public async Task<StepTemplateVersion?> GetVersionByIdAsync(Guid versionId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StepTemplateVersions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == versionId, ct);
    }

    public async Task<IReadOnlyList<StepTemplateVersion>> GetVersionsAsync(Guid templateId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Highest version first; an unknown template id returns an empty list.
        return await db.StepTemplateVersions.AsNoTracking()
            .Where(x => x.TemplateId == templateId)
            .OrderByDescending(x => x.Version)
            .ToListAsync(ct);
    }

    public async Task<StepTemplateVersion?> GetLatestVersionAsync(Guid templateId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Same ordering as GetVersionsAsync but takes only the first row, so it returns null when
        // the template has no versions.
        return await db.StepTemplateVersions.AsNoTracking()
            .Where(x => x.TemplateId == templateId)
            .OrderByDescending(x => x.Version)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>Атомарно назначает версию <c>max+1</c> и вставляет: строка шаблона блокируется <c>FOR UPDATE</c> до коммита.
    /// Транзакцию открывает <c>BeginTransactionAsync</c>, не оборачивая в <c>CreateExecutionStrategy()</c>.</summary>
    public async Task<StepTemplateVersion> AddVersionAsync(Guid templateId, StepTemplateVersion versionDraft, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // Locks the template row until commit, so a second call for the same template blocks here
        // and reads the maximum only after the first insert is committed.
        await db.Database.ExecuteSqlInterpolatedAsync($"SELECT 1 FROM step_templates WHERE id = {templateId} FOR UPDATE", ct);
        // Reads the current maximum and adds one: versions 1, 2 and 3 give 4. With no versions,
        // the lifted addition on a null Version yields null, and the fallback gives 1.
        var next = (await db.StepTemplateVersions.AsNoTracking()
                        .Where(x => x.TemplateId == templateId)
                        .OrderByDescending(x => x.Version)
                        .FirstOrDefaultAsync(ct))?.Version + 1 ?? 1;

        // A caller-supplied Id and CreatedAt are kept when they are set. TemplateId and Version
        // are always overwritten, so any draft values for them are ignored.
        versionDraft.Id = versionDraft.Id == Guid.Empty ? Guid.NewGuid() : versionDraft.Id;
        versionDraft.TemplateId = templateId;
        versionDraft.Version = next;
        versionDraft.CreatedAt = versionDraft.CreatedAt == default ? DateTimeOffset.UtcNow : versionDraft.CreatedAt;

        db.StepTemplateVersions.Add(versionDraft);
        await db.SaveChangesAsync(ct);
        // If SaveChanges throws, the commit is skipped and disposing the transaction rolls it
        // back, releasing the lock with no version inserted.
        await tx.CommitAsync(ct);
        return versionDraft;
    }
}
