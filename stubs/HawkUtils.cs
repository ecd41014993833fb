// Stand-in for the host's helper library: device info arrays, error info and HRESULTs.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WELROTRO.Hawk.Utils
{
	// Items and values as native arrays of string pointers, as the host reads them.
	public class AdditionalDeviceInfoHelper
	{
		private List<string> _items = new List<string>();
		private List<string> _values = new List<string>();

		public void AddItemValuePair(string item, string value)
		{
			_items.Add(item);
			_values.Add(value);
		}

		public uint Count
		{
			get { return (uint) _items.Count; }
		}

		public IntPtr Items
		{
			get { return ToNative(_items); }
		}

		public IntPtr Values
		{
			get { return ToNative(_values); }
		}

		private static IntPtr ToNative(List<string> strings)
		{
			IntPtr array = Marshal.AllocCoTaskMem(IntPtr.Size * strings.Count);
			for (int i = 0; i < strings.Count; i++)
			{
				Marshal.WriteIntPtr(array, i * IntPtr.Size, Marshal.StringToCoTaskMemUni(strings[i]));
			}
			return array;
		}
	}

	public static class ErrorInfoHelper
	{
		public static Exception CreateErrorInfo(string description)
		{
			return new Exception(description);
		}
	}

	public static class HResults
	{
		public static readonly uint E_ABORT = 0x80004004;
	}
}
