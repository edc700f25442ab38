using System.Security.Claims;
using Autofac;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// The users, their sign-in and what they may do.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One UserDatabase instance serves both as itself and as IUserDatabase.
        builder.RegisterType<UserDatabase>().AsSelf().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<UserCache>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        // The same singleton TeamDatabase is also the IObservable<TeamSaved> that subscribers
        // resolve.
        builder.RegisterType<TeamDatabase>().AsSelf().As<IObservable<TeamSaved>>().SingleInstance();
        builder.RegisterType<TeamMembersChecker>().SingleInstance();
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
        builder.RegisterType<UserAccessor>().As<IUserAccessor>().SingleInstance();
        builder.RegisterType<AuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        // Per lifetime scope, unlike the singletons above; Uris reads the current request through
        // IHttpContextAccessor.
        builder.RegisterType<Uris>().As<IUris>().InstancePerLifetimeScope();
        builder.RegisterType<VisibleUsersChecker>().InstancePerLifetimeScope();
    }
}

/// <summary>
/// Runs the rest of an authenticated request in the signed-in user's context; an operation that the
/// user is not allowed answers 403.
/// </summary>
public class UserContextMiddleware
{
    private readonly RequestDelegate _next;

    public UserContextMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, IUserContextScopeFactory userContextScopeFactory)
    {
        // Without a NameIdentifier claim, or without a ManicTime user of that key, the request
        // continues with no user context.
        var userKey = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        var user = userKey == null
            ? null
            : (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", userKey), context.RequestAborted)).SingleOrDefault();
        if (user == null)
        {
            await _next(context);
            return;
        }

        var token = await serverRoleDatabase.GetAuthorizationTokenAsync(user.UserId, context.RequestAborted);
        // The scope lives until the rest of the pipeline finishes, including when it ends in 403.
        using (userContextScopeFactory.Create(new UserContext(user, token, SettingsScopes.User(user.UserId))))
        {
            try
            {
                await _next(context);
            }
            catch (OperationNotAuthorizedException) when (!context.Response.HasStarted)
            {
                // Set only while the response has not started, since its status can no longer
                // change after that; otherwise the exception propagates.
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            }
        }
    }
}
