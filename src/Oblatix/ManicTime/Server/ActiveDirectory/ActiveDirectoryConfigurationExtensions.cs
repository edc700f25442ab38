/*
 * On Windows, registers WindowsActiveDirectoryApi as the single shared IActiveDirectoryApi and
 * defines records for domains, groups with their member users, and users. On other systems this
 * code leaves the interface unregistered.
 */
using System;
using System.Collections.Generic;
using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        if (OperatingSystem.IsWindows())
        {
            builder
                .RegisterType<WindowsActiveDirectoryApi>()
                .As<IActiveDirectoryApi>()
                .SingleInstance();
        }

        return builder;
    }
}

public record ActiveDirectoryDomain(string Name);

public record ActiveDirectoryGroup(string Sid, string Name, IReadOnlyList<ActiveDirectoryUser> Users);

public record ActiveDirectoryUser(string Sid, string Name, string Username);
