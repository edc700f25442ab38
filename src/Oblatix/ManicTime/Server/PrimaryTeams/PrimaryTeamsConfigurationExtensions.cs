/*
 * Registers the primary-team observer, updater and scheduler as single instances, so every
 * consumer resolved from this container shares the same scheduler.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public static class PrimaryTeamsConfigurationExtensions
    {
        public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
        {
            builder.RegisterType<PrimaryTeamSavedObserver>().SingleInstance();
            builder.RegisterType<PrimaryTeamUpdater>().SingleInstance();
            builder.RegisterType<PrimaryTeamUpdaterScheduler>().SingleInstance();

            return builder;
        }
    }
}
