// Stand-in for the product's licence add-in. No licence server is to be had here, so every
// machine runs the free edition: no key, setting or start changes that.
namespace QUARITIXAddInManager
{
    public class ValidateAppLicense
    {
        public bool AppEditionIsFree(string cpuId)
        {
            return true;
        }
    }
}
