/*
 * Downloads the app installer XML from the configured location and turns it into an
 * AppInstallerResult. Success yields the version, the installer and main bundle URLs, and a
 * FoundAppInstaller pixel at 5%. Any exception along the way yields Failed with a FindFailed pixel
 * at 0%; this covers a non-success HTTP status, cancellation, malformed XML and a missing
 * MainBundle element.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

using LorveDor.Installer.Config;
using LorveDor.Installer.Http;
using LorveDor.Installer.Pixels;

namespace LorveDor.Installer.Xml
{
    public class AppInstallerXmlService : IAppInstallerXmlService
    {
        private const string ClassName = nameof(AppInstallerXmlService);

        private readonly HttpClient httpClient;
        private readonly Uri appInstallerLocation;

        public AppInstallerXmlService(IAppConfiguration config)
        {
            httpClient = HttpClientFactory.Create(config);
            appInstallerLocation = config.AppInstallerLocation;
        }

        public async Task<AppInstallerResult> GetMsixLocationFromAppInstaller(CancellationToken token)
        {
            try
            {
                using HttpResponseMessage appInstallerContent = await httpClient.GetAsync(appInstallerLocation, token).ConfigureAwait(false);
                // Turns an error status into an exception, so it reaches the catch below like a
                // network failure.
                appInstallerContent.EnsureSuccessStatusCode();
                string xmlString = await appInstallerContent.Content.ReadAsStringAsync();
                /* Load the XML Document to ensure its wellformed and its valid XML */
                XmlDocument xmlDoc = new XmlDocument { XmlResolver = null };
                xmlDoc.LoadXml(xmlString);

                /* Build the serializer for the root, <AppInstaller> node */
                XmlSerializer serializer = new XmlSerializer(typeof(AppInstaller));

                /* Feed the XML Document to the .NET XML Serializer using a StringReader */
                using StringReader reader = new StringReader(xmlString);
                // Deserializes from the original string rather than from xmlDoc; the DOM load
                // above only serves as a parse check.
                AppInstaller appInstaller = (AppInstaller)serializer.Deserialize(reader);

                ProgressPixel progress = new ProgressPixel(AppState.FoundAppInstaller, 5, null, parameters: new System.Collections.Generic.Dictionary<string, string> { { "Version", appInstaller.Version } });
                return new AppInstallerResult.Succeeded(appInstaller.Version, appInstaller.Uri, appInstaller.MainBundle.Uri, progress);
            }
            catch (Exception e)
            {
                return new AppInstallerResult.Failed(ProgressPixel.WithException(e, AppState.FindFailed, 0));
            }
        }
    }
}
