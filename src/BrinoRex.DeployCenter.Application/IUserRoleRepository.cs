/*
 * Declares the links between users and roles. A link is listed from either side and deleted by the
 * pair of user id and role id.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IUserRoleRepository
{
    Task<IReadOnlyList<UserRole>> GetByUserIdAsync(Guid userId, CancellationToken ct = default);
    Task<IReadOnlyList<UserRole>> GetByRoleIdAsync(Guid roleId, CancellationToken ct = default);
    Task AddAsync(UserRole userRole, CancellationToken ct = default);
    Task DeleteAsync(Guid userId, Guid roleId, CancellationToken ct = default);
}
