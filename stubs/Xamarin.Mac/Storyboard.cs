// Part of the Xamarin.Mac stand-in: reads the program's storyboard (Xcode's XML) and makes the
// application's delegate, controllers, controls, outlets, actions and segues from it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Foundation;

namespace AppKit
{
	/// <summary>
	/// The action element's target is not read: the method is looked up on the owning controller
	/// alone, by its Action selector. AppKit instead sends the action to the connected target or,
	/// for First Responder, along the responder chain.
	/// </summary>
	internal class Storyboard
	{
		const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		readonly XDocument document;
		readonly Assembly program;
		readonly List<NSWindow> windows = new List<NSWindow> ();
		XElement mainMenu;

		Storyboard (string path, Assembly program)
		{
			document = XDocument.Load (path);
			this.program = program;
		}

		/// <summary>
		/// The main storyboard (NSMainStoryboardFile) beside the executable.
		/// </summary>
		public static Storyboard Load (Assembly program)
		{
			var file = NSBundle.MainBundle.InfoDictionary ["NSMainStoryboardFile"] + ".storyboard";
			return new Storyboard (System.IO.Path.Combine (AppDomain.CurrentDomain.BaseDirectory, file), program);
		}

		public XElement SceneOf (Type controllerType) =>
			document.Descendants ().First (e => (string) e.Attribute ("customClass") == controllerType.GetCustomAttribute<RegisterAttribute> ().Name);

		XElement Element (string id) => document.Descendants ().First (e => (string) e.Attribute ("id") == id);

		static string Title (XElement element) =>
			(string) element.Attribute ("title") ?? element.Elements ().Select (c => (string) c.Attribute ("title")).FirstOrDefault (t => t != null) ?? "";

		Type RegisteredType (string name) =>
			program.GetTypes ().FirstOrDefault (t => t.GetCustomAttribute<RegisterAttribute> ()?.Name == name)
				?? throw new TypeLoadException ("No class registered as " + name);

		public NSApplicationDelegate CreateApplicationDelegate ()
		{
			var application = document.Descendants ("application").First ();
			mainMenu = application.Element ("menu");
			var outlet = application.Element ("connections")?.Elements ("outlet").FirstOrDefault (o => (string) o.Attribute ("property") == "delegate");
			if (outlet == null)
				return null;
			var type = RegisteredType ((string) Element ((string) outlet.Attribute ("destination")).Attribute ("customClass"));
			return (NSApplicationDelegate) Activator.CreateInstance (type);
		}

		public void ShowInitialWindow ()
		{
			var windowController = Element ((string) document.Root.Attribute ("initialViewController"));
			var content = windowController.Descendants ("segue").First (s => (string) s.Attribute ("kind") == "relationship");
			Show (Create ((string) content.Attribute ("destination")), Title (windowController.Element ("window")), false);
		}

		/// <summary>
		/// Builds the controller of a scene through its (IntPtr) constructor and sets each outlet
		/// to a control made from the element it points at.
		/// </summary>
		NSViewController Create (string id)
		{
			var scene = Element (id);
			var controller = (NSViewController) Activator.CreateInstance (RegisteredType ((string) scene.Attribute ("customClass")), Members, null, new object [] { IntPtr.Zero }, null);
			controller.Storyboard = this;
			controller.Scene = scene;
			var controls = new Dictionary<XElement, NSView> ();
			foreach (var element in scene.Descendants ().Where (e => e.Name.LocalName is "textField" || e.Name.LocalName is "button" || e.Name.LocalName is "progressIndicator" || e.Name.LocalName is "imageView"))
				controls [element] = CreateControl (element);
			foreach (var outlet in scene.Elements ("connections").Elements ("outlet")) {
				var element = Element ((string) outlet.Attribute ("destination"));
				var property = (string) outlet.Attribute ("property");
				controls [element].Name = property;
				controller.GetType ().GetProperty (property, Members).SetValue (controller, controls [element]);
			}
			controller.Controls = controls.Values.ToArray ();
			return controller;
		}

		NSView CreateControl (XElement element)
		{
			var customClass = (string) element.Attribute ("customClass");
			var type = customClass != null ? RegisteredType (customClass) : typeof (NSView).Assembly.GetTypes ().First (t => t.Name.Equals ("NS" + element.Name.LocalName, StringComparison.OrdinalIgnoreCase));
			var control = (NSView) Activator.CreateInstance (type, new object [] { IntPtr.Zero });
			control.Name = Title (element);
			if (control is NSControl field)
				field.StringValue = Title (element);
			control.Element = element;
			return control;
		}

		void Show (NSViewController controller, string title, bool isSheet)
		{
			controller.ViewDidLoad ();
			controller.ViewWillAppear ();
			var window = new NSWindow (title ?? (string) controller.Scene.Attribute ("title") ?? (string) controller.Scene.Attribute ("customClass"), controller, isSheet);
			controller.View.Window = window;
			foreach (var control in controller.Controls)
				control.Window = window;
			windows.Insert (0, window);
			window.Show ();
			controller.ViewDidAppear ();
		}

		public void PerformSegue (XElement segue, NSViewController source, NSObject sender)
		{
			var destination = Create ((string) segue.Attribute ("destination"));
			source?.PrepareForSegue (new NSStoryboardSegue ((string) segue.Attribute ("identifier"), destination), sender);
			Show (destination, null, (string) segue.Attribute ("kind") == "sheet");
		}

		/// <summary>
		/// Clicks the menu item, or the button or text field of a shown window, whose title or
		/// outlet name is the one given: runs its action, performs its segue or sends MouseDown.
		/// </summary>
		public void Click (string title)
		{
			var menuItem = mainMenu?.Descendants ("menuItem").FirstOrDefault (m => Title (m) == title);
			if (menuItem != null) {
				Activate (menuItem, null, null);
				return;
			}
			var window = windows.FirstOrDefault (w => w.IsVisible && w.Controls ().Any (c => c.Name == title || (c as NSControl)?.StringValue == title))
				?? throw new ArgumentException ("Nothing shown is titled " + title);
			var control = window.Controls ().First (c => c.Name == title || (c as NSControl)?.StringValue == title);
			if (control is NSTextField field && !(control is NSButton))
				field.MouseDown (new NSEvent ());
			else
				Activate (control.Element, window.ContentViewController, control);
		}

		void Activate (XElement element, NSViewController owner, NSObject sender)
		{
			var connections = element.Element ("connections");
			var action = connections?.Element ("action");
			var segue = connections?.Element ("segue");
			if (segue != null) {
				PerformSegue (segue, owner, sender);
			} else if ((string) action?.Attribute ("selector") == "terminate:") {
				NSApplication.Terminate ();
			} else if (action != null) {
				var selector = (string) action.Attribute ("selector");
				var method = owner.GetType ().GetMethods (Members).First (m => m.GetCustomAttribute<ActionAttribute> ()?.Selector == selector);
				method.Invoke (owner, new object [] { sender });
			}
		}
	}
}
