using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Security;

public enum Operation
{
    ManageUsers,
    ViewUser,
    EditScreenshots,
    ReadServerSetup,
    DownloadDataFromClient
}

/// <summary>
/// The operations a user may carry out, as its server roles grant them.
/// </summary>
public class AuthorizationToken
{
    private readonly HashSet<Operation> _operations;

    public AuthorizationToken(IEnumerable<Operation> operations)
    {
        _operations = operations.ToHashSet();
    }

    /// <summary>
    /// The token of work that runs for no signed-in caller; it allows nothing.
    /// </summary>
    public static AuthorizationToken NotSet { get; } = new(Array.Empty<Operation>());

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new OperationNotAuthorizedException(operation);
    }
}

public class OperationNotAuthorizedException : Exception
{
    public OperationNotAuthorizedException(Operation operation) : base($"Operation {operation} is not allowed.")
    {
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public class AuthorizationTokenAccessor : IAuthorizationTokenAccessor
{
    public AuthorizationToken Token => UserContext.Current?.AuthorizationToken ?? AuthorizationToken.NotSet;
}
