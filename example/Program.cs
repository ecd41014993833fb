// Does the download host's part for one device, with the stand-ins from stubs/:
// Example.exe <program version in the project> <version the device runs> [registered name] [user memory at 16384, 8 bytes in hex]
using System;
using System.Runtime.InteropServices;
using System.Text;
using DownloadHost;
using EtecSdkHawkPlugInDemo;
using WELROTRO.DownloadImageHelper;
using WELROTRO.EtecSdkHawkPlugInDemo;
using WELROTRO.Interop.EtecHawk;

class Program
{
	/// <summary>
	/// Shared by every call below: texts defined in any pass stay in Texts for Print, and Errors
	/// gathers each failure reported.
	/// </summary>
	static Progress s_progress = new Progress();

	static void Main(string[] args)
	{
		DeviceData data = new DeviceData();
		Device device = data.Device;
		// Both versions are parsed as hex, so "21" gives 0x21, which is 33.
		device.ProgramVersion = Convert.ToInt16(args[0], 16);
		device.RunningVersion = Convert.ToByte(args[1], 16);
		if (args.Length > 2)
		{
			device.ExtData["RegisteredForThisName"] = Encoding.ASCII.GetBytes(args[2]);
		}
		if (args.Length > 3)
		{
			for (int i = 0; i < 8; i++)
			{
				// Two hex digits per byte, so at least 16 are needed: "01020304050607AB" gives
				// bytes 1 to 7 and then 0xAB.
				device.UserMemory[i] = Convert.ToByte(args[3].Substring(2 * i, 2), 16);
			}
		}

		Console.WriteLine("Single-pass download");
		IMAGE_SEGMENTS image;
		IStream procedures;
		new SinglePassPlugInAdapter().CreateImage(data, null, 0, s_progress, 0, out image, out procedures);
		Print(image, procedures);

		Console.WriteLine("Multi-pass download");
		MultiPassPlugInAdapter adapter = new MultiPassPlugInAdapter();
		image = new IMAGE_SEGMENTS();
		bool finished = false;
		while (!finished)
		{
			IMAGE_SEGMENTS imageOut = null;
			short percent = 0;
			try
			{
				// Each pass takes the previous pass's output, with what the device loaded into it,
				// as its input image.
				adapter.MultiPassCreateImage(data, null, 0, s_progress, 0, ref image, out imageOut, out procedures, out percent);
			}
			catch (COMException e) when (e.ErrorCode == 273153)
			{
				// The last pass: its outputs are set.
				finished = true;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				// Any other exception ends the loop before this pass runs on the device.
				break;
			}
			Console.WriteLine("{0}%", percent);
			Print(imageOut, procedures);
			// The finishing pass still runs here, because finished only ends the loop afterwards.
			// The stub device returns E_FAIL on a PropWriteDirect line, and the last pass holds
			// one in the five-pass test, so the error path below follows.
			int hr = device.Run(imageOut, procedures);
			if (hr != 0)
			{
				Console.WriteLine("Failed: 0x{0:X8}", hr);
				try
				{
					adapter.OnExecutionFailed(hr, data, null, 0, s_progress, 0, ref imageOut);
				}
				catch (Exception e)
				{
					Console.WriteLine(e.GetType().Name + ": " + e.Message);
				}
				Console.WriteLine("Errors shown: " + string.Join("; ", s_progress.Errors));
			}
			image = imageOut;
		}

		Console.WriteLine("Device info");
		image = new IMAGE_SEGMENTS();
		IMAGE_SEGMENTS read = null;
		short readPercent;
		try
		{
			// The finish code marks the only read needed; the out image and procedures are set
			// before it is thrown.
			adapter.SpecifyNextDeviceInfoRead(null, 0, s_progress, ref image, out read, out procedures, out readPercent);
		}
		catch (COMException e) when (e.ErrorCode == 273153)
		{ }
		Print(read, procedures);
		Console.WriteLine("Run: 0x{0:X8}", device.Run(read, procedures));
		uint count;
		IntPtr items;
		IntPtr values;
		adapter.FormatDeviceInfo(null, 0, s_progress, ref read, out count, out items, out values);
		for (int i = 0; i < count; i++)
		{
			// Both arrays hold count pointers to UTF-16 strings, one IntPtr.Size slot per index.
			Console.WriteLine("  {0}: {1}", Marshal.PtrToStringUni(Marshal.ReadIntPtr(items, i * IntPtr.Size)), Marshal.PtrToStringUni(Marshal.ReadIntPtr(values, i * IntPtr.Size)));
		}
	}

	// Each segment's location, length and bytes, then the procedures with the progress texts they show.
	static void Print(IMAGE_SEGMENTS image, IStream procedures)
	{
		foreach (ImageSegment seg in image.Segments)
		{
			ResourceLocation at = seg.ResourceLocation;
			string where = at.Space == ADDRESS_SPACE.DeviceMemory ? "object " + at.ObjectIndex + " property " + at.PropertyId : "address " + at.BaseAddress;
			Console.WriteLine("  segment {0} {1}, {2} bytes: {3}", at.Space, where, seg.Data.Length, BitConverter.ToString(seg.Data));
		}
		foreach (string line in ImageHelper.ReadProcedureLines(procedures))
		{
			// The id follows the 13-character "ProgressText " prefix and is looked up among the
			// texts the adapter defined on s_progress.
			string shown = line.StartsWith("ProgressText ") ? " \"" + s_progress.Texts[uint.Parse(line.Substring(13))] + "\"" : "";
			Console.WriteLine("  " + line + shown);
		}
	}
}
