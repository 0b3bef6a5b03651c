/*
 * Shows the application name and version in the About view: each time the view is about to appear,
 * both labels are filled from Settings, whose values are read once from the bundle's Info
 * dictionary. ReleaseDesignerOutlets disposes both label outlets and clears them to null.
 */
using System;
using Foundation;
using AppKit;

namespace DorteNo
{
    [Register ("AboutAppController")]
    public class AboutAppController : NSViewController
    {
        [Outlet]
        private NSTextField lblAppName { get; set; }

        [Outlet]
        private NSTextField lblVersion { get; set; }

        public AboutAppController (IntPtr handle) : base (handle)
        {
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            lblAppName.StringValue = Settings.AppName;
            lblVersion.StringValue = Settings.Version;
        }

        private void ReleaseDesignerOutlets()
        {
            if (lblAppName != null)
            {
                lblAppName.Dispose();
                lblAppName = null;
            }
            if (lblVersion != null)
            {
                lblVersion.Dispose();
                lblVersion = null;
            }
        }
    }
}
