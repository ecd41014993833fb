/*
 * Builds a download image by running the standard image creator and then patching one segment. The
 * device's extension data stored under a fixed name is copied into the load-only-memory segment at
 * address 512, at offset 100. The image segments and procedure stream are then rebuilt from the
 * helper and returned. If that segment is absent, the call throws instead.
 */
using System;
using System.Runtime.InteropServices;
using WELROTRO.DownloadImageHelper;
using WELROTRO.Interop.EtecDOM;
using WELROTRO.Interop.EtecHawk;

namespace EtecSdkHawkPlugInDemo
{
	[ClassInterface(ClassInterfaceType.None), Guid("EB0AFFA4-E596-4d30-92B8-68701F0F0879")]
	public class SinglePassPlugInAdapter :
		IDeviceCreateImage
	{
		public SinglePassPlugInAdapter()
		{ }
		
		// IDeviceCreateImage
		public void CreateImage(
			IDeviceData pDeviceData,
			IDeviceDescriptor pTarget,
			DEVICE_ACCESS_TYPE eDeviceAccess,
			HawkProgressGear pCallback,
			uint dwOptions,
			out IMAGE_SEGMENTS pImage,
			out IStream ppProcedureStream)
		{
			// The standard implementation produces the first segments and procedure stream, and
			// every later step works on these outputs.
			IDeviceCreateImage impl = new StdDeviceCreateImageClass();
			impl.CreateImage(pDeviceData, pTarget, eDeviceAccess, pCallback, dwOptions, out pImage, out ppProcedureStream);
			
			ImageHelper helper = new ImageHelper();
			helper.Attach(pImage, ppProcedureStream);

			ResourceLocation loc = new ResourceLocation(ADDRESS_SPACE.LoadOnlyMemory, 512);
			ImageSegment seg = helper.FindImageSegment(loc);

			if (seg!=null)
			{
				// The device data only refers to the device, which holds the ext data.
				object obj;
				// The device data only gives a reference to the device, so the ext-data interface
				// is reached through this object.
				pDeviceData.get_DeviceRef(out obj);
				ReadAndModifyDeviceExtData(obj as IDevice, seg);
			}
			else
			{
				throw new InvalidOperationException("missing image segment!");
			}

			// The out parameters are overwritten with segments and a stream rebuilt from the
			// helper after the patch.
			pImage = helper.CreateNativeSegments();
			ppProcedureStream = helper.CreateProcedureStream();
		}

		private void ReadAndModifyDeviceExtData(IDevice theDevice, ImageSegment segment)
		{
			IDeviceExtData data = theDevice as IDeviceExtData;
			object obj = data.ReadExtData("RegisteredForThisName");
		
			// A DBNull result means no value is stored, and the segment is left unchanged.
			if (!(obj is DBNull))
			{
				//Read OK
				byte[] bytes = (byte[]) obj;
			
				// The whole stored array is copied. For example, 20 bytes fill offsets 100 to 119,
				// and Array.Copy throws if the segment is shorter than 100 plus that length.
				Array.Copy(bytes, 0, segment.Data, 100, bytes.GetLength(0));
			}
		}
	}
}
