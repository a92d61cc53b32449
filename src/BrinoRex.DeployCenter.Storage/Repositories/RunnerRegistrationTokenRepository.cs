/*
 * Persists runner registration tokens, using a new context from the factory for each operation and
 * disposing it on return. Tokens are looked up by id or by TokenHash, which means callers hash a
 * presented token before calling GetByTokenHashAsync. Reads are untracked and writes commit
 * immediately.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class RunnerRegistrationTokenRepository : IRunnerRegistrationTokenRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public RunnerRegistrationTokenRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<RunnerRegistrationToken?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.RunnerRegistrationTokens.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<RunnerRegistrationToken?> GetByTokenHashAsync(string tokenHash, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Matches the stored hash string exactly as given; any difference in encoding or letter
        // case can make the lookup return null.
        return await db.RunnerRegistrationTokens.AsNoTracking().FirstOrDefaultAsync(x => x.TokenHash == tokenHash, ct);
    }

    public async Task<IReadOnlyList<RunnerRegistrationToken>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // No ordering is applied, so the order of the list is not defined and can change between
        // calls.
        return await db.RunnerRegistrationTokens.AsNoTracking().ToListAsync(ct);
    }

    public async Task AddAsync(RunnerRegistrationToken token, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.RunnerRegistrationTokens.Add(token);
        // Inserts the token on SaveChangesAsync; a duplicate primary key throws DbUpdateException.
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(RunnerRegistrationToken token, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // All columns are written from the passed object; if the row was deleted meanwhile,
        // SaveChangesAsync throws DbUpdateConcurrencyException.
        db.RunnerRegistrationTokens.Update(token);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Runs a single DELETE in the database; a missing id affects zero rows without error.
        await db.RunnerRegistrationTokens.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
