/*
 * Immutable positional records for minimum and latest versions, paired for application and updater
 * with a timestamp.
 */
namespace PelvoVo.Models.AppModels
{
    public record VersionData(
        string MinVersion,
        int MinCode,
        string LatestVersion,
        int LatestCode);
    
    public record VersionInfoData(
        long Timestamp,
        string Datetime,
        VersionData Application,
        VersionData Updater);
}
