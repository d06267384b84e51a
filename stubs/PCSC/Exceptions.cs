// Stand-in for the pcsc-sharp package (NuGet "PCSC"), written from its callers: namespace PCSC.Exceptions,
// the exception this stand-in throws when libpcsclite.so.1 returns an error code.
namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(uint error, string function)
            : base($"{function} failed: 0x{error:X8}")
        {
            Error = error;
        }

        /// <summary>The SCARD_E_* / SCARD_W_* code pcsc-lite returned.</summary>
        public uint Error { get; }
    }
}
