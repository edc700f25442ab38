using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Notifications;

public record Notification(int Id, int UserId) : IDocument;

public class NotificationService : DocumentCollection<Notification>
{
    public NotificationService(DocumentDatabase documentDatabase) : base(documentDatabase, "Notifications")
    {
    }

    /// <summary>
    /// Deletes every notification of the user; no match deletes nothing.
    /// </summary>
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) => DeleteWhereAsync(a => a.UserId == userId, cancellationToken);
}
