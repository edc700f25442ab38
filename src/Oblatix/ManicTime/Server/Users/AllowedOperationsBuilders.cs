using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the caller may do with a user: not delete, archive or lock itself; activate an archived
/// user while a user slot is free; reset the password and change the e-mail of the server's own
/// accounts when the server signs in with them.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        var isCaller = user.UserId == currentUserId;
        if (!isCaller)
            operations.Add(ServerUserOperation.Delete);
        if (!isCaller && !user.Archived)
            operations.Add(ServerUserOperation.Archive);
        if (user.Archived && isUserCountBelowLicenseLimit)
            operations.Add(ServerUserOperation.Activate);
        if (authenticationType == "ManicTime" && user.UserType == "ManicTime")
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
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user) => userAllowedOperationsBuilder.Build(user);
}

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllOperations(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken);
}
