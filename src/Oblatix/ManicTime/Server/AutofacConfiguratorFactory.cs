using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    public static AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments, ServerRuntimeContext runtimeContext) =>
        new(appSettings, startupArguments, runtimeContext);
}

/// <summary>
/// Builds the one container of the program.
/// </summary>
public class AutofacConfigurator
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ServerStartupArguments _startupArguments;
    private readonly ServerRuntimeContext _runtimeContext;

    public AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments, ServerRuntimeContext runtimeContext)
    {
        _appSettings = appSettings;
        _startupArguments = startupArguments;
        _runtimeContext = runtimeContext;
    }

    /// <summary>
    /// Builds the container once; the returned provider resolves from its root scope.
    /// </summary>
    public IServiceProvider Configure()
    {
        var builder = new ContainerBuilder();
        // Captured by the registration below and assigned after Build, so IContainer can be
        // resolved only once Build has returned.
        IContainer container = null;
        // Externally owned, so disposing the container does not dispose it again through this
        // registration.
        builder.Register(_ => container).As<IContainer>().ExternallyOwned();
        // Resolves from whichever lifetime scope asks, so scoped services come from the caller's
        // scope.
        builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>().ExternallyOwned();

        builder.RegisterInstance(_appSettings);
        // No lifetime is given, so every resolve takes a fresh snapshot of the settings.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(_startupArguments);
        builder.RegisterInstance(_runtimeContext);
        builder.RegisterInstance(TimeProvider.System);
        // One logger factory for the container, writing to ApplicationLog.Writer.
        builder.Register(_ => LoggerFactory.Create(a => a.AddProvider(ApplicationLog.Writer))).As<ILoggerFactory>().SingleInstance();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();

        // Opened on first resolve; throws NotSupportedException unless
        // StorageConfigurationStartupService.DefaultProviderName is "SQLite" by then.
        builder.Register(_ => StorageConfigurationStartupService.OpenDatabase(_appSettings.GetSnapshot())).SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<KestrelWebHost>().As<IWebHost>().SingleInstance();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterModule<LicensingModule>();
        builder.RegisterType<LicenseResolver>().SingleInstance();
        builder.RegisterType<LicenseWriter>().SingleInstance();

        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterActiveDirectory();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterPrimaryTeams();
        builder.RegisterType<DataProtectionKeyRepository>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<DocumentDbApiKeyGenerator>().SingleInstance();
        builder.RegisterType<CloudWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<HashedWebCatApiKeyProvider>().SingleInstance();
        // Chosen once, on first resolve, from the multitenancy setting; a later change of Enabled
        // keeps the first choice.
        builder.Register<IWebCatApiKeyProvider>(c => c.Resolve<IMultitenancySettings>().Enabled
            ? c.Resolve<CloudWebCatApiKeyProvider>()
            : c.Resolve<HashedWebCatApiKeyProvider>()).SingleInstance();

        // Startup services, started in this order.
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        // Registration order is start order, so this starts after the stored settings are
        // attached.
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();

        container = builder.Build();
        return new AutofacServiceProvider(container);
    }
}
