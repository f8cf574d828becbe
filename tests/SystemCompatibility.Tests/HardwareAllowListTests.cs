/*
 * Tests the hardware allow list: whether a processor name is on the UMA frame buffer allow list,
 * and whether virtualization may be turned on for a board, given its maker, model and BIOS
 * version. The list is built on a stub Machine, and the only oem_db answer each case sets is the
 * Machine's OemDbStages array.
 */
using Google.Draroro.Service.SystemCompatibility;
using Google.Draroro.Stubs;
using Xunit;

namespace Google.Draroro.Tests
{
    public class HardwareAllowListTests
    {
        /// <summary>
        /// The names are matched as whole strings: the 5600G and 4750G are expected in, the 3400G
        /// with Vega graphics and the Intel part out.
        /// </summary>
        [Theory]
        [InlineData("AMD Ryzen 5 5600G with Radeon Graphics", true)]
        [InlineData("AMD Ryzen 7 PRO 4750G with Radeon Graphics", true)]
        [InlineData("AMD Ryzen 5 3400G with Radeon Vega Graphics", false)]
        [InlineData("Intel(R) Core(TM) i5-10400 CPU @ 2.90GHz", false)]
        public void CpuOnUmaBufferAllowList(string processor, bool expected)
        {
            var allowList = new HardwareAllowList(new Machine());
            Assert.Equal(expected, allowList.IsCpuOnUmaBufferAllowList(processor));
        }

        [Theory]
        // On the internal database, whatever oem_db says.
        [InlineData("ASUSTeK COMPUTER INC.", "TUF GAMING B550-PLUS", "2803", new int[0], true)]
        // oem_db supports stage 3 for this board.
        [InlineData("ASUSTeK COMPUTER INC.", "PRIME B560M-A", "1601", new[] { 1, 2, 3 }, true)]
        // oem_db supports stages below the one asked for only.
        [InlineData("ASUSTeK COMPUTER INC.", "PRIME B560M-A", "1601", new[] { 1, 2 }, false)]
        // Supported by oem_db, but on the motherboard blocklist.
        [InlineData("ASUSTeK COMPUTER INC.", "PRIME B460M-A", "1601", new[] { 3 }, false)]
        public void CanEnableVirtualization(string manufacturer, string model, string biosVersion,
            int[] oemDbStages, bool expected)
        {
            // The stub answers IsAutomaticVirtualizationSupported by whether the stage is in
            // OemDbStages, so with {1, 2} the stage asked for is absent and the answer is expected
            // to be false.
            var allowList = new HardwareAllowList(new Machine { OemDbStages = oemDbStages });
            Assert.Equal(expected, allowList.CanEnableVirtualization(manufacturer, model, biosVersion));
        }
    }
}
