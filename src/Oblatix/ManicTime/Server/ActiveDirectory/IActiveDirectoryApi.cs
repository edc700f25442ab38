namespace Oblatix.ManicTime.Server.ActiveDirectory;

/// <summary>
/// Groups are looked up per domain name, and singly by group SID.
/// </summary>
public interface IActiveDirectoryApi
{
    IEnumerable<ActiveDirectoryDomain> GetDomains();

    IEnumerable<ActiveDirectoryGroup> GetGroups(string domainName);

    ActiveDirectoryGroup GetGroup(string domainName, string groupSid, bool includeUsers);
}
