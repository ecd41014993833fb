// Stand-in for the download host's interop assemblies (its object model and download interfaces):
// only the members the plug-ins use, and the host's standard image builder.
using WELROTRO.DownloadImageHelper;

namespace WELROTRO.Interop.EtecDOM
{
	public interface IApplicationProgram
	{
		short Version { get; }
	}

	public interface IDevice
	{
		IApplicationProgram ApplicationProgram { get; }
	}

	public interface IDeviceExtData
	{
		// The stored bytes, or DBNull.Value when nothing is stored under that name.
		object ReadExtData(string name);
	}
}

namespace WELROTRO.Interop.EtecHawk
{
	public enum DEVICE_ACCESS_TYPE
	{
	}

	public interface IDeviceDescriptor
	{
	}

	public interface HawkProgressGear
	{
	}

	public interface IHawkUIText
	{
		void DefineText(uint nID, string text);
	}

	public interface IHawkUICallback
	{
		void OnError(int hrError, object pErrorInfo, int flags);
	}

	public interface IDeviceData
	{
		void get_DeviceRef(out object ppDevice);
	}

	// The procedure stream: readable procedure lines.
	public interface IStream
	{
		byte[] ToArray();
	}

	// The image handed between host and plug-in.
	public class IMAGE_SEGMENTS
	{
		public ImageSegment[] Segments = new ImageSegment[0];
	}

	public interface IDeviceCreateImage
	{
		void CreateImage(IDeviceData pDeviceData, IDeviceDescriptor pTarget, DEVICE_ACCESS_TYPE eDeviceAccess, HawkProgressGear pCallback, uint dwOptions, out IMAGE_SEGMENTS pImage, out IStream ppProcedureStream);
	}

	public interface IDeviceMultiPassCreateImage
	{
		void MultiPassCreateImage(IDeviceData pDeviceData, IDeviceDescriptor pTarget, DEVICE_ACCESS_TYPE eDeviceAccess, HawkProgressGear pCallback, uint dwOptions, ref IMAGE_SEGMENTS pImageIn, out IMAGE_SEGMENTS pImageOut, out IStream ppProcedureStream, out short pnPercent);
	}

	public interface IDeviceMultiPassErrorHandler
	{
		void OnExecutionFailed(int hrResult, IDeviceData pDeviceData, IDeviceDescriptor pTarget, DEVICE_ACCESS_TYPE eDeviceAccess, HawkProgressGear pCallback, uint dwOptions, ref IMAGE_SEGMENTS pImage);
	}

	public interface IAdditionalDeviceInfo
	{
		void SpecifyNextDeviceInfoRead(IDeviceDescriptor pTarget, DEVICE_ACCESS_TYPE eDeviceAccess, HawkProgressGear pCallback, ref IMAGE_SEGMENTS pImageIn, out IMAGE_SEGMENTS pImageOut, out IStream ppProcedureStream, out short pnPercent);
		void FormatDeviceInfo(IDeviceDescriptor pTarget, DEVICE_ACCESS_TYPE eDeviceAccess, HawkProgressGear pCallback, ref IMAGE_SEGMENTS pImage, out uint pcItems, out System.IntPtr ppItems, out System.IntPtr ppValues);
	}

	// The host's standard image: one load-only segment at 512 and a plain connect.
	public class StdDeviceCreateImageClass : IDeviceCreateImage
	{
		public void CreateImage(IDeviceData pDeviceData, IDeviceDescriptor pTarget, DEVICE_ACCESS_TYPE eDeviceAccess, HawkProgressGear pCallback, uint dwOptions, out IMAGE_SEGMENTS pImage, out IStream ppProcedureStream)
		{
			ImageHelper helper = new ImageHelper();
			helper.AddImageSegment(new ImageSegment(new ResourceLocation(ADDRESS_SPACE.LoadOnlyMemory, 512), new byte[256]));
			helper.AddProcedure(Procedure.CreateStartProcedure());
			helper.AddProcedure(Procedure.CreateConnectProcedure());
			helper.AddProcedure(Procedure.CreateDisconnectProcedure());
			helper.AddProcedure(Procedure.CreateEndProcedure());
			pImage = helper.CreateNativeSegments();
			ppProcedureStream = helper.CreateProcedureStream();
		}
	}
}
