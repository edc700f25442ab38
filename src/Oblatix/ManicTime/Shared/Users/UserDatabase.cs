using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users to read; All takes archived users and leaves out those marked as deleted.
/// </summary>
public record UserDatabaseQuery
{
    /// <summary>
    /// Shared instance; the With methods return copies, so All itself never changes.
    /// </summary>
    public static UserDatabaseQuery All { get; } = new();

    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }
    public int[] UserIds { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    /// <summary>
    /// UserKey is compared only when UserType is set, so a key without a type filters nothing.
    /// UserIds null matches every user; an empty array matches none.
    /// </summary>
    public bool Matches(ServerUser user) =>
        (IncludeArchived || !user.Archived)
        && (IncludeMarkedAsDeleted || !user.Deleted)
        && (UserIds == null || UserIds.Contains(user.UserId))
        && (UserType == null || (user.UserType == UserType && user.UserKey == UserKey));
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    /// <summary>
    /// Stores the user; a new user (UserId 0) gets its id here.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}

/// <summary>
/// The users as documents "Users/{id}".
/// </summary>
public class UserDatabase : IUserDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public UserDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public event Action Changed;

    /// <summary>
    /// Reads every "Users/" document and filters in memory; the result is ordered by UserId
    /// whatever order the store returns.
    /// </summary>
    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        (await _documentDatabase.GetAllAsync<ServerUser>("Users/", cancellationToken).ConfigureAwait(false))
        .Where(query.Matches).OrderBy(a => a.UserId).ToArray();

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    /// <summary>
    /// Called with no ids, this passes an empty array and so returns no users, not all of them.
    /// </summary>
    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // UserId 0 marks an unsaved user; it takes the next "Users" id before the write. Only the
        // returned copy carries that id.
        if (user.UserId == 0)
            user = user with { UserId = await _documentDatabase.NextIdAsync("Users", cancellationToken).ConfigureAwait(false) };
        await _documentDatabase.SaveAsync("Users/" + user.UserId, user, cancellationToken).ConfigureAwait(false);
        // Raised after every save, changed or not; not raised when the write throws.
        Changed?.Invoke();
        return user;
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        await _documentDatabase.DeleteAsync("Users/" + userId, cancellationToken).ConfigureAwait(false);
        Changed?.Invoke();
    }
}
