/*
 * Backs an update dialog whose Download and Ignore buttons only raise DialogAccepted or
 * DialogCanceled; the controller does not dismiss itself, so closing it is left to the
 * subscribers. The window's close button is hidden once the view appears, leaving the two buttons
 * as the ways to respond.
 */
using System;
using AppKit;
using Foundation;

namespace DorteNo
{
    [Register("ModalDialogController")]
    public class ModalDialogController : NSViewController
    {
        /// <summary>
        /// Public delegate fields invoked through a null-conditional call, so a button press with
        /// no subscriber does nothing.
        /// </summary>
        public EventHandler DialogAccepted;

        public EventHandler DialogCanceled;

        public NSViewController Presentor { get; set; }

        [Outlet]
        private NSButton btnDownload { get; set; }

        [Outlet]
        private NSButton btnIgnore { get; set; }

        public ModalDialogController(IntPtr handle)
            : base(handle)
        {
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            // Hidden after the view has appeared in its window, so the dialog cannot be closed
            // from its title bar.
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

        internal void RaiseDialogCanceled()
        {
           DialogCanceled?.Invoke(this, EventArgs.Empty);
        }

        [Action("Download:")]
        private void Download(NSObject sender)
        {
            RaiseDialogAccepted();
        }

        [Action("Ignore:")]
        private void Ignore(NSObject sender)
        {
            RaiseDialogCanceled();
        }

        private void ReleaseDesignerOutlets()
        {
            if (btnDownload != null)
            {
                btnDownload.Dispose();
                btnDownload = null;
            }
            if (btnIgnore != null)
            {
                btnIgnore.Dispose();
                btnIgnore = null;
            }
        }
    }
}
