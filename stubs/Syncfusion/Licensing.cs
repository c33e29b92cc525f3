// Stand-in for Syncfusion.Licensing: Syncfusion is not served here, and there is no licence server.
// RegisterLicense accepts no key, so every document saved by the DocIO stand-in stays marked unlicensed.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
            // Refused: no key can be checked here, so the copy stays unlicensed.
        }
    }
}
