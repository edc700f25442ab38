using System.Reactive.Disposables;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Who the current work runs for: the user, what it may do, and its settings scope.
/// </summary>
public class UserContext
{
    private static readonly AsyncLocal<UserContext> s_current = new();

    public UserContext(ServerUser user, AuthorizationToken authorizationToken, SettingsScope settingsScope)
    {
        User = user;
        AuthorizationToken = authorizationToken;
        SettingsScope = settingsScope;
    }

    public static UserContext Current
    {
        get => s_current.Value;
        internal set => s_current.Value = value;
    }

    public ServerUser User { get; }
    public AuthorizationToken AuthorizationToken { get; }
    public SettingsScope SettingsScope { get; }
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
        return Disposable.Create(() => UserContext.Current = previous);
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
