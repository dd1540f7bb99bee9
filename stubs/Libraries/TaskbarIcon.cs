// Stand-in for Hardcodet.Wpf.TaskbarNotification.TaskbarIcon, an outside library that no registry
// here serves. It hands on to H.NotifyIcon.Wpf's TaskbarIcon, which does the tray icon's work;
// ShowCustomBalloon comes from there.
using System;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        /// <summary>
        /// A tray icon defined in resources joins no visual tree, so it is created here once
        /// initialized, without the efficiency mode that would hide the app.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            ForceCreate(false);
        }
    }
}
