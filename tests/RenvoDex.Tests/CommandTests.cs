/*
 * Tests command parsing through BkuCmdConverter and the card commands against the cards Smartcard
 * finds. Parse passes one command object through Batch from TestApp, deserializes the result as
 * BkuCmd with the converter and returns its first command, so each test handles a single command.
 * Card tests call Init, select slots, and compare certificates with those read by a second
 * Smartcard that selected the same slot itself.
 */
using Newtonsoft.Json;
using RenvoDex.Cards;
using RenvoDex.Data;
using static RenvoDex.Tests.TestApp;

namespace RenvoDex.Tests;

// The converter, the card selection and the error path of each command.
public class CommandTests
{
    static BaseCmd Parse(string json) => JsonConvert.DeserializeObject<BkuCmd>(Batch(json), new JsonSerializerSettings { Converters = { new BkuCmdConverter() } })!.Commands[0];

    /// <summary>
    /// The numeric type field alone picks the class, one for each type from 3 to 15.
    /// </summary>
    [Theory]
    [InlineData(3, typeof(BkuCmdStop))]
    [InlineData(4, typeof(BkuCmdRedirect))]
    [InlineData(5, typeof(BkuCmdResetCard))]
    [InlineData(6, typeof(BkuCmdApdu))]
    [InlineData(7, typeof(BkuCmdSign))]
    [InlineData(8, typeof(BkuCmdReadCertificate))]
    [InlineData(9, typeof(BkuCmdReadIdLink))]
    [InlineData(10, typeof(BkuCmdNop))]
    [InlineData(11, typeof(BkuCmdReadChipId))]
    [InlineData(12, typeof(BkuCmdReadAllCards))]
    [InlineData(13, typeof(BkuCmdSelectSlot))]
    [InlineData(14, typeof(BkuCmdDeselectSlot))]
    [InlineData(15, typeof(BkuCmdActivatePin))]
    public void Converter_gives_each_type_its_command(int type, Type command)
    {
        Assert.IsType(command, Parse($"{{\"type\":{type},\"id\":7}}"));
    }

    [Fact]
    public void Converter_fills_the_members_and_refuses_unknown_types()
    {
        var sign = (BkuCmdSign)Parse("{\"type\":7,\"keyId\":1,\"format\":\"pkcs7\",\"refUrl\":[\"https://a.certvendor.example\"]}");
        Assert.Equal((1, "pkcs7", "https://a.certvendor.example"), (sign.KeyId, sign.Format, sign.RefUrl[0]));
        Assert.Equal("https://x.example", Parse("{\"type\":4,\"redirectUrl\":\"https://x.example\"}").redirectUrl);
        // A type with no mapping, such as 99, throws JsonSerializationException.
        Assert.Throws<JsonSerializationException>(() => Parse("{\"type\":99}"));
    }

    [Fact]
    public void A_card_picked_from_the_selection_list_gives_its_own_certificates()
    {
        var sc = new Smartcard();
        sc.Init();
        sc.GetSelectDlgInfo(out var cards);
        var picked = new Smartcard();
        // The slot from the selection list, selected on sc, must give the same certificates as a
        // Smartcard that selected that slot itself.
        Assert.True(sc.selectSlot(cards[0].slot) && picked.selectSlot(cards[0].slot));
        foreach (var keyId in new[] { BKU_KEYID.SIG, BKU_KEYID.ENC })
        {
            Assert.True(picked.getCertificate(keyId, out string own));
            Assert.True(sc.getCertificate(keyId, out string listed));
            Assert.Equal(own, listed);
        }
    }

    [Fact]
    public void Selecting_another_card_gives_that_cards_certificates()
    {
        var sc = new Smartcard();
        sc.Init();
        var slots = sc.ReadAllCards();
        Assert.True(slots.Count >= 2, "needs two cards: stubs/card/setup.sh 2");
        foreach (var keyId in new[] { BKU_KEYID.SIG, BKU_KEYID.ENC })
        {
            // sc reads from slot 0 first and then switches to slot 1; its second read must equal
            // other's, so nothing of slot 0 may carry over after selectSlot.
            Assert.True(sc.selectSlot(slots[0].slotId) && sc.getCertificate(keyId, out _));
            var other = new Smartcard();
            Assert.True(sc.selectSlot(slots[1].slotId) && other.selectSlot(slots[1].slotId));
            Assert.True(other.getCertificate(keyId, out string own));
            Assert.True(sc.getCertificate(keyId, out string selected));
            Assert.Equal(own, selected);
        }
    }

    [Fact]
    public void A_five_byte_command_apdu_has_its_last_byte_as_Le()
    {
        // 00B0000010 is CLA 00, INS B0, P1 P2 0000 and one more byte, 10 hex, read as Le = 16 with
        // no data, so Lc is 0 and the hex comes back unchanged.
        ApduCmd cmd = ApduCmd.fromHexString("00B0000010");
        Assert.Equal((16, 0, "00B0000010"), (cmd.leInt(), cmd.lcInt(), cmd.ToString()));
    }

    [Theory]
    [InlineData(false, "{\"type\":13,\"slotId\":-1}", "Error selecting slot")]
    [InlineData(false, "{\"type\":5}", "Error resetting card")]
    [InlineData(false, "{\"type\":6,\"apdus\":[{\"apdu\":\"00A4000C023F00\"}]}", "Error running APDU")]
    [InlineData(true, "{\"type\":6,\"apdus\":[{\"apdu\":\"00A4000C020001\",\"expectedSW\":\"9000\"}]}", "Error running APDU")]
    [InlineData(true, "{\"type\":6,\"apdus\":[{\"apdu\":\"zz\"}]}", "Error running APDU")]
    [InlineData(false, "{\"type\":8,\"keyId\":0}", "Error reading certificate")]
    [InlineData(false, "{\"type\":9}", "Error reading id link")]
    [InlineData(false, "{\"type\":11}", "Error reading chip id")]
    [InlineData(false, "{\"type\":15}", "Activate PIN failed")]
    public async Task A_command_that_fails_on_the_card_answers_statusCode_6(bool cardSelected, string json, string error)
    {
        // Without a selected card each command fails; with a card, an APDU expecting status 9000
        // that it does not get, or hex that does not parse, fails too. Each returns false with
        // statusCode 6 and the command's own message.
        var sc = new Smartcard();
        sc.Init();
        if (cardSelected)
            Assert.True(sc.selectSlot(FirstSlot()));
        var resp = new BkuResp();
        Assert.False(await Parse(json).run(sc, resp, null!));
        Assert.Equal((6, error), (resp.statusCode, resp.errorMsg));
    }
}
