/*
 * Holds the internal and public API version strings and, for each app, its name and minimum
 * required version, all kept as strings.
 */
namespace MiniReader.Entities.Center
{
    /// <summary>
    /// File model of the 'Versions' endpoint.
    /// </summary>
    public class VersionsGetResponse
    {
        public string internalApiVersion { get; set; }
        public string publicApiVersion { get; set; }
        public App[] apps { get; set; }

        public class App
        {
            public string appName { get; set; }
            public string minimumRequiredVersion { get; set; }
        }
    }
}
