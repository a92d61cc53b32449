/*
 * Defines the status and kind enums for executions, steps, jobs, store jobs and triggers.
 */
namespace BrinoRex.DeployCenter.Domain;

/// <summary>
/// Every status enum here starts with Pending, value 0, which is the default of a status field left
/// unset.
/// </summary>
public enum DeploymentExecutionStatus { Pending, Queued, Running, Resuming, Succeeded, Failed }

public enum DeploymentStepStatus { Pending, Running, WaitingApproval, Succeeded, Failed }

public enum JobExecutionStatus { Pending, Claimed, Running, Succeeded, Failed }

public enum StoreJobStatus { Pending, Running, Succeeded, Failed }

public enum StoreJobType { SyncApp, CreateKeystore }

public enum TriggerKind { Schedule, Webhook }
