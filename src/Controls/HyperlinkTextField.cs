using System;
using AppKit;
using Foundation;

namespace DorteNo.Controls
{
	/// <summary>
	/// A text field that opens Href when clicked.
	/// </summary>
	[Register ("HyperlinkTextField")]
	public class HyperlinkTextField : NSTextField
	{
		public string Href { get; set; }

		public HyperlinkTextField (IntPtr handle) : base (handle)
		{
		}

		public override void MouseDown (NSEvent theEvent)
		{
			System.Diagnostics.Process.Start (Href);
		}
	}
}
