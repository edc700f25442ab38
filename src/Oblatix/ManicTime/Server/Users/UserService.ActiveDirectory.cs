/*
 * Refreshes stored user names and emails from Windows account data. UpdateNamesFromActiveDirectory
 * awaits each user's refresh in turn. UpdateUserDetailsFromActiveDirectoryAsync looks the user up
 * by the security identifier kept in UserKey and saves any changes through the user database.
 * Nothing happens unless the configured authentication type is Windows.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public virtual async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.UpdateNamesFromActiveDirectory"))
			{
				foreach (ServerUser user in users)
				{
					await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
				}
			}
		}
		public virtual async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.UpdateNameFromActiveDirectory"))
			{
				var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
				if (windowsUser == null)
					return;

				var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
				// Saves only on a real change, and a null details result, null name or null email
				// counts as no change for that field. For example, details with a null name, the
				// same username and the same email skip the save.
				if ((userDetails?.Name != null
				    && user.DisplayName != userDetails.Name)
				 || (user.Username != windowsUser.Username)
				 || (userDetails != null
				  && userDetails.Email != null
				  && user.Email != userDetails.Email))
				{
					await _userDatabase.SaveAsync(
						user.Update(
							username: windowsUser.Username,
							displayName: userDetails?.Name ?? user.DisplayName,
							userKey: user.UserKey,
							email: userDetails?.Email ?? user.Email),
						cancellationToken)
					.ConfigureAwait(false);
				}
			}
		}
	}
}
