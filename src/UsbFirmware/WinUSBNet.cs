/*
 * Declares plain data holders and enumerations with no behavior of their own, plus a handler
 * delegate and an event-type enum in a second namespace. The structs expose only public fields, so
 * callers fill and read them directly. Frame's Header field uses StateKind.
 */
using System;

namespace UsbFirmware
{
	[Flag(1)]
	internal struct DeviceStrings
	{
		public string Manufacturer;
		public string ManufacturerAlias;
		public string Product;
		public ushort VendorId;
		public ushort ProductId;
	}

	internal struct ProtocolHeader
	{
		public byte Mode;
		public byte ModeAlt;
		public ushort Length;
		public byte Kind;
		public byte KindAlt;
		public byte Tag;
		public byte TagAlt;
		public ushort Offset;
		public ushort Stride;
		public ushort Limit;
		public byte Level;
		public byte LevelAlt;
		public byte Index;
		public byte IndexAlt;
	}

	internal struct ControlFlags
	{
		public byte Status;
		public byte StatusAlt;
		public byte Phase;
		public byte PhaseAlt;
		public byte Step;
		public byte StepAlt;
		public byte Rank;
		public byte RankAlt;
		public byte Code;
	}

	internal struct Frame
	{
		/// <summary>
		/// Typed as StateKind, so named values run from Idle (0) to Stopping (3), though a cast can
		/// store any other int.
		/// </summary>
		public StateKind Header;
		public byte Sequence;
		public ushort Size;
		public byte Checksum;
	}

	internal struct Record
	{
		public byte Id;
		public byte IdAlt;
		public ushort Span;
		public byte Rate;
		public byte RateAlt;
		public byte Depth;
		public byte DepthAlt;
		public byte Weight;
	}

	internal enum StateKind
	{
		Idle = 0,
		Starting = 1,
		Active = 2,
		Stopping = 3
	}

	internal enum DataKind
	{
		/// <summary>
		/// Numbering starts at 1, so a default DataKind holds 0, which matches no named member.
		/// </summary>
		Reset = 1,
		Ready = 2,
		Reading = 3,
		Writing = 4,
		Waiting = 5,
		Closed = 6,
		Failed = 7
	}
}

namespace WinUSBNet
{
	public delegate void USBEventHandler(object sender, USBEvent e);

	/// <summary>
	/// No explicit values, so DeviceArrival is 0 and DeviceRemoval is 1; a default USBEventType
	/// reads as DeviceArrival.
	/// </summary>
	public enum USBEventType
	{
		DeviceArrival,
		DeviceRemoval
	}
}
