/*
 * icfstream and ocfstream read and write a file that is either plain or GZip-compressed. The
 * reader tells the two apart by the first two bytes of the file. The writer keeps all data in
 * memory and compresses it only on Dispose, so nothing reaches the file before then.
 */
using System.IO;
using System.IO.Compression;

namespace ABSciex.ProteinObjects
{
	/// <summary>
	/// Reads a file written by ocfstream, crypted (GZip) or plain.
	/// </summary>
	public class icfstream : FileStream
	{
		readonly MemoryStream _plain;

		public icfstream(string path) : this(path, 4096) { }

		public icfstream(string path, int bufferSize)
			: base(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize)
		{
			// 0x1f 0x8b is the GZip header; a file that starts with anything else is read directly
			// from this stream.
			if (base.ReadByte() == 0x1f && base.ReadByte() == 0x8b)
			{
				base.Seek(0, SeekOrigin.Begin);
				_plain = new MemoryStream();
				// The whole file is decompressed into memory up front, through a second read-only
				// handle on the same path.
				using (GZipStream zip = new GZipStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress))
				{
					zip.CopyTo(_plain);
				}
				_plain.Position = 0;
			}
			base.Seek(0, SeekOrigin.Begin);
		}

		public override int Read(byte[] array, int offset, int count)
		{
			return _plain != null ? _plain.Read(array, offset, count) : base.Read(array, offset, count);
		}
	}

	/// <summary>
	/// Writes a file, crypted (GZip) when asked to.
	/// </summary>
	public class ocfstream : FileStream
	{
		MemoryStream _plain;

		public ocfstream(string path, bool crypted)
			: base(path, FileMode.Create, FileAccess.Write, FileShare.Read)
		{
			if (crypted)
			{
				_plain = new MemoryStream();
			}
		}

		public override void Write(byte[] array, int offset, int count)
		{
			if (_plain != null)
			{
				_plain.Write(array, offset, count);
			}
			else
			{
				base.Write(array, offset, count);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && _plain != null)
			{
				MemoryStream zipped = new MemoryStream();
				using (GZipStream zip = new GZipStream(zipped, CompressionMode.Compress, true))
				{
					_plain.WriteTo(zip);
				}
				_plain = null;
				// This runs after the GZip stream is closed, so its trailer is complete; zipped
				// stays open because the GZipStream was told to leave it open.
				base.Write(zipped.GetBuffer(), 0, (int)zipped.Length);
			}
			base.Dispose(disposing);
		}
	}
}
