using System.Diagnostics.CodeAnalysis;

namespace Syvonor.CPD.Device.COC
{
	/// <summary>
	/// The parameters of one end of a Connection Oriented Channel: its channel id, SDU size (MTU),
	/// PDU size (MPS) and credits.
	/// </summary>
	public class CoCConnectionParms
	{
		public ushort Cid { get; }

		public ushort SduSize { get; }

		public ushort PduSize { get; }

		public ushort Credits { get; }

		public CoCConnectionParms(ushort cid, ushort sduSize, ushort pduSize, ushort credits)
		{
			Cid = cid;
			SduSize = sduSize;
			PduSize = pduSize;
			Credits = credits;
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return $"CID: {Cid}, SDU size: {SduSize}, PDU size: {PduSize}, Credits: {Credits}";
		}
	}

	/// <summary>
	/// The parameters of the end that asked for the channel, with the PSM it asked for.
	/// </summary>
	public class SourceCoCConnectionParms : CoCConnectionParms
	{
		public ushort Psm { get; }

		public SourceCoCConnectionParms(ushort psm, ushort cid, ushort sduSize, ushort pduSize, ushort credits)
			: base(cid, sduSize, pduSize, credits)
		{
			Psm = psm;
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return $"PSM: {Psm}, {base.ToString()}";
		}
	}
}
