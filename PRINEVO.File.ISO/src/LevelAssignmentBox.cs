/*
 * Full box listing levels, each with a track ID, a 1-bit padding flag, a 7-bit assignment type and
 * extra fields chosen by that type. Decode appends per-level values to the lists and stores
 * type-specific values in sorted lists keyed by level index. Encode walks the levels in the same
 * order and looks those values up by index. Type 0 carries a grouping type, type 1 a grouping type
 * and its parameter, type 4 a subtrack ID, and types 2 and 3 nothing; other types are only logged.
 */
using PRINEVO.Common;
using System;
using System.Collections.Generic;

namespace PRINEVO.File.ISO
{
	class LevelAssignmentBox : FullBox
	{
		#region Properties
		public byte LevelCount {
			get;
			set;
		}
		public List<uint> TrackID {
			get;
			set;
		} = new List<uint>();

		public List<bool> PaddingFlag {
			get;
			set;
		} = new List<bool>();

		public List<byte> AssignmentType {
			get;
			set;
		} = new List<byte>();

		public SortedList<byte, uint> GroupingType {
			get;
			set;
		} = new SortedList<byte, uint>();

		public SortedList<byte, uint> GroupingTypeParameter {
			get;
			set;
		} = new SortedList<byte, uint>();

		public SortedList<byte, uint> SubtrackID {
			get;
			set;
		} = new SortedList<byte, uint>();
		#endregion

		#region Box Overrides
		public override ulong EstimatedSize {
			get {
				int numTemp = 0;
				for (int i = 0; i < LevelCount; i++)
				{
					switch (AssignmentType[i])
					{
						case 0:
							numTemp += sizeof(UInt32); // GroupingType 32 bits
							break;
						case 1:
							numTemp += 2 * sizeof(UInt32); // GroupingType 32 bits + GroupingTypeParameter 32 bits
							break;
						case 2:
							numTemp += 0;
							break;
						case 3:
							numTemp += 0;
							break;
						case 4:
							numTemp += sizeof(UInt32); // SubTrackID 32 bits
							break;
						default:
							Log.DebugFormat("AssignType of value {0} is wrong, should be 0-4, in Level AssignmentBox", AssignmentType[i]);
							break;
					}
				}
				// Each level costs 4 bytes of track ID and 1 byte for the flag and type; for
				// example, two levels of types 1 and 2 give 1 + 2 * 5 + 8 = 19 bytes over the base
				// size.
				return base.EstimatedSize
					+ (ulong)(sizeof(Byte) + LevelCount * (sizeof(UInt32) + 1 * sizeof(Byte))) // LevelCount 8 bits + slots of TrackID 32 bits + Padding Flag 1 bits + AssignmentType 7 bits
					+ (ulong)numTemp;
			}
		}
		#endregion

		public LevelAssignmentBox() : base()
		{
			BoxType = BoxType.LevelAssignment;
		}

		public override bool Decode(EndianBinaryReader reader)
		{
			if (!headerFinished)
			{
				if (base.Decode(reader))
					 headerFinished = true;
				else
					return false;
			}
			if (reader.Position - headerSize + Size > reader.Length)
				return false;

			LevelCount = reader.ReadByte();
			for (int i = 0; i < LevelCount; i++)
			{
				TrackID.Add(reader.ReadUInt32());
				PaddingFlag.Add(reader.ReadBits(1) == 0 ? false : true);
				byte type = (byte)reader.ReadBits(7);
				AssignmentType.Add(type);
				switch (type)
				{
					case 0:
						// The level index is the key, so Encode can find the value for level i; it
						// fits in a byte because LevelCount is a byte.
						GroupingType.Add((byte)i, reader.ReadUInt32());
						break;
					case 1:
						GroupingType.Add((byte)i, reader.ReadUInt32());
						GroupingTypeParameter.Add((byte)i, reader.ReadUInt32());
						break;
					case 2:
						// No additional data
						break;
					case 3:
						// No additional data
						break;
					case 4:
						SubtrackID.Add((byte)i, reader.ReadUInt32());
						break;
					default:
						Log.DebugFormat("AssignType of value {0} is wrong, should be 0-4, in Level AssignmentBox while reading", AssignmentType[i]);
						break;
				}
			}

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			writer.Write(LevelCount);
			// TrackID, PaddingFlag and AssignmentType must hold LevelCount entries, and each
			// sorted list must have a key for every level whose type needs that value.
			for (byte i = (byte)0x00; i < LevelCount; i++)
			{
				writer.Write(TrackID[i]);
				writer.WriteBits(PaddingFlag[i] ? 1 : 0, 1);
				writer.WriteBits(AssignmentType[i], 7);
				switch (AssignmentType[i])
				{
					case 0:
						writer.Write(GroupingType[i]);
						break;
					case 1:
						writer.Write(GroupingType[i]);
						writer.Write(GroupingTypeParameter[i]);
						break;
					case 2:
						// No additional data
						break;
					case 3:
						// No additional data
						break;
					case 4:
						writer.Write(SubtrackID[i]);
						break;
					default:
						Log.DebugFormat("AssignType of value {0} is wrong, should be 0-4, in Level AssignmentBox while writing", AssignmentType[i]);
						break;
				}
			}
		}
	}
}
