/*
 * Maintains the links between users and roles, each call opening and disposing its own context
 * from the factory. Links are listed by user or by role, added one at a time, and removed by the
 * pair of ids rather than by the link's own Id.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class UserRoleRepository : IUserRoleRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public UserRoleRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<IReadOnlyList<UserRole>> GetByUserIdAsync(Guid userId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns links only, untracked and without their User or Role navigations loaded; an
        // unknown user gives an empty list.
        return await db.UserRoles.AsNoTracking().Where(x => x.UserId == userId).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<UserRole>> GetByRoleIdAsync(Guid roleId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.UserRoles.AsNoTracking().Where(x => x.RoleId == roleId).ToListAsync(ct);
    }

    public async Task AddAsync(UserRole userRole, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Add tracks any User or Role set on the navigations as Added too, so they would be
        // inserted along with the link.
        db.UserRoles.Add(userRole);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid userId, Guid roleId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Deletes every row matching both ids in one statement, duplicates included; no match
        // deletes nothing and raises no error.
        await db.UserRoles.Where(x => x.UserId == userId && x.RoleId == roleId).ExecuteDeleteAsync(ct);
    }
}
