/*
 * Holds a step template found by key; its versions are StepTemplateVersion rows.
 */
namespace BrinoRex.DeployCenter.Domain;

public class StepTemplate
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
}
