/*
 * STAND-IN for the warranty service (an outside service, not rebuilt): it can't be reached, so
 * every warranty is Unknown.
 */
using IXVEVO.SupportAssistant.Engine.HPWSD;

namespace Stubs
{
    public static class WarrantyService
    {
        public static WarrantyStatus Lookup(string serialNumber) => WarrantyStatus.Unknown;
    }
}
