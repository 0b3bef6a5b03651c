// Stand-in for the USB HID logging device: runs a program with this stand-in's DeviceList in
// place of HidSharp's, in the same process.
// Usage: mono HidDeviceStandIn.exe DEVICE_DIR PROGRAM_EXE
using System;
using System.IO;

namespace HidDeviceStandIn
{
	static class Program
	{
		static int Main (string [] args)
		{
			if (args.Length != 2) {
				Console.Error.WriteLine ("usage: HidDeviceStandIn.exe DEVICE_DIR PROGRAM_EXE");
				return 2;
			}
			// The program runs in a domain of its own, based in its folder, so that it finds the
			// files beside it as it does when started alone.
			var program = Path.GetFullPath (args [1]);
			var domain = AppDomain.CreateDomain ("program", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName (program) });
			var runner = (Runner) domain.CreateInstanceFromAndUnwrap (typeof (Runner).Assembly.Location, typeof (Runner).FullName);
			return runner.Run (Path.GetFullPath (args [0]), program);
		}
	}

	class Runner : MarshalByRefObject
	{
		public int Run (string deviceDir, string program)
		{
			StandInDeviceList.Install (deviceDir);
			return AppDomain.CurrentDomain.ExecuteAssembly (program);
		}
	}
}
