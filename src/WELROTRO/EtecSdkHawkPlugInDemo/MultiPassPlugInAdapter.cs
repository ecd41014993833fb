/*
 * Runs a five-pass download as a state machine. On each MultiPassCreateImage call, an instance
 * counter picks which segments and procedures to emit, a progress-text step is inserted after the
 * start procedure, the percent is reported, and completion is signalled by throwing a
 * COMException. The call with counter 1 asks the device to fill a five-byte segment, and the call
 * with counter 2 checks its last byte against the stored application program version. The class
 * also reports some failures to the UI callback. A separate one-shot read loads eight user-memory
 * bytes, which FormatDeviceInfo renders as hex text.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using WELROTRO.DownloadImageHelper;
using WELROTRO.Hawk.Utils;
using WELROTRO.Interop.EtecDOM;
using WELROTRO.Interop.EtecHawk;

namespace WELROTRO.EtecSdkHawkPlugInDemo
{
	[ClassInterface(ClassInterfaceType.None), Guid("898479F6-8F7F-4aa2-84DC-56E3E6EC5751")]
	public class MultiPassPlugInAdapter :
		IDeviceMultiPassCreateImage,
		IDeviceMultiPassErrorHandler,
		IAdditionalDeviceInfo
	{
		/// <summary>
		/// Selects the switch case and is only ever incremented, so after five passes any further
		/// call on this instance lands in the default case.
		/// </summary>
		private int _passCounter;

		/// <summary>
		/// Used both to compute the percent and to detect the last pass.
		/// </summary>
		private static int s_totalPasses = 5;

		public MultiPassPlugInAdapter()
		{ }

		// IDeviceMultiPassCreateImage
		public void MultiPassCreateImage(
			IDeviceData pDeviceData,
			IDeviceDescriptor pTarget,
			DEVICE_ACCESS_TYPE eDeviceAccess,
			HawkProgressGear pCallback,
			uint dwOptions,
			ref IMAGE_SEGMENTS pImageIn,
			out IMAGE_SEGMENTS pImageOut,
			out IStream ppProcedureStream,
			out short pnPercent)
		{
			ImageHelper helper = new ImageHelper();
			
			// An explicit cast, so it throws if the callback does not support the text interface.
			IHawkUIText text = (IHawkUIText) pCallback;
			
			switch (_passCounter)
			{
				// Defines one progress text per counter value (0 to 4), which the progress
				// procedure inserted below refers to by id.
				case 0: // Initialize Image
				{
					text.DefineText(0, "Preparing download");
					text.DefineText(1, "Loading application program version");
					text.DefineText(2, "Validating application program version");
					text.DefineText(3, "Performaing full download");
					text.DefineText(4, "Enforcing error");
				
					helper.AddProcedure(Procedure.CreateStartProcedure());
					helper.AddProcedure(Procedure.CreateEndProcedure());
				
					break;
				}
				case 1:
				{
					// Keeps the incoming segments so the placeholder added next joins them in the
					// output image.
					helper.Attach(pImageIn, null);

					ReadApplicationProgramVersion(helper);
					
					break;
				}
				case 2:
				{
					helper.Attach(pImageIn, null);

					// Throws if the version is rejected, which ends the sequence before the
					// counter advances.
					CheckApplicationProgramVersion(helper, pDeviceData);
					
					helper.AddProcedure(Procedure.CreateStartProcedure());
					helper.AddProcedure(Procedure.CreateEndProcedure());
					
					break;
				}
				// The incoming image is not attached here, so this pass's output carries no
				// earlier segments.
				case 3:
				{
					helper.AddProcedure(Procedure.CreateStartProcedure());
					helper.AddProcedure(Procedure.CreateEndProcedure());
					break;
				}
				case 4:
				{
					helper.Attach(pImageIn, null);
					
					helper.AddProcedure(Procedure.CreateStartProcedure());
					helper.AddProcedure(Procedure.CreateConnectProcedure());
					// A direct property write placed between connect and disconnect. Text entry 4
					// labels this pass as enforcing an error.
					helper.AddProcedure(Procedure.CreatePropWriteDirectProcedure(0xFF, 0xFF, 1000, new Byte[] {18}));
					helper.AddProcedure(Procedure.CreateDisconnectProcedure());
					helper.AddProcedure(Procedure.CreateEndProcedure());
					
					break;
				}
				default:
				{
					// Reached only when the counter is 5 or more. The outputs are set to empty,
					// the counter is not advanced, and a different error code is thrown.
					pImageOut = new IMAGE_SEGMENTS(); //empty image
					ppProcedureStream = null;
					throw new COMException("Finish", 1); //to stop the execution
				}
			}
			
			//Insert Progress information where position 0=start procedure, 1=after start procedure
			helper.InsertProcedure(1, Procedure.CreateProgressTextProcedure((uint) _passCounter));
			
			// Incremented before computing the percent, so the percent counts completed passes.
			// For example, counter 2 becomes 3, giving 3*100.0/5 = 60.
			_passCounter++;
			pnPercent = (short) (_passCounter*100.0 / s_totalPasses);
			
			ppProcedureStream = helper.CreateProcedureStream();
			pImageOut = helper.CreateNativeSegments();

			// Reached by the call for pass 5 (counter 4), once counter becomes 5; that
			// call's outputs are already assigned before the exception is thrown.
			if (_passCounter >= s_totalPasses)
			{
				throw new COMException("Finish", 273153);
			}
		}

		private void ReadApplicationProgramVersion(ImageHelper helper)
		{
			// This same location is looked up again in CheckApplicationProgramVersion.
			ResourceLocation loc = new ResourceLocation(ADDRESS_SPACE.DeviceMemory, 3, 13);

			byte[] data = new byte[5]; // Only length must match, content does not matter
			ImageSegment seg = new ImageSegment(loc, data);
	
			helper.AddImageSegment(seg);

			helper.AddProcedure(Procedure.CreateStartProcedure());
			helper.AddProcedure(Procedure.CreateConnectProcedure());
			// The arguments match those of the segment location, so the loaded property fills that
			// placeholder.
			helper.AddProcedure(Procedure.CreateLoadImagePropertyProcedure(3, 13, 1, 1));
			helper.AddProcedure(Procedure.CreateDisconnectProcedure());
			helper.AddProcedure(Procedure.CreateEndProcedure());
		}

		private void CheckApplicationProgramVersion(ImageHelper helper, IDeviceData deviceData)
		{
			// The result is used without a null check, so the incoming image must contain this
			// segment. Index 4 is the last of the five bytes.
			ImageSegment seg = helper.FindImageSegment(new ResourceLocation(ADDRESS_SPACE.DeviceMemory, 3, 13));

			//Read script data
			byte actVersion = seg.Data[4];

			//Read original device data
			object obj;
			deviceData.get_DeviceRef(out obj);

			IDevice theDevice = (IDevice) obj;
			// Only the high nibbles decide. For example, actual 0x23 against stored 0x21 passes,
			// while 0x31 against 0x21 throws.
			short oldVersion = theDevice.ApplicationProgram.Version;

			//Do validation here. In this example we reject a change of major version
			if ( ((actVersion & 0xF0) != (oldVersion & 0xF0)) ||
					(((actVersion & 0xF0) != (oldVersion & 0xF0)) && ((actVersion & 0x0f) > (oldVersion & 0x0f))))
			{
 				throw new NotSupportedException("Invalid apllication program version found");
			}
		}

		// IDeviceMultiPassErrorHandler
		public void OnExecutionFailed(
			int hrResult,
			IDeviceData pDeviceData,
			IDeviceDescriptor pTarget,
			DEVICE_ACCESS_TYPE eDeviceAccess,
			HawkProgressGear pCallback,
			uint dwOptions,
			ref IMAGE_SEGMENTS pImage)
		{
			// The unsigned cast makes every negative HRESULT exceed this bound and get reported.
			// Smaller results return silently.
			if ( (uint) hrResult > 0x0C00FF00)
			{
				((IHawkUICallback) pCallback).OnError(hrResult, ErrorInfoHelper.CreateErrorInfo("We produced that error ourselves. Nothing went wrong with our devive"), 5);
				// Any code other than 2 falls through, and the method returns normally after
				// reporting.
				int exceptionCode = Marshal.GetExceptionCode();
				if (exceptionCode==2) //User abort detected!
				{
					throw new COMException("User canceled", (int) HResults.E_ABORT);
				}
			}
			
		}
	
		// IAdditionalDeviceInfo
		public void SpecifyNextDeviceInfoRead(
			IDeviceDescriptor pTarget,
			DEVICE_ACCESS_TYPE eDeviceAccess,
			HawkProgressGear pCallback,
			ref IMAGE_SEGMENTS pImageIn,
			out IMAGE_SEGMENTS pImageOut,
			out IStream ppProcedureStream,
			out short pnPercent)
		{
			ImageHelper helper = new ImageHelper();
			helper.Attach(pImageIn, null);

			// An eight-byte placeholder that the load procedure below fills.
			ResourceLocation loc = new ResourceLocation(ADDRESS_SPACE.LoadOnlyMemory, 16384);
			ImageSegment seg = new ImageSegment(loc, new byte[8]);
	
			helper.AddImageSegment(seg);

			// The range 16384 to 16391 is inclusive, which is eight bytes and matches the
			// placeholder size.
			helper.AddProcedure(Procedure.CreateLoadImageUserMemoryProcedure(16384, 16391));

			pImageOut = helper.CreateNativeSegments();
			
			ppProcedureStream = helper.CreateProcedureStream();
			// The outputs are all assigned before the throw, so this single read is the whole
			// sequence.
			pnPercent = 100;
			
			throw new COMException("Finish", 273153); //to stop the execution
		}

		public void FormatDeviceInfo(
			IDeviceDescriptor pTarget,
			DEVICE_ACCESS_TYPE eDeviceAccess,
			HawkProgressGear pCallback,
			ref IMAGE_SEGMENTS pImage,
			out uint pcItems,
			out IntPtr ppItems,
			out IntPtr ppValues)
		{
			ImageHelper helper = new ImageHelper();
			helper.Attach(pImage, null);
		
			// When no segment is found, the default text is kept.
			ImageSegment seg = helper.FindImageSegment(new ResourceLocation(ADDRESS_SPACE.LoadOnlyMemory, 16384));

			string parameters = "No parameters read";
			if (seg!=null)
			{
				parameters = CreateParameterInfo(seg);
			}
			
			AdditionalDeviceInfoHelper infoHelper = new AdditionalDeviceInfoHelper();
			infoHelper.AddItemValuePair("Parameter 1", parameters);
		
			pcItems   = infoHelper.Count;
			ppItems = infoHelper.Items;
			ppValues = infoHelper.Values;
		}

		private string CreateParameterInfo(ImageSegment segment)
		{
			// For example, a base of 16384 gives offset 0 and prints bytes 0 to 7. The segment
			// must hold at least offset plus 8 bytes.
			uint offset = 16384 - segment.ResourceLocation.BaseAddress;
			StringBuilder builder = new StringBuilder("Data: ");
		
			for (int i=0;i<8;i++)
			{
				// Each byte is written as two lowercase hex digits, so 1 and 255 give "0x01 0xff
				// ".
				builder.AppendFormat("0x{0} ", segment.Data[(int) offset + i].ToString("x2"));
			}
			
			return builder.ToString();
		}
	}
}
