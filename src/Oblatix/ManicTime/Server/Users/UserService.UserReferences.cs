/*
 * Deletes a server user and the data tied to them: timelines, server roles, leaves, notifications,
 * annual leaves, team memberships, custom work times, screenshots, user-scoped settings and
 * assignments, and finally the user record. The first group of deletions runs inside a user
 * context scope built for that user, and the later steps run after that scope is disposed. With
 * multitenancy enabled, the tenant's leave types, tag combination lists and all assignments are
 * cleared inside the scope. Otherwise only assignments referencing this user are removed near the
 * end. Steps run one after another, so an exception stops the sequence before the user record is
 * deleted.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
   /// <summary>
   /// Removes all references to specified user
   /// </summary>
   public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
   {
      using var profiler = Profiler.Task("UserService.RemoveAllUserReferences");

      // The context carries no authorization token and uses the user's own settings scope. It is
      // active only until the using block below ends.
      UserContext userContext = new UserContext(user, Shared.Security.AuthorizationToken.NotSet, SettingsScopes.User(user.UserId));
      using (var userContextScope = _userContextScopeFactory.Create(userContext))
      {
         await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
         await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
         await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
         await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

         // Every annual leave is loaded and filtered in memory by person id. Each matching leave
         // is then deleted one by one.
         var leaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                          .Where(x => x.Person.Id == user.UserId)
                          .ToArray();
         foreach (var annualLeave in leaves)
         {
            // These deletes pass CancellationToken.None, so once the list is fetched the loop runs
            // to the end even if cancellation is requested.
            await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
         }

         if (_multitenancySettings.Enabled)
         {
            await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
            await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

            var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            using (assignmentUpdater)
            {
               assignmentUpdater.DeleteAll();
               await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
         }
      }

      // Remove user from all teams
      var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
      foreach (Team team in teams)
      {
         // Only teams that contain the user are saved. The copy returned by RemoveMember is what
         // gets stored.
         if (team.Members.Any(m => m.UserId == user.UserId))
         {
            await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
         }
      }

      // Remove user from custom work times
      await DeleteCustomWorkTimeAsync(user.UserId, cancellationToken).ConfigureAwait(false);

      // Remove user from screenshots
      await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

      // The updater is limited to the "User" scope for this user id. Nothing it changes is
      // persisted until CommitAsync.
      var globalSettingsUpdater = await _globalAppSettings.GetUpdaterAsync(
         new[] { new SettingsScope("User", user.UserId.ToString()) },
         cancellationToken:cancellationToken).ConfigureAwait(false);

      using (globalSettingsUpdater)
      {
         // Every root key in that scope is deleted, leaving no user-scoped settings behind.
         var keys = globalSettingsUpdater.GetAllRootKeys();
         foreach (var key in keys)
         {
            globalSettingsUpdater.Delete(key);
         }
         globalSettingsUpdater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);
         
         await globalSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
      }

      if (!_multitenancySettings.Enabled)
      {
         var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
         using (assignmentUpdater)
         {
            // Only assignments whose UserRef matches the user are removed, unlike the multitenant
            // branch above.
            assignmentUpdater.DeleteRange(a => a.UserRef == user.UserId);

            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
         }
      }

      // The user record goes last, after every reference above has been removed.
      await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
   }
}
