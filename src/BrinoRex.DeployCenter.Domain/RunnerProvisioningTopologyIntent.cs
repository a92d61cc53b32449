using System.ComponentModel.DataAnnotations.Schema;

namespace BrinoRex.DeployCenter.Domain;

/// <summary>Row of the table that DeployCenterSchemaMigration creates, hence its explicit column names.</summary>
public class RunnerProvisioningTopologyIntent
{
    [Column("Id")]
    public Guid Id { get; set; }

    [Column("TopologyJson")]
    public string TopologyJson { get; set; } = string.Empty;

    [Column("CreatedAt")]
    public long CreatedAt { get; set; }
}
