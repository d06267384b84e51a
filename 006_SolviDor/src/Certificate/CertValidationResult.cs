/*
 * Enumerates certificate validation outcomes, key algorithms and chain-validation models;
 * KeyType.Unknown is -1, so RSA is 0.
 */
namespace SolviDor.Certificate
{
	public enum ValidationResult
	{
		Valid,
		NotYetValid,
		Expired,
		GeneralError,
		NoOcspUri,
		NoChain,
		Revoked,
		Unknown,
		DomainNameMismatch
	}

	public enum KeyType
	{
		Unknown = -1,
		RSA,
		ECDSA
	}

	public enum CertChainValidationModel
	{
		Pkix,
		Chain
	}
}
