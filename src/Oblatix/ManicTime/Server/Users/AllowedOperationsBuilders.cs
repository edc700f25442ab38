using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the caller may do with a user: not delete, archive or lock itself; activate an archived
/// user while a user slot is free; reset the password and change the e-mail of the server's own
/// accounts when the server signs in with them.
/// </summary>
public class UserAllowedOperationsBuilder
{
    private readonly string _authenticationType;
    private readonly int _currentUserId;
    private readonly bool _isUserCountBelowLicenseLimit;

    public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
    {
        _authenticationType = authenticationType;
        _currentUserId = currentUserId;
        _isUserCountBelowLicenseLimit = isUserCountBelowLicenseLimit;
    }

    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        var isCaller = user.UserId == _currentUserId;
        if (!isCaller)
            operations.Add(ServerUserOperation.Delete);
        if (!isCaller && !user.Archived)
            operations.Add(ServerUserOperation.Archive);
        if (user.Archived && _isUserCountBelowLicenseLimit)
            operations.Add(ServerUserOperation.Activate);
        if (_authenticationType == "ManicTime" && user.UserType == "ManicTime")
        {
            operations.Add(ServerUserOperation.ResetPassword);
            operations.Add(ServerUserOperation.ChangeEmail);
            if (!isCaller)
                operations.Add(ServerUserOperation.Lock);
        }
        return operations;
    }
}

/// <summary>
/// The operations of each of many users, by the rules of one builder.
/// </summary>
public class UsersAllowedOperationsBuilder
{
    private readonly UserAllowedOperationsBuilder _userAllowedOperationsBuilder;

    public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
    {
        _userAllowedOperationsBuilder = userAllowedOperationsBuilder;
    }

    public IReadOnlySet<ServerUserOperation> Build(ServerUser user) => _userAllowedOperationsBuilder.Build(user);
}

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllOperations(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken);
}
