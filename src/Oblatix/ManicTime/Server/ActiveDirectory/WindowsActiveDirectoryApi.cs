/*
 * Reads Active Directory through the Windows directory services libraries and maps what it finds
 * into the program's domain, group and user records. GetDomains and GetGroups are lazy iterators,
 * so their contexts stay open and their profiler tasks keep timing until the caller finishes or
 * disposes the enumeration. GetGroup runs eagerly.
 */
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    [SupportedOSPlatform("windows")]
    public class WindowsActiveDirectoryApi : IActiveDirectoryApi
    {
        public IEnumerable<ActiveDirectoryDomain> GetDomains()
        {
            using (Profiler.Task("WindowsActiveDirectoryApi.GetDomains"))
            using (var forest = Forest.GetCurrentForest())
            {
                // The forest object is disposed only when enumeration ends.
                foreach (var domain in forest.Domains.Cast<Domain>())
                {
                    yield return new ActiveDirectoryDomain(domain.Name);
                }
            }
        }

        public IEnumerable<ActiveDirectoryGroup> GetGroups(string domainName)
        {
            using (Profiler.Task("WindowsActiveDirectoryApi.GetGroups"))
            using (var domainContext = new PrincipalContext(ContextType.Domain, domainName))
            using (var groupPrincipal = new GroupPrincipal(domainContext))
            using (var principalSearcher = new PrincipalSearcher(groupPrincipal))
            {
                // IsSecurityGroup is nullable, so comparing with true drops distribution groups
                // and groups whose flag is unknown.
                foreach (var group in principalSearcher.FindAll().OfType<GroupPrincipal>().Where(a => a.IsSecurityGroup == true))
                {
                    // Members are not loaded here: null users means not requested, unlike an empty
                    // array.
                    yield return new ActiveDirectoryGroup(group.Sid.ToString(), group.Name, null);
                }
            }
        }

        /// <summary>
        /// Looks up the group by SID in the named domain, as GetGroups lists them.
        /// </summary>
        public ActiveDirectoryGroup GetGroup(string domainName, string groupSid, bool includeUsers)
        {
            using (Profiler.Task($"WindowsActiveDirectoryApi.GetGroup ({includeUsers})"))
            using (var domainContext = new PrincipalContext(ContextType.Domain, domainName))
            using (var groupPrincipal = GroupPrincipal.FindByIdentity(domainContext, IdentityType.Sid, groupSid))
            {
                // FindByIdentity gives null for an unknown SID, so callers get null instead of an
                // exception.
                if (groupPrincipal == null)
                    return null;

                // GetMembers(true) also walks nested groups, and OfType keeps only users. ToArray
                // materializes them while the context is still open.
                var users = includeUsers
                    ? groupPrincipal.GetMembers(true).OfType<UserPrincipal>().Select(a => new ActiveDirectoryUser(a.Sid.ToString(), a.Name, a.UserPrincipalName)).ToArray()
                    : null;
                return new ActiveDirectoryGroup(groupPrincipal.Sid.ToString(), groupPrincipal.Name, users);
            }
        }
    }
}
