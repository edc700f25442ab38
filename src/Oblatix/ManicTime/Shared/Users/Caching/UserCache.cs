namespace Oblatix.ManicTime.Shared.Users.Caching;

/// <summary>
/// The users by their encrypted token, read again after any user is saved or deleted.
/// </summary>
public class UserCache
{
    private readonly UserDatabase _userDatabase;
    private readonly object _syncRoot = new();
    private Dictionary<string, ServerUser> _usersByToken;

    public UserCache(UserDatabase userDatabase)
    {
        _userDatabase = userDatabase;
        // Any change drops the whole map; the next lookup reloads all users.
        _userDatabase.Changed += () =>
        {
            lock (_syncRoot)
                _usersByToken = null;
        };
    }

    public ServerUser GetByAccessToken(string encryptedToken)
    {
        lock (_syncRoot)
        {
            // Loaded under the lock, so other lookups wait for the read. Users without a token are
            // left out; for a shared token the first user wins.
            _usersByToken ??= _userDatabase.GetAsync(UserDatabaseQuery.All, CancellationToken.None).GetAwaiter().GetResult()
                .Where(a => a.Token != null).GroupBy(a => a.Token).ToDictionary(a => a.Key, a => a.First());
            // An unknown token gives null.
            return _usersByToken.GetValueOrDefault(encryptedToken);
        }
    }
}
