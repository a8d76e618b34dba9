namespace MeetingPlugin.Common.Source
{
    //install steps run in order by AppInitForm; each returns false on failure
    interface IInstallApp
    {
        bool CheckAppPermissions();
        bool InitAppConfig();
        bool DownloadComponents();
        bool UpdateRegConfig();
        bool CreateDesktopShortCut();
        bool CreateSchedulerTask();
        bool DeleteOldInstallerEntries();
    }
}
