// Stand-in for the Windows SDK contracts' Windows.Storage.Streams: an in-memory stream reference and a DataReader over it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
	public interface IInputStream
	{
	}

	public interface IRandomAccessStreamWithContentType : IDisposable
	{
		ulong Size { get; }
		IInputStream GetInputStreamAt(ulong position);
	}

	public sealed class RandomAccessStreamReference
	{
		private readonly byte[] _data;

		internal RandomAccessStreamReference(byte[] data)
		{
			_data = data;
		}

		public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync()
		{
			return AsyncOperation<IRandomAccessStreamWithContentType>.Run(() => new MemoryRandomAccessStream(_data));
		}
	}

	internal sealed class MemoryRandomAccessStream : IRandomAccessStreamWithContentType, IInputStream
	{
		internal readonly MemoryStream Stream;

		internal MemoryRandomAccessStream(byte[] data)
		{
			Stream = new MemoryStream(data, false);
		}

		public ulong Size
		{
			get { return (ulong)Stream.Length; }
		}

		/// <summary>
		/// Unlike the Windows API, which gives a new input stream, this stub moves the shared
		/// stream's position and returns itself.
		/// </summary>
		public IInputStream GetInputStreamAt(ulong position)
		{
			Stream.Position = (long)position;
			return this;
		}

		public void Dispose()
		{
			Stream.Dispose();
		}
	}

	/// <summary>
	/// LoadAsync moves up to count bytes from the stream into the reader's buffer; ReadString
	/// takes that many UTF-8 bytes from the buffer.
	/// </summary>
	public sealed class DataReader : IDisposable
	{
		private readonly Stream _input;
		private readonly List<byte> _buffer = new List<byte>();

		public DataReader(IInputStream inputStream)
		{
			// Any input stream not made by this stub throws here, unlike Windows, which accepts
			// any IInputStream.
			_input = ((MemoryRandomAccessStream)inputStream).Stream;
		}

		public IAsyncOperation<uint> LoadAsync(uint count)
		{
			return AsyncOperation<uint>.Run(() =>
			{
				var bytes = new byte[count];
				int read = _input.Read(bytes, 0, bytes.Length);
				_buffer.AddRange(new ArraySegment<byte>(bytes, 0, read));
				return (uint)read;
			});
		}

		public string ReadString(uint codeUnitCount)
		{
			var s = Encoding.UTF8.GetString(_buffer.ToArray(), 0, (int)codeUnitCount);
			_buffer.RemoveRange(0, (int)codeUnitCount);
			return s;
		}

		/// <summary>
		/// Leaves the input stream open, unlike Windows, which closes it unless it was detached.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
