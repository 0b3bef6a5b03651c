/*
 * Application delegate registered with AppKit under the name "AppDelegate"; its constructor and
 * its launch and terminate hooks do nothing.
 */
using AppKit;
using Foundation;

namespace DorteNo
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		public AppDelegate ()
		{
		}

		public override void DidFinishLaunching (NSNotification notification)
		{
		}

		public override void WillTerminate (NSNotification notification)
		{
		}
	}
}
