using Foundation;
using System.CodeDom.Compiler;

namespace DorteNo
{
	[Register ("ViewController")]
	partial class ViewController
	{
		[Outlet]
		AppKit.NSImageView imgProgress { get; set; }

		[Outlet]
		AppKit.NSTextField lblAction { get; set; }

		[Outlet]
		AppKit.NSTextField lblCounter { get; set; }

		[Outlet]
		DorteNo.Controls.HyperlinkTextField lblLink { get; set; }

		[Outlet]
		AppKit.NSTextField lblWebsiteLink { get; set; }

		[Outlet]
		AppKit.NSProgressIndicator progCurrentProgress { get; set; }
		
		void ReleaseDesignerOutlets ()
		{
			if (imgProgress != null) {
				imgProgress.Dispose ();
				imgProgress = null;
			}

			if (lblAction != null) {
				lblAction.Dispose ();
				lblAction = null;
			}

			if (lblCounter != null) {
				lblCounter.Dispose ();
				lblCounter = null;
			}

			if (lblLink != null) {
				lblLink.Dispose ();
				lblLink = null;
			}

			if (lblWebsiteLink != null) {
				lblWebsiteLink.Dispose ();
				lblWebsiteLink = null;
			}

			if (progCurrentProgress != null) {
				progCurrentProgress.Dispose ();
				progCurrentProgress = null;
			}
		}
	}
}
