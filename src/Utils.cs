using System;
using System.Collections;
using System.Text;

namespace RFID_test
{
	/// <summary>
	/// Turns text into the 4-byte tag blocks that the driver writes, and back.
	/// </summary>
	public class Utils
	{
		/// <summary>
		/// One byte a character, so each chunk of blocks reads back whole on its own.
		/// </summary>
		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		/// <summary>
		/// Splits the text into 4-byte blocks, the last one padded with zero bytes, and cuts
		/// them into lists of count blocks: 29 blocks in lists of 12 come as 12, 12 and 5.
		/// </summary>
		public static ArrayList SplitAndCreateArrayList(string text, int count)
		{
			byte[] bytes = Latin1.GetBytes(text);
			ArrayList lists = new ArrayList();
			ArrayList list = null;
			for (int i = 0; i < bytes.Length; i += 4)
			{
				if (list == null || list.Count == count)
				{
					list = new ArrayList();
					lists.Add(list);
				}
				byte[] block = new byte[4];
				Array.Copy(bytes, i, block, 0, Math.Min(4, bytes.Length - i));
				list.Add(block);
			}
			return lists;
		}

		/// <summary>
		/// Gets the text that the blocks hold, leaving out the zero bytes of padding and of
		/// blank blocks, so a blank tag reads as "".
		/// </summary>
		public static string GetStringFromArrayList(ArrayList blocks)
		{
			ArrayList bytes = new ArrayList();
			foreach (byte[] block in blocks)
			{
				foreach (byte b in block)
				{
					if (b != 0) bytes.Add(b);
				}
			}
			return Latin1.GetString((byte[])bytes.ToArray(typeof(byte)));
		}

		/// <summary>
		/// Zero blocks for the whole 32-block tag, in lists of 12 as the write uses: 12, 12 and 8.
		/// </summary>
		public static ArrayList CreateClearTagList()
		{
			// 32 blocks of 4 zero bytes.
			return SplitAndCreateArrayList(new string('\0', 32 * 4), 12);
		}
	}
}
