// Stand-in for Syncfusion.Licensing : the licence registration call; the stand-in library needs no key.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
