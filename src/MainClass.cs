/*
 * Program entry point: it initializes AppKit and then hands control to the Cocoa application run
 * loop.
 */
using AppKit;

namespace DorteNo
{
	static class MainClass
	{
		static void Main (string[] args)
		{
			NSApplication.Init ();
			// Main runs the application loop. Init must come first, before any other AppKit call.
			NSApplication.Main (args);
		}
	}
}
