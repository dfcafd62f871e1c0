/*
 * Command codes for the host callback; most reuse the ID constant of the matching command struct
 * so the two stay equal, while MakeMenuItem and SetFileOpenCapability are plain literals.
 */
namespace IxriVia.ImageProcessing.ImageAnalyzerPlugins
{
    /// <summary>
    /// Command identificators of the AnalyzerCallback
    /// </summary>
    public static class CmdGetType
    {
        public const int MakeMenuItem = 1;
        public const int CreateImageWindow = CmdCreateImageWindow.ID;
        public const int GetImageWindow = CmdGetImageWindow.ID;
        public const int UpdateProgress = CmdUpdateProgress.ID;
        public const int RefreshChildren = CmdRefreshChildren.ID;
        public const int GetImageSettings = CmdGetImageSettings.ID;
        public const int ReplaceActiveImage = CmdReplaceActiveImage.ID;
        public const int SetFileOpenCapability = 12;
    }
}
