/*
 * Allow-list lookups by CPU and by motherboard and BIOS, plus the OEM database stage.
 */
namespace Google.Draroro.Service.SystemCompatibility
{
    public interface IHardwareAllowList
    {
        bool IsCpuOnUmaBufferAllowList(string processor);

        bool CanEnableVirtualization(string motherboardManufacturer, string motherboardModel,
            string biosVersion);

        int GetOemDbStage();
    }
}
