/*
 * Gets the allowed operations for one user by passing it as a one-element batch to
 * GetAllOperations and returning the only entry's set. Single throws if the result has no entries
 * or several.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public static class UserServiceExtensions
	{
		public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
			this IUserService userService,
			ServerUser user,
			int currentUserId,
			CancellationToken cancellationToken = default)
		{
			var singleResult = await userService.GetAllOperations(currentUserId, new[] { user }, cancellationToken).ConfigureAwait(false);
			return singleResult.Single().Value;
		}
	}
}
