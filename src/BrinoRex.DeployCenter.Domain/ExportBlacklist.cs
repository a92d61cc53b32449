/*
 * Holds a path pattern blocked for one publisher, switched on and off by IsActive.
 */
namespace BrinoRex.DeployCenter.Domain;

public class ExportBlacklist
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string PathPattern { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
