// Stand-in for Xamarin.Mac's Foundation namespace: a console host's plain version of the types
// and members that src/ calls, written from those calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Foundation
{
	[AttributeUsage (AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute (string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	[AttributeUsage (AttributeTargets.Property)]
	public class OutletAttribute : Attribute
	{
	}

	[AttributeUsage (AttributeTargets.Method)]
	public class ActionAttribute : Attribute
	{
		public ActionAttribute (string selector)
		{
			Selector = selector;
		}

		public string Selector { get; }
	}

	public class NSObject : IDisposable
	{
		public NSObject ()
		{
		}

		public NSObject (IntPtr handle)
		{
		}

		/// <summary>
		/// Runs the action on the host's loop thread and waits for it; inline on that thread or
		/// when no loop runs.
		/// </summary>
		public void InvokeOnMainThread (Action action)
		{
			AppKit.NSApplication.RunOnLoop (action);
		}

		public void Dispose ()
		{
			Dispose (true);
		}

		protected virtual void Dispose (bool disposing)
		{
		}
	}

	public class NSString : NSObject
	{
		readonly string text;

		public NSString (string text)
		{
			this.text = text;
		}

		public override string ToString () => text;
	}

	public class NSNotification : NSObject
	{
	}

	public class NSDictionary : NSObject
	{
		readonly Dictionary<string, NSObject> values;

		internal NSDictionary (Dictionary<string, NSObject> values)
		{
			this.values = values;
		}

		public NSObject this [string key] => values.TryGetValue (key, out var value) ? value : null;
	}

	/// <summary>
	/// The main bundle is the folder of the running program (the AppDomain's base directory);
	/// its Info.plist is read once.
	/// </summary>
	public class NSBundle : NSObject
	{
		static readonly Lazy<NSBundle> main = new Lazy<NSBundle> (() => new NSBundle (AppDomain.CurrentDomain.BaseDirectory));

		NSBundle (string path)
		{
			var dict = XDocument.Load (Path.Combine (path, "Info.plist")).Root.Element ("dict");
			var values = new Dictionary<string, NSObject> ();
			foreach (var key in dict.Elements ("key"))
				values [key.Value] = new NSString (((XElement) key.NextNode).Value);
			InfoDictionary = new NSDictionary (values);
		}

		public static NSBundle MainBundle => main.Value;

		public NSDictionary InfoDictionary { get; }
	}

	/// <summary>
	/// Keeps its values in a small file in the user's home folder, written on each set.
	/// </summary>
	public class NSUserDefaults : NSObject
	{
		static readonly Lazy<NSUserDefaults> standard = new Lazy<NSUserDefaults> (() => new NSUserDefaults ());
		readonly string path = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".nsuserdefaults");
		readonly Dictionary<string, string> values;

		NSUserDefaults ()
		{
			values = File.Exists (path)
				? File.ReadAllLines (path).Select (l => l.Split (new[] { '=' }, 2)).Where (p => p.Length == 2).ToDictionary (p => p [0], p => p [1])
				: new Dictionary<string, string> ();
		}

		public static NSUserDefaults StandardUserDefaults => standard.Value;

		public bool BoolForKey (string key)
		{
			lock (values)
				return values.TryGetValue (key, out var value) && value == "1";
		}

		public void SetBool (bool value, string key)
		{
			lock (values) {
				values [key] = value ? "1" : "0";
				File.WriteAllLines (path, values.Select (p => p.Key + "=" + p.Value));
			}
		}
	}

	public class NSUserNotification : NSObject
	{
		public string Title { get; set; }
		public string InformativeText { get; set; }
	}

	/// <summary>
	/// Delivering a notification prints it.
	/// </summary>
	public class NSUserNotificationCenter : NSObject
	{
		public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter ();

		public void DeliverNotification (NSUserNotification notification)
		{
			AppKit.NSApplication.Print ("notification: {0}: {1}", notification.Title, notification.InformativeText);
		}
	}
}
