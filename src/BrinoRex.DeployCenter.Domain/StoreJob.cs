/*
 * Holds one scheduled job for a store account: its type, status, next run time, start time,
 * creation and update times, and optional error text.
 */
namespace BrinoRex.DeployCenter.Domain;

public class StoreJob
{
    public Guid Id { get; set; }
    public Guid StoreAccountId { get; set; }
    public StoreJobType Type { get; set; }
    public StoreJobStatus Status { get; set; }
    public DateTimeOffset NextRunAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string? Error { get; set; }
}
