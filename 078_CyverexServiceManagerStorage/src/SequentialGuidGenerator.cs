/*
 * Hands out GUIDs by incrementing the previous one, starting from a random GUID, with calls
 * serialized by a lock.
 */
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Storage
{
	public class SequentialGuidGenerator : ISequentialGuidGenerator
	{
		private Guid lastGuid;
		// ref: https://learn.microsoft.com/en-us/archive/msdn-magazine/2012/november/sql-server-best-practices-for-handling-guid-in-a-sql-server-relational-system
		private static int[] sqlOrderMap = [3, 2, 1, 0, 5, 4, 7, 6, 9, 8, 15, 14, 13, 12, 11, 10];

		public SequentialGuidGenerator()
		{
			this.lastGuid = Guid.NewGuid();
		}

		public Guid GetNext()
		{
			lock (sqlOrderMap)
			{
				byte[] guid = this.lastGuid.ToByteArray();

				// Bytes are incremented in the map's order. A byte that wraps from 0xFF to 0x00
				// carries into the next mapped byte, so a value at index 3 of 0xFF becomes 0x00
				// and index 2 is incremented.
				for (int i = 0; i < 16; i++)
				{
					int position = sqlOrderMap[i];

					guid[position]++;
					if (guid[position] != 0x00)
					{
						break; // No need to increment more significant bytes  
					}
				}

				this.lastGuid = new Guid(guid);
				return this.lastGuid;
			}
		}
	}
}
