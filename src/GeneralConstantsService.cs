/*
 * Provides fixed plugin identity and diagnostics settings through `IGeneralConstantsService`: the
 * license module ID, user PIN, error-reporting and log endpoints, project name and release type.
 * `ReleaseVersion` returns the `Version` constant.
 */
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services {
    public class GeneralConstantsService : IGeneralConstantsService {
        public const string Version = "0.1.34";
        public const int PluginLicense = 21_01_6318;

        public int PluginLicenseModuleId => PluginLicense;

        public string IikoUserPin => "<IIKO_USER_PIN>";

        public string SentryDsn => "https://<SENTRY_KEY>@sentry.vendor.example/85";

        public string ElkUrl => "https://logs.vendor.example";

        public string ProjectName => "iiko-master-delivery";

        public string ReleaseVersion => Version;

        public string ReleaseType => "dev";
    }
}
