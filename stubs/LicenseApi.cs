// Stand-in for the licence server client LicenseApi, the maker's own, which talks to a licence
// server that cannot be reached. It always refuses: every product runs as the not-licensed demo
// (trial mode), every module is expired and every activation is refused. It has no network code,
// and no key, setting, date or file changes its answers.
namespace LicenseApi
{
    public enum ToolVersion { Trial, Demo, Expired, Standard }

    public enum ModuleStatus { Expired }

    public class LicenseController
    {
        public LicenseController(int productId, string productName) { }

        public ToolVersion GetLicenceStatus(int timeoutMs) => ToolVersion.Demo;

        public ModuleStatus GetModuleStatus(int moduleId, string productName) => ModuleStatus.Expired;

        /// <summary>Asks the licence server to activate the key; false when it is refused.</summary>
        public bool Activate(string licenceKey) => false;
    }
}
