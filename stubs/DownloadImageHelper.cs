// Stand-in for the download image helper library: image segments, and procedures kept as one
// readable line each in the procedure stream.
using System.Collections.Generic;
using System.IO;
using System.Text;
using WELROTRO.Interop.EtecHawk;

namespace WELROTRO.DownloadImageHelper
{
	public enum ADDRESS_SPACE
	{
		LoadOnlyMemory,
		DeviceMemory
	}

	public class ResourceLocation
	{
		public readonly ADDRESS_SPACE Space;
		public readonly uint BaseAddress;
		public readonly ushort ObjectIndex;
		public readonly ushort PropertyId;

		public ResourceLocation(ADDRESS_SPACE space, uint address)
		{
			Space = space;
			BaseAddress = address;
		}

		public ResourceLocation(ADDRESS_SPACE space, ushort objectIndex, ushort propertyId)
		{
			Space = space;
			ObjectIndex = objectIndex;
			PropertyId = propertyId;
		}
	}

	public class ImageSegment
	{
		public readonly ResourceLocation ResourceLocation;
		public readonly byte[] Data;

		public ImageSegment(ResourceLocation location, byte[] data)
		{
			ResourceLocation = location;
			Data = data;
		}
	}

	public class Procedure
	{
		public readonly string Text;

		public Procedure(string text)
		{
			Text = text;
		}

		public static Procedure CreateStartProcedure()
		{
			return new Procedure("Start");
		}

		public static Procedure CreateEndProcedure()
		{
			return new Procedure("End");
		}

		public static Procedure CreateConnectProcedure()
		{
			return new Procedure("Connect");
		}

		public static Procedure CreateDisconnectProcedure()
		{
			return new Procedure("Disconnect");
		}

		public static Procedure CreateProgressTextProcedure(uint textId)
		{
			return new Procedure("ProgressText " + textId);
		}

		public static Procedure CreatePropWriteDirectProcedure(uint objectIndex, uint propertyId, uint timeout, byte[] data)
		{
			return new Procedure(string.Join(" ", "PropWriteDirect", objectIndex, propertyId, timeout, System.BitConverter.ToString(data)));
		}

		public static Procedure CreateLoadImagePropertyProcedure(uint objectIndex, uint propertyId, uint startIndex, uint count)
		{
			return new Procedure(string.Join(" ", "LoadProperty", objectIndex, propertyId, startIndex, count));
		}

		public static Procedure CreateLoadImageUserMemoryProcedure(uint startAddress, uint endAddress)
		{
			return new Procedure(string.Join(" ", "LoadUserMemory", startAddress, endAddress));
		}
	}

	public class ImageHelper
	{
		private List<ImageSegment> _segments = new List<ImageSegment>();
		private List<Procedure> _procedures = new List<Procedure>();

		private class ProcedureStream : MemoryStream, IStream
		{
			public ProcedureStream(byte[] buffer) : base(buffer)
			{ }
		}

		public void Attach(IMAGE_SEGMENTS image, IStream procedureStream)
		{
			foreach (ImageSegment seg in image.Segments)
			{
				_segments.Add(new ImageSegment(seg.ResourceLocation, (byte[]) seg.Data.Clone()));
			}
			if (procedureStream != null)
			{
				foreach (string line in ReadProcedureLines(procedureStream))
				{
					_procedures.Add(new Procedure(line));
				}
			}
		}

		// The segment that holds the location: load-only memory by address range, device memory by
		// object and property.
		public ImageSegment FindImageSegment(ResourceLocation location)
		{
			foreach (ImageSegment seg in _segments)
			{
				ResourceLocation at = seg.ResourceLocation;
				if (at.Space == location.Space && (at.Space == ADDRESS_SPACE.DeviceMemory
					? at.ObjectIndex == location.ObjectIndex && at.PropertyId == location.PropertyId
					: location.BaseAddress >= at.BaseAddress && location.BaseAddress - at.BaseAddress < seg.Data.Length))
				{
					return seg;
				}
			}
			return null;
		}

		public void AddImageSegment(ImageSegment segment)
		{
			_segments.Add(segment);
		}

		public void AddProcedure(Procedure procedure)
		{
			_procedures.Add(procedure);
		}

		public void InsertProcedure(int index, Procedure procedure)
		{
			_procedures.Insert(index, procedure);
		}

		public IMAGE_SEGMENTS CreateNativeSegments()
		{
			IMAGE_SEGMENTS image = new IMAGE_SEGMENTS();
			image.Segments = _segments.ToArray();
			return image;
		}

		// The procedure stream's lines, one procedure each.
		public static string[] ReadProcedureLines(IStream procedureStream)
		{
			return Encoding.ASCII.GetString(procedureStream.ToArray()).Split(new char[] {'\n'}, System.StringSplitOptions.RemoveEmptyEntries);
		}

		public IStream CreateProcedureStream()
		{
			StringBuilder text = new StringBuilder();
			foreach (Procedure procedure in _procedures)
			{
				text.Append(procedure.Text).Append('\n');
			}
			return new ProcedureStream(Encoding.ASCII.GetBytes(text.ToString()));
		}
	}
}
