/*
 * Pairs a display name with a PKCS#11 hash mechanism constant.
 */
using Net.Pkcs11Interop.Common;

namespace ASignClientAvalonia.Classes;

public class HashMechanism
{
    public string Name { get; set; }
 
    public CKM Mechanism { get; set; }
}
