/*
 * Names the kinds of security-layer XML responses, numbered implicitly from CreateXMLSignature at
 * 0 to CardManagement at 10.
 */
using System.Diagnostics.CodeAnalysis;

namespace SolviDor.Xml.SecurityLayer
{
	[SuppressMessage("Naming", "CA1717:Only FlagsAttribute enums should have plural names", Justification = "Enum name with meaning")]
    public enum XmlResponseType
    {
        CreateXMLSignature,
        NullOperation,
        InfoboxRead,
        InfoboxUpdate,
        InfoboxDelete,
        InfoboxCreate,
        InfoboxAvailable,
        GetStatus,
        GetProperties,
        Error,
        CardManagement
    }
}
