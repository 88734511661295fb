/*
 * Plain holder for six byte fields, with no behaviour of its own.
 */
namespace Records
{
	internal class ConfigBytes
	{
		public byte Slot1;
		public byte Slot2;
		public byte Slot3;
		public byte Slot4;
		public byte Slot5;
		public byte Slot6;
		public ConfigBytes()
		{
		}
	}
}
