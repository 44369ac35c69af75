// Stand-in for the SyteLine ExtensionClasses composition root: registers the sample services of
// SampleServices.cs so that the graph shows each thing SlHubYamlEmit reports.
using Microsoft.Extensions.DependencyInjection;

namespace CSI_Internal
{
    public class CompositionRoot
    {
        public void RegisterApplicationServices(IServiceCollection services)
        {
            services.AddSingleton<IClock, SystemClock>();
            services.AddSingleton<ISiteSettings>(new SiteSettings());
            services.AddScoped<IUnitOfWork>(provider => new UnitOfWork());
            services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
            services.AddKeyedScoped<IInvoicePoster, InvoicePoster>("ar");
            services.AddTransient<IPlugin, AuditPlugin>();
            services.AddTransient<IOrderService, OrderService>();
            services.AddTransient<Finance.IAuditLog, Finance.AuditLog>();
            services.AddTransient<Material.IAuditLog, Material.AuditLog>();
        }
    }
}
