/*
 * Drives the single-pass and multi-pass adapters and the device-info read as the example host
 * does, against the stub device and progress objects. xUnit builds a new instance for each test,
 * so each test starts with fresh device data, progress and adapter. Download feeds each pass's
 * output back in as the next input, after the stub device has loaded into it, until the adapter
 * throws its COMException, and it records every pass's percent. SegmentData and FormatDeviceInfo
 * then inspect the results.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using DownloadHost;
using EtecSdkHawkPlugInDemo;
using WELROTRO.DownloadImageHelper;
using WELROTRO.EtecSdkHawkPlugInDemo;
using WELROTRO.Interop.EtecHawk;
using Xunit;

// The adapters called as the host calls them, with the device and progress stand-ins.
public class AdapterTests
{
	private DeviceData _data = new DeviceData();
	private Progress _progress = new Progress();
	private MultiPassPlugInAdapter _adapter = new MultiPassPlugInAdapter();
	private List<short> _percents = new List<short>();
	private IStream _procedures;

	private static byte[] SegmentData(IMAGE_SEGMENTS image, uint address)
	{
		ImageHelper helper = new ImageHelper();
		helper.Attach(image, null);
		return helper.FindImageSegment(new ResourceLocation(ADDRESS_SPACE.LoadOnlyMemory, address)).Data;
	}

	private byte[] SinglePass()
	{
		IMAGE_SEGMENTS image;
		new SinglePassPlugInAdapter().CreateImage(_data, null, 0, _progress, 0, out image, out _procedures);
		// 512 is the base of the standard image's only load-only segment, which is 256 bytes long.
		return SegmentData(image, 512);
	}

	// Runs the multi-pass download pass after pass, the device answering each; the "Finish" thrown.
	private COMException Download()
	{
		IMAGE_SEGMENTS image = new IMAGE_SEGMENTS();
		while (true)
		{
			IMAGE_SEGMENTS imageOut = null;
			short percent = 0;
			try
			{
				_adapter.MultiPassCreateImage(_data, null, 0, _progress, 0, ref image, out imageOut, out _procedures, out percent);
			}
			catch (COMException e)
			{
				// The out percent is already set when the finish is thrown, so the last pass's 100
				// is recorded.
				_percents.Add(percent);
				return e;
			}
			_percents.Add(percent);
			_data.Device.Run(imageOut, _procedures);
			image = imageOut;
		}
	}

	private string FormatDeviceInfo(IMAGE_SEGMENTS image)
	{
		uint count;
		IntPtr items;
		IntPtr values;
		_adapter.FormatDeviceInfo(null, 0, _progress, ref image, out count, out items, out values);
		Assert.Equal(1u, count);
		Assert.Equal("Parameter 1", Marshal.PtrToStringUni(Marshal.ReadIntPtr(items)));
		return Marshal.PtrToStringUni(Marshal.ReadIntPtr(values));
	}

	[Fact]
	public void SinglePassPatchesRegisteredNameAtOffset100()
	{
		Assert.Equal(new byte[256], SinglePass());
		_data.Device.ExtData["RegisteredForThisName"] = new byte[] {1, 2, 3};
		byte[] expected = new byte[256];
		expected[100] = 1;
		expected[101] = 2;
		expected[102] = 3;
		Assert.Equal(expected, SinglePass());
	}

	[Fact]
	public void MultiPassRunsFivePassesThenFinishes()
	{
		_data.Device.ProgramVersion = 0x21;
		_data.Device.RunningVersion = 0x23;
		Assert.Equal(273153, Download().ErrorCode);
		Assert.Equal(new short[] {20, 40, 60, 80, 100}, _percents);
		Assert.Contains("PropWriteDirect", Encoding.ASCII.GetString(_procedures.ToArray()));
		Assert.Equal(5, _progress.Texts.Count);
	}

	[Fact]
	public void MultiPassRejectsAnotherMajorVersionAtPass2()
	{
		_data.Device.ProgramVersion = 0x21;
		_data.Device.RunningVersion = 0x31;
		Assert.Throws<NotSupportedException>(() => Download());
		// Two passes return, giving 20 and 40; the next call throws NotSupportedException, which
		// Download does not catch, so no third percent is added.
		Assert.Equal(new short[] {20, 40}, _percents);
	}

	[Fact]
	public void FailedPassReportsOnlyFailures()
	{
		IMAGE_SEGMENTS image = new IMAGE_SEGMENTS();
		// 0x0C00FF00 has the HRESULT severity bit clear, so it is a success code, and no error is
		// reported for it.
		_adapter.OnExecutionFailed(0x0C00FF00, _data, null, 0, _progress, 0, ref image);
		Assert.Empty(_progress.Errors);
		// Mono has no Marshal.GetExceptionCode: it throws after the error is reported.
		Assert.Throws<PlatformNotSupportedException>(() => _adapter.OnExecutionFailed(Device.E_FAIL, _data, null, 0, _progress, 0, ref image));
		Assert.Equal(new string[] {"0x80004005 We produced that error ourselves. Nothing went wrong with our devive"}, _progress.Errors);
	}

	[Fact]
	public void DeviceInfoReadsAndFormatsUserMemory()
	{
		IMAGE_SEGMENTS image = new IMAGE_SEGMENTS();
		// With no segments read yet, the formatter still yields one item, with this text.
		Assert.Equal("No parameters read", FormatDeviceInfo(image));
		_data.Device.UserMemory = new byte[] {1, 2, 3, 4, 5, 6, 7, 0xAB};
		IMAGE_SEGMENTS read = null;
		short percent;
		// The first call already throws the finish code: one read at 16384 is all that is needed,
		// its out image and procedures are set, and the segment is still zero.
		COMException finish = Assert.Throws<COMException>(() => _adapter.SpecifyNextDeviceInfoRead(null, 0, _progress, ref image, out read, out _procedures, out percent));
		Assert.Equal(273153, finish.ErrorCode);
		Assert.Equal(new byte[8], SegmentData(read, 16384));
		Assert.Equal(0, _data.Device.Run(read, _procedures));
		// Each byte shows as 0x and two lowercase hex digits, followed by a space.
		Assert.Equal("Data: 0x01 0x02 0x03 0x04 0x05 0x06 0x07 0xab ", FormatDeviceInfo(read));
	}
}
