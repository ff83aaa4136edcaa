// Stand-in for the product's machine-id add-in: reads the processor id through WMI. Mono has no
// WMI, so there it throws and the service uses "Error" as the id.
using System.Management;

namespace AppAddInManager
{
    public class GetComputerID
    {
        public string getCPUID()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
            {
                foreach (ManagementObject processor in searcher.Get())
                    return processor["ProcessorId"].ToString();
            }
            return string.Empty;
        }
    }
}
