/*
 * Holds a numbered version of one step template with its creation time.
 */
namespace BrinoRex.DeployCenter.Domain;

public class StepTemplateVersion
{
    public Guid Id { get; set; }
    public Guid TemplateId { get; set; }
    public int Version { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
