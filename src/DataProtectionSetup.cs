/*
 * Registers ASP.NET Core data protection only on non-Windows hosts. Keys are stored in a
 * DataProtectionKeyRepository resolved from the Autofac container, and key XML is passed through
 * NullXmlEncryptor. On Windows the method returns without registering anything.
 */
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

static class DataProtectionSetup
{
    public static void AddContainerKeyRepository(this IServiceCollection services, IContainer container)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        services.AddDataProtection().AddKeyManagementOptions(options =>
        {
            options.XmlEncryptor = new NullXmlEncryptor();
            options.XmlRepository = container.Resolve<DataProtectionKeyRepository>();
        });
    }
}
