// Stand-in for Xamarin.Mac's AppKit namespace: a console host's plain version of the types and
// members that src/ calls, written from those calls. Each change a user would see is printed
// as one line; typed lines click controls (see NSApplication).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using Foundation;

namespace AppKit
{
	public enum NSWindowButton
	{
		CloseButton
	}

	public class NSEvent : NSObject
	{
	}

	public class NSView : NSObject
	{
		public NSView ()
		{
		}

		public NSView (IntPtr handle) : base (handle)
		{
		}

		public NSWindow Window { get; internal set; }
		public bool Hidden { get; set; }
		// The outlet name or title the host prints and clicks it by.
		internal string Name { get; set; }
		// The storyboard element it was made from.
		internal System.Xml.Linq.XElement Element { get; set; }
	}

	public class NSControl : NSView
	{
		string stringValue = "";

		public NSControl (IntPtr handle) : base (handle)
		{
		}

		public virtual string StringValue {
			get => stringValue;
			set {
				if (value != stringValue && Window != null)
					NSApplication.Print ("{0}: {1}", Name, value);
				stringValue = value;
			}
		}
	}

	public class NSTextField : NSControl
	{
		public NSTextField (IntPtr handle) : base (handle)
		{
		}

		public virtual void MouseDown (NSEvent theEvent)
		{
		}
	}

	public class NSButton : NSControl
	{
		public NSButton (IntPtr handle) : base (handle)
		{
		}

		internal string Title => StringValue;
	}

	public class NSImageView : NSControl
	{
		public NSImageView (IntPtr handle) : base (handle)
		{
		}
	}

	public class NSProgressIndicator : NSView
	{
		double value;
		double maxValue = 100;

		public NSProgressIndicator (IntPtr handle) : base (handle)
		{
		}

		public double DoubleValue {
			get => value;
			set => Show (value, maxValue);
		}

		public double MaxValue {
			get => maxValue;
			set => Show (this.value, value);
		}

		void Show (double newValue, double newMax)
		{
			if ((newValue != value || newMax != maxValue) && Window != null)
				NSApplication.Print ("{0}: {1} of {2}", Name, newValue, newMax);
			value = newValue;
			maxValue = newMax;
		}
	}

	/// <summary>
	/// The window a controller is shown in; a sheet when a sheet segue showed it.
	/// </summary>
	public class NSWindow : NSObject
	{
		internal NSWindow (string title, NSViewController controller, bool isSheet)
		{
			Title = title;
			ContentViewController = controller;
			IsSheet = isSheet;
		}

		internal string Title { get; }
		internal NSViewController ContentViewController { get; }
		internal bool IsSheet { get; }
		internal bool IsVisible { get; set; }
		string Kind => IsSheet ? "sheet" : "window";

		public NSButton StandardWindowButton (NSWindowButton button)
		{
			return new NSButton (IntPtr.Zero) { Name = button.ToString () };
		}

		public void Miniaturize (NSObject sender)
		{
			NSApplication.Print ("{0} miniaturized: {1}", Kind, Title);
		}

		public void Deminiaturize (NSObject sender)
		{
			NSApplication.Print ("{0} deminiaturized: {1}", Kind, Title);
		}

		internal void Show ()
		{
			IsVisible = true;
			var controls = Controls ();
			var labels = controls.OfType<NSTextField> ().Select (c => "\"" + c.StringValue + "\"");
			var buttons = controls.OfType<NSButton> ().Select (c => "[" + c.Title + "]");
			NSApplication.Print ("{0} shown: {1} {2}", Kind, Title, string.Join (" ", labels.Concat (buttons)));
		}

		internal void Close ()
		{
			IsVisible = false;
			NSApplication.Print ("{0} closed: {1}", Kind, Title);
		}

		internal NSView [] Controls () => ContentViewController.Controls;
	}

	public class NSStoryboardSegue : NSObject
	{
		internal NSStoryboardSegue (string identifier, NSObject destination)
		{
			Identifier = identifier;
			DestinationController = destination;
		}

		public string Identifier { get; }
		public NSObject DestinationController { get; }
	}

	public class NSViewController : NSObject
	{
		public NSViewController (IntPtr handle) : base (handle)
		{
		}

		public NSView View { get; } = new NSView ();

		public virtual NSObject RepresentedObject { get; set; }

		// Set by the storyboard: the scene's element and the controls made from it.
		internal Storyboard Storyboard { get; set; }
		internal System.Xml.Linq.XElement Scene { get; set; }
		internal NSView [] Controls { get; set; } = new NSView [0];

		public virtual void ViewDidLoad ()
		{
		}

		public virtual void ViewWillAppear ()
		{
		}

		public virtual void ViewDidAppear ()
		{
		}

		public virtual void PrepareForSegue (NSStoryboardSegue segue, NSObject sender)
		{
		}

		/// <summary>
		/// Creates the destination of the segue with this identifier, lets this controller prepare
		/// it, and shows it.
		/// </summary>
		public void PerformSegue (string identifier, NSObject sender)
		{
			// A controller made outside the storyboard finds its scene in the main storyboard.
			Storyboard = Storyboard ?? Storyboard.Load (GetType ().Assembly);
			Scene = Scene ?? Storyboard.SceneOf (GetType ());
			var segue = Scene.Descendants ("segue").First (s => (string) s.Attribute ("identifier") == identifier);
			Storyboard.PerformSegue (segue, this, sender);
		}

		public void DismissViewController (NSViewController viewController)
		{
			viewController.View.Window?.Close ();
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching (NSNotification notification)
		{
		}

		public virtual void WillTerminate (NSNotification notification)
		{
		}
	}

	/// <summary>
	/// Runs the program as a console host: loads the main storyboard, starts the application's
	/// delegate and initial window, then runs queued work on this thread while another reads
	/// typed commands: "click TITLE" and "quit".
	/// </summary>
	public class NSApplication : NSObject
	{
		static readonly BlockingCollection<Action> loop = new BlockingCollection<Action> ();
		static readonly object printLock = new object ();
		static Thread loopThread;
		static Storyboard storyboard;
		static NSApplicationDelegate appDelegate;

		public static void Init ()
		{
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		public static void Main (string [] args)
		{
			loopThread = Thread.CurrentThread;
			storyboard = Storyboard.Load (Assembly.GetCallingAssembly ());
			appDelegate = storyboard.CreateApplicationDelegate ();
			appDelegate?.DidFinishLaunching (new NSNotification ());
			storyboard.ShowInitialWindow ();
			new Thread (ReadCommands) { IsBackground = true, Name = "Commands" }.Start ();
			foreach (var work in loop.GetConsumingEnumerable ())
				work ();
		}

		internal static void RunOnLoop (Action action)
		{
			if (loopThread == null || Thread.CurrentThread == loopThread) {
				action ();
				return;
			}
			ExceptionDispatchInfo error = null;
			using (var done = new ManualResetEventSlim ()) {
				loop.Add (() => {
					try {
						action ();
					} catch (Exception ex) {
						error = ExceptionDispatchInfo.Capture (ex);
					}
					done.Set ();
				});
				done.Wait ();
			}
			error?.Throw ();
		}

		internal static void Print (string format, params object [] args)
		{
			lock (printLock)
				Console.WriteLine (format, args);
		}

		internal static void Terminate ()
		{
			appDelegate?.WillTerminate (new NSNotification ());
			Environment.Exit (0);
		}

		static void ReadCommands ()
		{
			string line;
			while ((line = Console.ReadLine ()) != null) {
				var command = line.Trim ();
				RunOnLoop (() => {
					try {
						if (command == "quit")
							Terminate ();
						else if (command.StartsWith ("click ", StringComparison.Ordinal))
							storyboard.Click (command.Substring (6).Trim ());
						else if (command.Length > 0)
							Print ("unknown command: {0}", command);
					} catch (Exception ex) {
						Print ("error: {0}", (ex as TargetInvocationException)?.InnerException.Message ?? ex.Message);
					}
				});
			}
		}
	}
}
