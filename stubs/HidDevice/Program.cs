// Stand-in for the USB HID logging device: runs a program with this stand-in's DeviceList in
// place of HidSharp's, in the same process.
// Usage: mono HidDeviceStandIn.exe DEVICE_DIR... PROGRAM_EXE (a device for each DEVICE_DIR)
using System;
using System.IO;
using System.Linq;

namespace HidDeviceStandIn
{
	static class Program
	{
		static int Main (string [] args)
		{
			if (args.Length < 2) {
				Console.Error.WriteLine ("usage: HidDeviceStandIn.exe DEVICE_DIR... PROGRAM_EXE");
				return 2;
			}
			// The program runs in a domain of its own, based in its folder, so that it finds the
			// files beside it as it does when started alone.
			var program = Path.GetFullPath (args [args.Length - 1]);
			var domain = AppDomain.CreateDomain ("program", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName (program) });
			var runner = (Runner) domain.CreateInstanceFromAndUnwrap (typeof (Runner).Assembly.Location, typeof (Runner).FullName);
			return runner.Run (args.Take (args.Length - 1).Select (Path.GetFullPath).ToArray (), program);
		}
	}

	class Runner : MarshalByRefObject
	{
		public int Run (string [] deviceDirs, string program)
		{
			StandInDeviceList.Install (deviceDirs);
			return AppDomain.CurrentDomain.ExecuteAssembly (program);
		}
	}
}
