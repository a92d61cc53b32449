/*
 * Holds a notification channel, optionally tied to a project, with JSON configuration and the
 * outcome of its last delivery.
 */
namespace BrinoRex.DeployCenter.Domain;

public class NotificationChannel
{
    public Guid Id { get; set; }
    public Guid? ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public string? ConfigJson { get; set; }
    public DateTimeOffset? LastDeliveryAt { get; set; }
    /// <summary>
    /// Being a nullable bool, it separates a channel that has no recorded delivery from one whose
    /// delivery failed.
    /// </summary>
    public bool? LastDeliverySuccess { get; set; }
    public string? LastDeliveryReceiptJson { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
