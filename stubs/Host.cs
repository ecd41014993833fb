// Plain stand-ins for the download host's own objects: a device that runs procedure streams as a
// device would, and the progress object that keeps what it was told to show.
using System;
using System.Collections.Generic;
using WELROTRO.DownloadImageHelper;
using WELROTRO.Interop.EtecDOM;
using WELROTRO.Interop.EtecHawk;

namespace DownloadHost
{
	public class Device : IDevice, IApplicationProgram, IDeviceExtData
	{
		public const int E_FAIL = unchecked((int) 0x80004005);

		public short ProgramVersion;
		public byte RunningVersion;
		public Dictionary<string, object> ExtData = new Dictionary<string, object>();
		public byte[] UserMemory = new byte[8]; // from address 16384

		public IApplicationProgram ApplicationProgram
		{
			get { return this; }
		}

		public short Version
		{
			get { return ProgramVersion; }
		}

		public object ReadExtData(string name)
		{
			object data;
			return ExtData.TryGetValue(name, out data) ? data : DBNull.Value;
		}

		// Runs the procedures on the image, filling its segments with what is loaded; the HRESULT,
		// 0 when all ran.
		public int Run(IMAGE_SEGMENTS image, IStream procedureStream)
		{
			ImageHelper helper = new ImageHelper();
			helper.Attach(image, null);
			foreach (string line in ImageHelper.ReadProcedureLines(procedureStream))
			{
				string[] words = line.Split(' ');
				ImageSegment seg;
				byte[] answer;
				uint offset = 0;
				if (words[0] == "LoadProperty")
				{
					seg = helper.FindImageSegment(new ResourceLocation(ADDRESS_SPACE.DeviceMemory, ushort.Parse(words[1]), ushort.Parse(words[2])));
					// Only the program version, property 13 of object 3, is there to read.
					answer = line.StartsWith("LoadProperty 3 13 ") ? new byte[] {0, 0, 0, 0, RunningVersion} : null;
				}
				else if (words[0] == "LoadUserMemory")
				{
					uint start = uint.Parse(words[1]);
					seg = helper.FindImageSegment(new ResourceLocation(ADDRESS_SPACE.LoadOnlyMemory, start));
					answer = new byte[uint.Parse(words[2]) - start + 1];
					Array.Copy(UserMemory, start - 16384, answer, 0, answer.Length);
					offset = seg == null ? 0 : start - seg.ResourceLocation.BaseAddress;
				}
				else if (words[0] == "PropWriteDirect")
				{
					// No property of this device can be written.
					return E_FAIL;
				}
				else
				{
					continue;
				}
				if (seg == null || answer == null)
				{
					return E_FAIL;
				}
				Array.Copy(answer, 0, seg.Data, offset, answer.Length);
			}
			image.Segments = helper.CreateNativeSegments().Segments;
			return 0;
		}
	}

	// The device's data in the project, which the host hands to the plug-ins: not the device itself.
	public class DeviceData : IDeviceData
	{
		public Device Device = new Device();

		public void get_DeviceRef(out object ppDevice)
		{
			ppDevice = Device;
		}
	}

	public class Progress : HawkProgressGear, IHawkUIText, IHawkUICallback
	{
		public Dictionary<uint, string> Texts = new Dictionary<uint, string>();
		public List<string> Errors = new List<string>();

		public void DefineText(uint nID, string text)
		{
			Texts[nID] = text;
		}

		public void OnError(int hrError, object pErrorInfo, int flags)
		{
			Errors.Add(string.Format("0x{0:X8} {1}", hrError, ((Exception) pErrorInfo).Message));
		}
	}
}
