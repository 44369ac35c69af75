// Stand-in sample services for the ExtensionClasses composition root; they do nothing but exist.
using System.Collections.Generic;

namespace CSI_Internal
{
    public interface IClock { }
    public class SystemClock : IClock { }

    public interface ISiteSettings { }
    public class SiteSettings : ISiteSettings { }

    public interface IUnitOfWork { }
    public class UnitOfWork : IUnitOfWork { }

    public class Order { }
    public interface IRepository<T> { }
    public class Repository<T> : IRepository<T>
    {
        public Repository(IUnitOfWork unitOfWork) { }
    }

    public interface IPlugin { }
    public class AuditPlugin : IPlugin { }

    /// <summary>Registered nowhere: a dependency the registry cannot supply.</summary>
    public interface ITaxGateway { }

    public interface INotifier { }

    public interface IInvoicePoster { }
    public class InvoicePoster : IInvoicePoster
    {
        public InvoicePoster(ITaxGateway taxGateway, IClock clock) { }
    }

    public interface IOrderService { }
    public class OrderService : IOrderService
    {
        // the greediest constructor needs ITaxGateway, which nothing registers, so the next one is chosen
        public OrderService(IEnumerable<IPlugin> plugins, IRepository<Order> orders, IClock clock, ITaxGateway taxGateway, INotifier notifier) { }
        public OrderService(IEnumerable<IPlugin> plugins, IRepository<Order> orders, IClock clock, INotifier notifier = null) { }
        public OrderService(IClock clock) { }
    }
}

namespace CSI_Internal.Finance
{
    public interface IAuditLog { }
    public class AuditLog : IAuditLog { }
}

namespace CSI_Internal.Material
{
    public interface IAuditLog { }
    public class AuditLog : IAuditLog { }
}
