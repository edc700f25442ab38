using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Notifications;

public record Notification(int Id, int UserId) : IDocument;

public class NotificationService(DocumentDatabase documentDatabase) : DocumentCollection<Notification>(documentDatabase, "Notifications")
{
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) => DeleteWhereAsync(a => a.UserId == userId, cancellationToken);
}
