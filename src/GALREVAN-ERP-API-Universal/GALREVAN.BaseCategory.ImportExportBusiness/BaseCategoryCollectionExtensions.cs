/*
 * Registers the base category import/export components on a dependency injection container. It
 * binds one settings object from configuration and registers the Syncfusion license key. It then
 * adds the base category service as a single shared instance and the import/export service once
 * per scope, returning the same collection so calls can be chained.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Framework.Common.Configs;
using GALREVAN.BaseCategory.Business;
using Syncfusion.Licensing;

// ReSharper disable once CheckNamespace
namespace GALREVAN.BaseCategory.ImportExportBusiness
{
    /// <summary>
    /// Base category collection extensions
    /// </summary>
    public static class BaseCategoryCollectionExtensions
    {
        /// <summary>
        /// Register base category import export components
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configuration"></param>
        public static IServiceCollection RegisterBaseCategoryImportExportComponents(this IServiceCollection services, IConfiguration configuration)
        {
            // If the section is missing, Get returns null, and the instance registration that
            // follows would then be given null.
            var tokenProviderSettings = configuration.GetSection("TokenProviderSettings").Get<TokenProviderSettings>();
            services.AddSingleton(typeof(TokenProviderSettings), tokenProviderSettings);

            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");

            services.AddSingleton<IBaseCategoryService, BaseCategoryService>();
            // Scoped lifetime gives each scope its own import/export instance, while the base
            // category service above is shared across scopes.
            services.AddScoped<IBaseCategoryImportExportService, BaseCategoryImportExportService>();
            return services;
        }
    }
}
