/*
 * Reads big-endian integers, raw bytes, doubles and Guids from either a byte array or a stream
 * behind one abstract interface, so decoding code can take a MyBinaryReaderBase without caring
 * where the bytes come from. The array reader indexes the array directly and advances a position.
 * The stream reader fills a small scratch buffer through loops that throw EndOfStreamException
 * when input runs out. ReaderState is a plain record of a name, version, data type and decoded
 * value slots.
 */
using System;
using System.IO;

namespace PELRAVIA {

	// Reads a fileservermessage from..
	class ReaderState {
		public string Name;
		public uint DocumentVersion;
		public DataType DataType;
		public bool AlreadyReadScalarData;
		
		// For decoding data
		public uint ElementLengthInBytes;
		public int v_int32;
		public Int64 v_int64;
		public double v_double;
		public Guid v_guid;
		public Sooid v_sooid;
		public string v_string;
		public byte[] v_bytes;
	}

	// In data is not in a stream, but in a byte array, then we illuminate the stream and just go straight to
	// the array access
	// lets just not have to pay stream performance cost in the case of a gigantic byte array.
	abstract class MyBinaryReaderBase : System.IDisposable {
		public abstract void Close();
		public abstract void Dispose();
		public abstract void SkipBytes(int numBytes);
		public abstract void FillBuffer(byte[] buffer, int numBytes);
		public abstract Byte ReadByte();
		public abstract void Read(byte[] buffer, int offset, int count);
		public abstract byte[] ReadBytes(int count);
		public abstract double ReadDouble();
		public abstract Guid ReadGuid();
		public abstract UInt32 ReadUInt32();
		public abstract Int32 ReadInt32();
		public abstract Int64 ReadInt64();
	}

	/// <summary>
	/// Reads straight from the given array without copying it. No bounds are checked ahead, so a
	/// read past the end fails with the array's own exception.
	/// </summary>
	class MyBinaryArrayReader : MyBinaryReaderBase {
		private byte[] _arr;
		private int _pos;
		public MyBinaryArrayReader(byte[] arr) {
			_pos = 0;
			_arr = arr;
		}

		public override void Close() {
		}
		public override void Dispose() {
		}

		/// <summary>
		/// Only moves the position; an out-of-range skip surfaces at the next read.
		/// </summary>
		public override void SkipBytes(int numBytes) {
			_pos += numBytes;
		}
		public override void FillBuffer(byte[] buffer, int numBytes) {
			Read(buffer, 0, numBytes);
		}

		public override Byte ReadByte() {
			return _arr[_pos++];
		}

		public override void Read(byte[] buffer, int offset, int count) {
			System.Array.Copy(_arr, _pos, buffer, offset, count);
			_pos += count;
		}
		public override byte[] ReadBytes(int count) {
			byte[] ret = new byte[count];
			FillBuffer(ret, count);
			return ret;
		}
		public override double ReadDouble() {
			// Uses BitConverter, so unlike the integers the double is taken in the machine's byte
			// order.
			double ret = BitConverter.ToDouble(_arr, _pos);
			_pos += 8;
			return ret;
		}
		public override Guid ReadGuid() {
			byte[] buf = new byte[16];
			FillBuffer(buf, 16);
			// The 16 bytes go to the Guid(byte[]) constructor as they are.
			return new Guid(buf);
		}

		public override UInt32 ReadUInt32() {
			UInt32 r;
			_Unpack(out r, _arr, _pos);
			_pos += 4;
			return r;
		}
		public override Int32 ReadInt32() {
			Int32 r;
			_Unpack(out r, _arr, _pos);
			_pos += 4;
			return r;
		}
		public override Int64 ReadInt64() {
			Int64 r;
			_Unpack(out r, _arr, _pos);
			_pos += 8;
			return r;
		}
		private static void _Unpack(out UInt32 val, byte[] buf, int off) {
			// Big-endian order: bytes 00 00 01 02 give 258.
			val = ((UInt32)buf[off] << 24) | ((UInt32)buf[off + 1] << 16) | ((UInt32)buf[off + 2] << 8) | buf[off + 3];
		}
		private static void _Unpack(out Int32 val, byte[] buf, int off) {
			// The shifts happen in int, so a first byte of 0x80 or more gives a negative value.
			// For example, FF FF FF FE gives -2.
			val = (buf[off] << 24) | (buf[off + 1] << 16) | (buf[off + 2] << 8) | buf[off + 3];
		}
		private static void _Unpack(out Int64 val, byte[] buf, int off) {
			// Each byte is widened to Int64 before shifting, so the upper four bytes are kept.
			val = ((Int64)buf[off] << 56) | ((Int64)buf[off + 1] << 48) | ((Int64)buf[off + 2] << 40) | ((Int64)buf[off + 3] << 32) |
				((Int64)buf[off + 4] << 24) | ((Int64)buf[off + 5] << 16) | ((Int64)buf[off + 6] << 8) | buf[off + 7];
		}
	}

	// A binary reader that outsources to a stream.
	class MyBinaryStreamReader : MyBinaryReaderBase {
		/// <summary>
		/// 16-byte scratch buffer for fixed-size reads, the size of the largest one, a Guid.
		/// </summary>
		private byte[] m_buffer;
		private Stream m_stream;
		private const int MaxCharBytesSize = 128;

		public MyBinaryStreamReader(Stream input) {
			m_stream = input;
			m_buffer = new byte[16];
		}

		public override void Close() {
			Dispose();
		}

		public override void Dispose() {
			// Swaps out the stream first, so a second Dispose does nothing. Later FillBuffer calls
			// throw ObjectDisposedException.
			Stream stream = m_stream;
			m_stream = null;
			if(stream != null) {
				stream.Close();
			}

			m_stream = null;
			m_buffer = null;
		}

		private void FillBuffer(int numBytes) {
			FillBuffer(m_buffer, numBytes);
		}

		public override void SkipBytes(int numBytes) {
			while(numBytes > 0) {
				// Skips by reading and discarding chunks of at most 16 bytes. For example,
				// skipping 40 bytes reads 16, 16, then 8.
				int n = Math.Min(numBytes, m_buffer.Length);
				FillBuffer(m_buffer, n);
				numBytes -= n;
			}
		}

		public override void FillBuffer(byte[] buffer, int numBytes) {
			int bytesRead = 0;
			int n = 0;

			if(m_stream == null) {
				throw new System.ObjectDisposedException("stream closed");
			}
			// Need to find a good threshold for calling ReadByte() repeatedly
			// vs. calling Read(byte[], int, int) for both buffered & unbuffered
			// streams.
			if(numBytes == 1) {
				// A single byte goes through ReadByte, where -1 means end of stream.
				n = m_stream.ReadByte();
				if(n == -1) {
					throw new System.IO.EndOfStreamException("read beyond eof");
				}

				buffer[0] = (byte)n;
				return;
			}
			do {
				// Stream.Read can return fewer bytes than asked for, so this repeats until
				// numBytes are in. A return of 0 means input ended before the buffer was full.
				n = m_stream.Read(buffer, bytesRead, numBytes - bytesRead);
				if(n == 0) {
					throw new System.IO.EndOfStreamException("read beyond eof");
				}
				bytesRead += n;
			} while(bytesRead < numBytes);
		}

		public override Byte ReadByte() {
			int data = m_stream.ReadByte();
			if(data == -1) {
				throw new System.IO.EndOfStreamException("read beyond eof");
			}

			return (Byte)data;
		}

		// NOTE: this is slow and should not be used for performance sensitive things
		public override void Read(byte[] buffer, int offset, int count) {
			while(count > 0) {
				int num = m_stream.Read(buffer, offset, count);
				if(num == 0) {
					throw new System.IO.EndOfStreamException("read beyond eof");
				}
				offset += num;
				count -= num;
			}
		}
		// NOTE: this is slow and should not be used for performance sensitive things
		public override byte[] ReadBytes(int count) {
			byte[] b = new byte[count];
			Read(b, 0, count);
			return b;
		}
		public override double ReadDouble() {
			FillBuffer(8);
			return System.BitConverter.ToDouble(m_buffer, 0);
		}
		public override Guid ReadGuid() {
			FillBuffer(16);
			// Fills all 16 bytes of the scratch buffer, exactly one Guid.
			return new Guid(m_buffer);
		}

		public override UInt32 ReadUInt32() {
			FillBuffer(4);
			// Same big-endian order as the array reader, with m_buffer[0] as the most significant
			// byte.
			return ((m_buffer[3]) | (UInt32)((m_buffer[2]) << 8) | ((UInt32)m_buffer[1]) << 16) | ((UInt32)m_buffer[0]) << 24;
		}
		public override Int32 ReadInt32() {
			FillBuffer(4);
			return ((m_buffer[3]) | ((m_buffer[2]) << 8) | (m_buffer[1]) << 16) | (m_buffer[0]) << 24;
		}
		public override Int64 ReadInt64() {
			FillBuffer(8);
			return ((Int64)m_buffer[7]) | ((Int64)m_buffer[6] << 8) | ((Int64)m_buffer[5] << 16) | ((Int64)m_buffer[4] << 24) |
				((Int64)m_buffer[3] << 32) | ((Int64)m_buffer[2] << 40) | ((Int64)m_buffer[1] << 48) | ((Int64)m_buffer[0] << 56);
		}
	}
}
