/*
 * Enumerates identification record kinds, process kinds and binding types. In both eProcess and
 * the obsolete Binding, Acos is 1 and Unknown is 3, and neither enum uses 2.
 */
namespace SolviDor.InternalIdentRecord
{
    public enum IdentRecordType
    {
        RO,
        SELF,
        NOTAR,
        FON
    }

    [Obsolete("Use eProcess")]
    public enum Binding
    {
        Mobile = 0,
        Acos,
        Unknown = 3
    }

    public enum eProcess
    {
        SolviDorQES = 0,
        Acos = 1,
        Unknown = 3,
        EuIdentity = 4,
        WebId = 5,
        Seal = 6,
        TestCaQES = 7,
        ShortLived = 8,
        TestShortLived = 9
    }

    public enum eBindingType
    {
        /// <summary>
        /// Unknown is -1, so MobilePhoneNumber takes 0.
        /// </summary>
        Unknown = -1,
        MobilePhoneNumber,
        CINCSN,
        ExtCardNumber,
        EMail,
        ActivationCode
    }
}
