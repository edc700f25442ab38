using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Who the current work runs for: the user, what it may do, and its settings scope.
/// </summary>
public class UserContext(ServerUser user, AuthorizationToken authorizationToken, SettingsScope settingsScope)
{
    private static readonly AsyncLocal<UserContext> s_current = new();

    public static UserContext Current
    {
        get => s_current.Value;
        internal set => s_current.Value = value;
    }

    public ServerUser User { get; } = user;
    public AuthorizationToken AuthorizationToken { get; } = authorizationToken;
    public SettingsScope SettingsScope { get; } = settingsScope;
}

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Makes the context current until the scope is disposed.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

public class UserContextScopeFactory : IUserContextScopeFactory
{
    public IDisposable Create(UserContext userContext)
    {
        var previous = UserContext.Current;
        UserContext.Current = userContext;
        return new Scope(() => UserContext.Current = previous);
    }

    private sealed class Scope(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}

public interface IUserAccessor
{
    ServerUser User { get; }
}

public class UserAccessor : IUserAccessor
{
    public ServerUser User => UserContext.Current?.User;
}
