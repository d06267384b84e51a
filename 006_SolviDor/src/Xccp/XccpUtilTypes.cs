/*
 * Enumerates billing codes for annual fees, card fees and order kinds, each with explicit numeric
 * values. eAnnualFee and eCardFee share the codes 0, 2, 3 and 9 under the same names, and only
 * eAnnualFee adds Einmalerlag at 4.
 */
using System.Diagnostics.CodeAnalysis;

namespace SolviDor.Xccp
{
    [SuppressMessage("Design", "CA1069:Enums values should not be duplicated", Justification = "Flickr Alphabet")]
    [SuppressMessage("Design", "CA1027:Mark enums with FlagsAttribute", Justification = "Flickr Alphabet")]
    public enum eAnnualFee
    {
        /// <summary>
        /// The values skip numbers, so casting an int such as 1 to eAnnualFee gives an unnamed
        /// value instead of failing.
        /// </summary>
        Einzelverrechnung = 0,
        Summenverrechnung = 2,
        Verrechnung_durch_die_RA = 3,
        Einmalerlag = 4,
        keine_Verrechnung = 9
    }

    [SuppressMessage("Design", "CA1069:Enums values should not be duplicated", Justification = "Flickr Alphabet")]
    [SuppressMessage("Design", "CA1027:Mark enums with FlagsAttribute", Justification = "Flickr Alphabet")]
    public enum eBillingFlag
    {
        /// <summary>
        /// eBillingFlag starts at 1, so its default value 0 has no named member.
        /// </summary>
        Erst_o_Zusatzbestellung = 1,
        Ersatzbestellung = 2,
        Verlaengerung = 3
    }

    [SuppressMessage("Design", "CA1069:Enums values should not be duplicated", Justification = "Flickr Alphabet")]
    [SuppressMessage("Design", "CA1027:Mark enums with FlagsAttribute", Justification = "Flickr Alphabet")]
    public enum eCardFee
    {
        Einzelverrechnung = 0,
        Summenverrechnung = 2,
        Verrechnung_durch_die_RA = 3,
        keine_Verrechnung = 9
    }
}
