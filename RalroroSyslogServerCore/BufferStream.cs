/*
 * A MemoryStream whose Close does nothing, so the stream stays usable after Close, and whose
 * GetBuffer returns a copy trimmed to Length.
 */
using System;
using System.IO;

namespace Ralroro.SyslogServer.Core
{
	public class BufferStream : MemoryStream, IDisposable
	{
		public BufferStream()
			: base()
		{
		}

		public BufferStream(byte[] bytes)
			: base(bytes)
		{
		}

		public override void Close()
		{
		}

		public byte[] GetBuffer()
		{
			var buffer = base.GetBuffer();
			var result = new byte[Length];
			for (var i = 0; i < Length; i++)
				result[i] = buffer[i];
			return result;
		}
	}
}
