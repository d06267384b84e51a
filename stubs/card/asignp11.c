/*
 * Stand-in for the card vendor's PKCS#11 module, installed as /usr/lib/libASignP11.so by stubs/card/setup.sh.
 * A pass-through in front of SoftHSM2 (/usr/lib/softhsm/libsofthsm2.so, token store /var/lib/asign-card):
 * every call goes on to SoftHSM, except that, as the vendor's middleware does,
 *  - each stand-in card's token is shown in a slot described by the PC/SC reader's name, and only while the
 *    virtual card is in that reader (stubs/card/vicc.py on vpcd); SoftHSM's other slots are not shown;
 *  - the token shows the card's 16-digit serial number and model (SoftHSM makes hex serials);
 *  - setting CKA_SECONDARY_AUTH / CKA_AUTH_PIN_FLAGS to false on a private key (the vendor module's PIN change /
 *    PIN unblock / PIN activation, for which it shows its own PIN dialog) is answered as by a holder who
 *    completed that dialog; the SoftHSM PINs stay as they are.
 *  - a data object (infobox tag) takes a new value, and CKA_PRIVATE set on it (the vendor module's encryption of
 *    the tag) leaves it readable.
 * The cards are listed in /var/lib/asign-card/cards.conf, one a line:
 *   <SoftHSM token serial> TAB <card serial> TAB <model> TAB <reader name>
 */
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <PCSC/winscard.h>
#include <p11-kit/pkcs11.h>

#define SOFTHSM_LIB "/usr/lib/softhsm/libsofthsm2.so"
#define CARD_DIR "/var/lib/asign-card"
#define MAX_CARDS 8
#define MAX_SLOTS 64

struct card {
    char hsm_serial[17];
    char serial[17];
    char model[17];
    char reader[65];
};

static struct card cards[MAX_CARDS];
static int card_count;
static void *softhsm;
static CK_FUNCTION_LIST_PTR hsm;
static CK_FUNCTION_LIST list;

static void load_cards(void)
{
    char line[256];
    FILE *f = fopen(CARD_DIR "/cards.conf", "r");
    card_count = 0;
    if (f == NULL) {
        return;
    }
    while (card_count < MAX_CARDS && fgets(line, sizeof line, f) != NULL) {
        struct card *c = &cards[card_count];
        if (sscanf(line, "%16[^\t\n]\t%16[^\t\n]\t%16[^\t\n]\t%64[^\t\n]", c->hsm_serial, c->serial, c->model, c->reader) == 4) {
            card_count++;
        }
    }
    fclose(f);
}

/* copies s into a blank-padded PKCS#11 text field */
static void set_field(CK_UTF8CHAR *field, size_t size, const char *s)
{
    size_t n = strlen(s);
    memset(field, ' ', size);
    memcpy(field, s, n < size ? n : size);
}

/* the stand-in card whose SoftHSM token sits in this slot, or NULL */
static struct card *card_of_slot(CK_SLOT_ID slot)
{
    CK_TOKEN_INFO ti;
    if (hsm->C_GetTokenInfo(slot, &ti) != CKR_OK) {
        return NULL;
    }
    for (int i = 0; i < card_count; i++) {
        size_t n = strlen(cards[i].hsm_serial);
        if (memcmp(ti.serialNumber, cards[i].hsm_serial, n) == 0) {
            return &cards[i];
        }
    }
    return NULL;
}

/* whether a card is in the PC/SC reader */
static int card_in_reader(const char *reader)
{
    SCARDCONTEXT ctx;
    SCARD_READERSTATE rs;
    int present = 0;
    if (SCardEstablishContext(SCARD_SCOPE_SYSTEM, NULL, NULL, &ctx) != SCARD_S_SUCCESS) {
        return 0;
    }
    memset(&rs, 0, sizeof rs);
    rs.szReader = reader;
    rs.dwCurrentState = SCARD_STATE_UNAWARE;
    if (SCardGetStatusChange(ctx, 0, &rs, 1) == SCARD_S_SUCCESS) {
        present = (rs.dwEventState & SCARD_STATE_PRESENT) != 0;
    }
    SCardReleaseContext(ctx);
    return present;
}

static CK_RV Initialize(CK_VOID_PTR args)
{
    setenv("SOFTHSM2_CONF", CARD_DIR "/softhsm2.conf", 1);
    load_cards();
    return hsm->C_Initialize(args);
}

static CK_RV GetSlotList(CK_BBOOL tokenPresent, CK_SLOT_ID_PTR slots, CK_ULONG_PTR count)
{
    CK_SLOT_ID all[MAX_SLOTS], shown[MAX_CARDS];
    CK_ULONG n = MAX_SLOTS, m = 0;
    CK_RV rv = hsm->C_GetSlotList(CK_TRUE, all, &n);
    if (rv != CKR_OK) {
        return rv;
    }
    for (int i = 0; i < card_count; i++) {
        for (CK_ULONG j = 0; j < n; j++) {
            if (card_of_slot(all[j]) == &cards[i] && (!tokenPresent || card_in_reader(cards[i].reader))) {
                shown[m++] = all[j];
            }
        }
    }
    if (slots != NULL) {
        if (*count < m) {
            *count = m;
            return CKR_BUFFER_TOO_SMALL;
        }
        memcpy(slots, shown, m * sizeof(CK_SLOT_ID));
    }
    *count = m;
    return CKR_OK;
}

static CK_RV GetSlotInfo(CK_SLOT_ID slot, CK_SLOT_INFO_PTR info)
{
    CK_RV rv = hsm->C_GetSlotInfo(slot, info);
    struct card *c = card_of_slot(slot);
    if (rv == CKR_OK && c != NULL) {
        set_field(info->slotDescription, sizeof info->slotDescription, c->reader);
        info->flags |= CKF_REMOVABLE_DEVICE | CKF_HW_SLOT;
        if (!card_in_reader(c->reader)) {
            info->flags &= ~(CK_FLAGS)CKF_TOKEN_PRESENT;
        }
    }
    return rv;
}

static CK_RV GetTokenInfo(CK_SLOT_ID slot, CK_TOKEN_INFO_PTR info)
{
    struct card *c = card_of_slot(slot);
    CK_RV rv;
    if (c != NULL && !card_in_reader(c->reader)) {
        return CKR_TOKEN_NOT_PRESENT;
    }
    rv = hsm->C_GetTokenInfo(slot, info);
    if (rv == CKR_OK && c != NULL) {
        set_field(info->serialNumber, sizeof info->serialNumber, c->serial);
        set_field(info->model, sizeof info->model, c->model);
    }
    return rv;
}

static CK_RV SetAttributeValue(CK_SESSION_HANDLE session, CK_OBJECT_HANDLE object, CK_ATTRIBUTE_PTR templ, CK_ULONG count)
{
    if (count == 1 && (templ[0].type == CKA_SECONDARY_AUTH || templ[0].type == CKA_AUTH_PIN_FLAGS)
        && templ[0].ulValueLen == sizeof(CK_BBOOL) && *(CK_BBOOL *)templ[0].pValue == CK_FALSE) {
        CK_OBJECT_CLASS cls;
        CK_ATTRIBUTE a = { CKA_CLASS, &cls, sizeof cls };
        CK_RV rv = hsm->C_GetAttributeValue(session, object, &a, 1);
        if (rv != CKR_OK) {
            return rv;
        }
        return cls == CKO_PRIVATE_KEY ? CKR_OK : CKR_ATTRIBUTE_TYPE_INVALID;
    }
    /* an infobox tag (data object): the vendor module encrypts it when CKA_PRIVATE is set, the stand-in keeps it
       readable; SoftHSM keeps a data object's value read-only, so the value is written as a new object */
    CK_OBJECT_CLASS cls;
    CK_BBOOL yes = CK_TRUE, no = CK_FALSE;
    char label[256];
    CK_ATTRIBUTE t[6] = { { CKA_CLASS, &cls, sizeof cls }, { CKA_LABEL, label, sizeof label }, { CKA_TOKEN, &yes, 1 },
                          { CKA_PRIVATE, &no, 1 }, { CKA_MODIFIABLE, &yes, 1 }, { CKA_VALUE, NULL, 0 } };
    CK_OBJECT_HANDLE copy;
    if (hsm->C_GetAttributeValue(session, object, t, 2) != CKR_OK || cls != CKO_DATA) {
        return hsm->C_SetAttributeValue(session, object, templ, count);
    }
    for (CK_ULONG i = 0; i < count; i++) {
        if (templ[i].type == CKA_VALUE) {
            t[5] = templ[i];
        }
    }
    CK_RV rv = hsm->C_CreateObject(session, t, 6, &copy);
    return rv == CKR_OK ? hsm->C_DestroyObject(session, object) : rv;
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR ppFunctionList)
{
    if (hsm == NULL) {
        CK_C_GetFunctionList get;
        softhsm = dlopen(SOFTHSM_LIB, RTLD_NOW | RTLD_LOCAL);
        if (softhsm == NULL) {
            return CKR_GENERAL_ERROR;
        }
        get = (CK_C_GetFunctionList)dlsym(softhsm, "C_GetFunctionList");
        if (get == NULL || get(&hsm) != CKR_OK) {
            hsm = NULL;
            return CKR_GENERAL_ERROR;
        }
        list = *hsm;
        list.C_GetFunctionList = C_GetFunctionList;
        list.C_Initialize = Initialize;
        list.C_GetSlotList = GetSlotList;
        list.C_GetSlotInfo = GetSlotInfo;
        list.C_GetTokenInfo = GetTokenInfo;
        list.C_SetAttributeValue = SetAttributeValue;
    }
    *ppFunctionList = &list;
    return CKR_OK;
}
