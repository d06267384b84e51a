/*
 * Enumerations of error codes, key kinds, command codes and chip types. The command values are
 * explicit and skip 1 and 2, and ACOSID takes 10, following CARDOS_53.
 */
using PCSC.Iso7816;

namespace RenvoDex.Data
{
    public enum BKU_ERR
    {
        OK, ERR_INIT_P11, ERR_READ_CERT, ERR_READ_IDLINK, ERR_SIGN_DATA, ERR_BAD_REF_URL, ERR_SEL_SLOT
    }

    public enum BKU_KEYID
    {
        SIG, ENC, AUTH
    }

    public enum BKU_CMD
    {
        START = 0, STOP= 3, REDIRECT=4, RESET_CARD=5, APDU_COMMAND=6, SIGN=7, 
        READ_CERTIFICATE=8, READ_ID_LINK=9, NULL_OPERATION=10, READ_CHIP_ID=11, READ_ALL_CARDS=12,
        SELECT_SLOT=13, DESELECT_SLOT=14, ACTIVATE_PIN=15
    }

    public enum BKU_CHIP_TYPE
    {
        UNSUPPORTED = 0, CARDOS_53 = 9, ACOSID
    }
}
