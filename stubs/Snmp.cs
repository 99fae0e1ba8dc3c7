// Stand-in for the SNMP library: its set request that sends a board into its bootloader, handed to the board.
namespace NativeInterop
{
	public static unsafe class Snmp
	{
		/// <summary>
		/// The board at p0.p1.p2.p3, through gateway number p4. Only 127.x.x.x reaches the board.
		/// </summary>
		public static void SNMP_Set(int p0, int p1, int p2, int p3, int p4)
		{
			Board.Snmp(p0, p1, p2, p3, p4);
		}
	}
}
