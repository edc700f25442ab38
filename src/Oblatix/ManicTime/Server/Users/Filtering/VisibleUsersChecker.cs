using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering
{
	/// <summary>
	/// When reading user data user can request other users that it can access.
	/// </summary>
	/// <remarks>
	/// This class provides required methods for removing data when user has not access to view that data.
	/// </remarks>
	public class VisibleUsersChecker
	{
		private readonly IUserAccessor _userAccessor;
		private readonly IUserDatabase _userDatabase;
		private readonly IMultitenancySettings _multitenancySettings;
		private readonly TeamMembersChecker _teamMembersChecker;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		public VisibleUsersChecker(
			IAuthorizationTokenAccessor authorizationTokenAccessor,
			IUserAccessor userAccessor,
			IUserDatabase userDatabase,
			IMultitenancySettings multitenancySettings,
			TeamMembersChecker teamMembersChecker)
		{
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_userAccessor = userAccessor;
			_userDatabase = userDatabase;
			_multitenancySettings = multitenancySettings;
			_teamMembersChecker = teamMembersChecker;
		}

		/// <summary>
		/// Null means no id filter, so every user visible to the caller is returned.
		/// </summary>
		public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
		{
			return await this.GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// A null array means all users, and an empty array returns none. Ids that are missing or
		/// not visible are left out, and no error is raised.
		/// </summary>
		public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[] userIdsToCheck, CancellationToken cancellationToken = default)
		{
			if (userIdsToCheck?.Length == 0)
				return Array.Empty<ServerUser>();

			// For multitenancy accounts users can work only on their own data.
			if (_multitenancySettings.Enabled)
			{
				// With multitenancy on, only the caller's own record can come back, whatever ids
				// are asked for.
				if (userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId))
					return new[] { _userAccessor.User };

				return Array.Empty<ServerUser>();
			}

			// Quick check for peformance
			if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
				return new[] { _userAccessor.User };

			// The database is read before the permission check, so a caller with full ViewUser
			// rights gets exactly these rows.
			ServerUser[] users;
			if (userIdsToCheck == null)
				users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
			else
				users = await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

			// It is possible to view all users.
			if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUser))
				return users;

			// Without ViewUser on everyone, the caller sees only team members they hold ViewUser
			// for, plus themselves.
			var otherTeamMemberIds = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUser, cancellationToken).ConfigureAwait(false);
			var returnUserIds = otherTeamMemberIds.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();
			// Keeps the database order and drops every user outside the allowed set.
			return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
		}
	}
}
