/*
 * Presents a dialog that registers the application as a login item: once the view is on screen the
 * window's close button is hidden, and the Proceed button runs AppConfig.RunAutoStartScript and
 * then dismisses the controller.
 */
using System;
using Foundation;
using AppKit;
using DorteNo.Utils;

namespace DorteNo
{
    [Register("AutoStartController")]
    public class AutoStartController : NSViewController
    {
        public EventHandler DialogAccepted;

        public NSViewController Presentor { get; set; }

        [Outlet]
        private NSButton btnProceed { get; set; }

        public AutoStartController(IntPtr handle) : base(handle)
        {
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            // Done after the view has appeared, when it sits in its window, so the title-bar close
            // control is gone and the dialog is left through Proceed.
            View.Window.StandardWindowButton(NSWindowButton.CloseButton).Hidden = true;
        }

        private void CloseDialog()
        {
            CloseDialog();
        }

        internal void RaiseDialogAccepted()
        {
            DialogAccepted?.Invoke(this, EventArgs.Empty);
        }

        [Action("Proceed:")]
        private void Proceed(NSObject sender)
        {
            AppConfig.RunAutoStartScript();
            DismissViewController(this); 
        }

        private void ReleaseDesignerOutlets()
        {
            if (btnProceed != null)
            {
                btnProceed.Dispose();
                btnProceed = null;
            }
        }
    }
}
