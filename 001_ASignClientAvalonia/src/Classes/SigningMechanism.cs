/*
 * Pairs a display name with a PKCS#11 mechanism type; instances are created empty and filled
 * through the setters.
 */
using Net.Pkcs11Interop.Common;

namespace ASignClientAvalonia.Classes
{
    public
    class SigningMechanism
    {
        public string Name { get; set; }
        public CKM Mechanism { get; set; }
#pragma warning disable CS8618 // Non-nullable field 'Name' must contain a value when exiting constructor. Consider declaring as nullable.
        public SigningMechanism() { }
#pragma warning restore CS8618 // Non-nullable field 'Name' must contain a value when exiting constructor. Consider declaring as nullable.
    }
}
