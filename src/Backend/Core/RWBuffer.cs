/*
 * Growable byte queue: Write appends at writepos, Read and ReadByte consume from readpos, and
 * Length is the unread count.
 */
namespace Backend.Core
{
	using System;

	public class RWBuffer
	{
	
		public RWBuffer()
		{
			this.data = new byte[16];
			this.writepos = 0;
			this.readpos = 0;
		}

		public int Length
		{
			get
			{
				return this.writepos - this.readpos;
			}
		}

		public void Write(byte[] src, int size)
		{
			if (this.writepos + size > this.data.Length)
			{
				int requiredSize = this.writepos + size;
				// Grows by half or to the needed size, whichever is larger: with 16 bytes holding
				// 10, writing 10 needs 20, and 16 + 8 = 24, so the new size is 24.
				int newSize = Math.Max(this.data.Length + this.data.Length / 2, requiredSize);
				Console.WriteLine(string.Concat(new object[]
				{
					"resizing ",
					this.data.Length,
					" to ",
					newSize
				}));
				Array.Resize(ref this.data, newSize);
			}
			Array.Copy(src, 0, this.data, this.writepos, size);
			this.writepos += size;
		}

		public int Read(byte[] dest, int size)
		{
			// Returns fewer bytes than asked when less is unread, and 0 when the buffer is empty.
			int bytesRead = Math.Min(size, this.writepos - this.readpos);
			if (bytesRead > 0)
			{
				Array.Copy(this.data, this.readpos, dest, 0, bytesRead);
				this.readpos += bytesRead;
			}
			return bytesRead;
		}

		public byte ReadByte()
		{
			if (this.Length < 1)
			{
				throw new InvalidOperationException("no data left to read");
			}
			byte result = this.data[this.readpos];
			this.readpos++;
			return result;
		}

		/// <summary>
		/// Moves unread bytes to the front; consumed space is reused only after this call.
		/// </summary>
		public void RemoveReadData()
		{
			int unreadCount = this.writepos - this.readpos;
			Array.Copy(this.data, this.readpos, this.data, 0, unreadCount);
			this.writepos -= this.readpos;
			this.readpos = 0;
		}

		private byte[] data;

		private int writepos;

		private int readpos;
	}
}
