/*
 * Lists the three certificate states an OCSP check can report.
 */
namespace SolviDor.Certificate.OCSP
{
	public enum OcspCertStatus
	{
		ok,
		revoked,
		unknown
	}
}
