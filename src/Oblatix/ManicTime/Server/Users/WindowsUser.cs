/*
 * Represents a Windows account by its security identifier, used as UserKey, and its account name.
 * It fetches display details through a lookup delegate supplied at construction, bounded by a
 * timeout.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	[SupportedOSPlatform("windows")]
	public class WindowsUser : IUserSource
	{
		private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;
		public string UserType => "Windows";
		public string UserKey { get; }
		public string Username { get; }


		public WindowsUser(
			string securityId,
			string username,
			Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
		{
			this.UserKey = securityId;
			this.Username = username;
			_getUserDetailsBySidAsync = getUserDetailsBySidAsync;
		}

		public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
		{
			if (windowsIdentity == null)
				throw new ArgumentNullException(nameof(windowsIdentity));
			// A WindowsIdentity with no user security identifier, such as an anonymous token, has
			// no key to store, so it is rejected.
			if (windowsIdentity.User == null)
				throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
			return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
		}

		public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
		{
			var getUserDetailsTask = this._getUserDetailsBySidAsync(this.UserKey, cancellationToken);
			using var timeoutCancellationTokenSource = new CancellationTokenSource(timeout);
			// The delay only ends when the timeout source cancels it, so if the lookup has not
			// finished by then, the delay wins and null is returned. For example, with a 30-second
			// timeout, a lookup taking 40 seconds yields null.
			return await Task.WhenAny(getUserDetailsTask, Task.Delay(Timeout.Infinite, timeoutCancellationTokenSource.Token))
				.ContinueWith(winner => winner.Result == getUserDetailsTask ? getUserDetailsTask.Result : null, cancellationToken);
		}
	}
}
