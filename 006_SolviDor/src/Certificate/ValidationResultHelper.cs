/*
 * Turns a ValidationResult into text. Each listed member maps to its own name, and any other
 * value, such as a number cast to the enum, gives "msg not yet implemented".
 */
namespace SolviDor.Certificate
{
    public class ValidationResultHelper
    {
        /// <summary>
        /// Each text matches the member name Enum.ToString would produce. Unlike that call, a value
        /// not listed in the switch gives the fixed fallback instead of a number or a name.
        /// </summary>
        public static string ToString(ValidationResult res)
        {
            string str = "";

            switch (res)
            {
                case ValidationResult.DomainNameMismatch:
                    str = "DomainNameMismatch";
                    break;
                case ValidationResult.Expired:
                    str = "Expired";
                    break;
                case ValidationResult.GeneralError:
                    str = "GeneralError";
                    break;
                case ValidationResult.NoChain:
                    str = "NoChain";
                    break;
                case ValidationResult.NoOcspUri:
                    str = "NoOcspUri";
                    break;
                case ValidationResult.NotYetValid:
                    str = "NotYetValid";
                    break;
                case ValidationResult.Revoked:
                    str = "Revoked";
                    break;
                case ValidationResult.Unknown:
                    str = "Unknown";
                    break;
                case ValidationResult.Valid:
                    str = "Valid";
                    break;
                default:
                    str = "msg not yet implemented";
                    break;
            }

            return str;
        }
    }
}
