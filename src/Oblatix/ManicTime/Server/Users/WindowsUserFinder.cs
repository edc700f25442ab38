/*
 * Resolves Windows accounts to WindowsUser objects by account name or security identifier, and
 * reads their display name and email from the local machine or the domain. Both finders end in
 * FindByIdentityReference, which translates the identifier back to an account name and hands
 * GetUserDetailsAsync to the new WindowsUser as its details lookup.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users
{
	public class WindowsUserFinder : IWindowsUserFinder
	{
		[SupportedOSPlatform("windows")]
		public WindowsUser Find(string username)
		{
			// A bare name gets the machine's NetBIOS domain prefix, so name becomes DOMAIN\name.
			// Names already holding a backslash or an @ pass through as given.
			var ntAccount = new NTAccount(username.Contains('\\') || username.Contains('@') ? username : $"{SharedWindowsHelper.GetMachineNetBiosDomain()}\\{username}");
			try
			{
				var securityIdentifier = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
				return FindByIdentityReference(securityIdentifier);
			}
			catch (SystemException)
			{
				// An account that cannot be translated to a security identifier yields null
				// instead of an exception.
				return null;
			}
		}


		[SupportedOSPlatform("windows")]
		public WindowsUser FindBySecurityId(string securityIdentifier)
		{
			return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
		}

		[SupportedOSPlatform("windows")]
		public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
		{
			return Task.Run(() =>
			{
				try
				{ 
					// The machine store is searched before the domain, and the first result with a
					// name wins. A cancellation thrown here is caught below, logged, and ends in
					// null.
					foreach (var contextType in new[] { ContextType.Machine, ContextType.Domain })
					{
						cancellationToken.ThrowIfCancellationRequested();
						var result = this.GetUserDetails(securityIdentifier, contextType);
						cancellationToken.ThrowIfCancellationRequested();
						if (result?.Name != null)
							return result;
					}
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
				}
				return null;
			}, cancellationToken);
		}

		[SupportedOSPlatform("windows")]
		private UserDetails GetUserDetails(string securityIdentifier, ContextType contextType)
		{
			try
			{
				using var context = new PrincipalContext(contextType);
				var user = UserPrincipal.FindByIdentity(context, securityIdentifier);
				if (user != null)
					return new UserDetails(user.DisplayName ?? user.Name, user.EmailAddress);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}

			return null;
		}

		
		[SupportedOSPlatform("windows")]
		private WindowsUser FindByIdentityReference(IdentityReference securityIdentifierReference)
		{
			try
			{
				var userReference = securityIdentifierReference.Translate(typeof(NTAccount));
				return new WindowsUser(securityIdentifierReference.ToString(), userReference.Value, GetUserDetailsAsync);
			}
			catch (IdentityNotMappedException)
			{
                return null;
			}
		}
    }
}
