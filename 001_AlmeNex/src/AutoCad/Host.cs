/*
 * Reports the running AutoCAD's market release version string, which goes into the announcement.
 */
namespace AlmeNex.AutoCad
{
    using Autodesk.AutoCAD.DatabaseServices;

    internal static class Host
    {
        internal static string ProductVersion() =>
            HostApplicationServices.Current.releaseMarketVersion;
    }
}
