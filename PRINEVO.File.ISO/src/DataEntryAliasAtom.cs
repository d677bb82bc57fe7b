/*
 * Full box holding a UTF-8 alias string that fills the body, plus a self-reference flag taken from
 * bit 0 of the box flags. Decode reads every remaining byte as the alias, and Encode writes the
 * alias bytes with no length prefix or terminator.
 */
using System.Text;
using PRINEVO.Common;
using System;

namespace PRINEVO.File.ISO
{
	class DataEntryAliasAtom : FullBox
	{
		#region Flags
		public const int FlagSelfReference = 1;
		#endregion

		#region Properties
		public string Alias {
			get;
			set;
		}

		public bool IsSelfReference {
			get;
			private set;
		}
		#endregion

		#region Box Overrides
		public override ulong EstimatedSize {
			get {
				return base.EstimatedSize
					+ (ulong)(String.IsNullOrEmpty(Alias) ? 0 : Encoding.UTF8.GetByteCount(Alias));
			}
		}
		#endregion

		public DataEntryAliasAtom() : base()
		{
			BoxType = BoxType.DataEntryAlias;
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

			long end = reader.Position - headerSize + Size;

			if (end > reader.Length)
				return false;

			// An empty body leaves Alias as it was, and a null or empty alias encodes to no bytes
			// at all.
			if (end != reader.Position)
				Alias = Encoding.UTF8.GetString(reader.ReadBytes((int)(end - reader.Position)));
			IsSelfReference = ((Flags & FlagSelfReference) != 0);

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			if (!String.IsNullOrEmpty(Alias))
				writer.Write(Encoding.UTF8.GetBytes(Alias));
		}
	}
}
