// Stand-in for a SyteLine C# extension-class source: the call-site scanner parses it, nothing compiles it.
using CSI_Internal;
using CSI_Internal.Finance;

namespace CSI.Orders
{
    [IDOExtensionClass("SLCoitems")]
    public class CoitemsExt : CSIExtensionClassBase
    {
        public int PostOrder()
        {
            var orders = GetService<IOrderService>();
            var audit = this.GetService<IAuditLog>();
            var tax = GetService<ITaxGateway>();
            return 0;
        }
    }

    public class CoitemsPricing : CSIExtensionClassBase
    {
        private IClock Clock => GetService<CSI_Internal.IClock>();
    }
}
