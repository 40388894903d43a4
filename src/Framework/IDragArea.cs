/*
 * Declares the drag area's user feedback: notification windows for errors, failed downloads,
 * uploads and detection results, plus the loading and drop animations.
 */
using System;

namespace SyriDor.Framework
{
    public interface IDragArea
    {
        void showNotificationWindowError(String Filenames, String ErrorMsg);
        void showNotificationWindowDownloadError(String Filenames);
        void showNotificationWindowUploaded(String Msg);
        void showNotificationWindowStatus(IDortatecSandboxClient Client, DortatecSandboxClient.DetectionStatus Status, String Msg, int WebId, String EncryptionKey);
        void showLoadingAnimation();
        void showDropAnimation();
    }
}
