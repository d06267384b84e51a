using ASignClientAvalonia.Classes;
using ASignClientAvalonia.ViewModels;
using ASignClientAvalonia.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Reflection;

namespace ASignCards.Tests;

// The jobs of the main window against the card stand-in with two cards (bash stubs/card/setup.sh 2).
public class MainWindowTests
{
    // one view model for the process, as the program has; kept alive so that no P11Helper finaliser runs between tests
    private static readonly MainViewModel Vm = new();
    /// <summary>
    /// View models made by a single test are added here, so they stay referenced for the rest of
    /// the process for the same reason as Vm.
    /// </summary>
    private static readonly List<MainViewModel> Kept = new();

    /// <summary>
    /// With refresh false the window shows the card list as the view model already has it. Title
    /// and NoCard use that; all other tests press Refresh to read the cards.
    /// </summary>
    private static MainWindow Open(MainViewModel vm, bool refresh = true)
    {
        var window = new MainWindow(vm);
        window.Show();
        if (refresh)
        {
            Click(window.btnRefresh);
        }
        return window;
    }

    /// <summary>
    /// RaiseEvent runs the button's Click handlers at once, with no pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // the text of the message the window shows; closes it, as the user does, so the handler ends
    private static string? Reported(Window window)
    {
        // The newest owned window is the handler's dialog. If the handler showed no MessageDialog,
        // the result is null and the caller's assert fails.
        var dialog = window.OwnedWindows.LastOrDefault() as MessageDialog;
        dialog?.Close();
        // RunJobs lets the handler continue past the closed dialog now, before the test reads its
        // text or clicks the next button.
        Dispatcher.UIThread.RunJobs();
        return dialog?.txtMessage.Text;
    }

    [AvaloniaFact]
    public void Title_ShowsProgramAndPkcs11Versions()
    {
        var window = Open(Vm, false);
        Assert.StartsWith("a.sign Client Card Management ", window.Title);
        Assert.EndsWith("PKCS#11: " + Vm.p11Version, window.Title);
        // The version must start with two dot-separated numbers, for example "2.40".
        Assert.Matches(@"^\d+\.\d+", Vm.p11Version);
    }

    [AvaloniaFact]
    public void Refresh_ListsBothCardsWithLabelHolderAndType()
    {
        var window = Open(Vm);
        var cards = window.lstCards.Items.Cast<Card>().ToList();
        Assert.Equal(new[] { "Max Mustermann", "Erika Musterfrau" }, cards.Select(c => c.Cardholder));
        Assert.All(cards, c => Assert.Equal("ACOS-ID v4.1", c.CardtypeStr));
        Assert.All(cards, c => Assert.Equal(Card.CARD_TYPE.ACOSID, c.cardType));
    }

    // a token's slot and token information with the given properties
    public class Info<T> : DispatchProxy
    {
        private Dictionary<string, object?> values = new();
        /// <summary>
        /// Property getters arrive as get_Label and so on; Substring(4) strips "get_" to give
        /// "Label". A property missing from the dictionary throws KeyNotFoundException.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => values[method!.Name.Substring(4)];
        public static T With(Dictionary<string, object?> values)
        {
            // DispatchProxy.Create gives a T that routes every call to Invoke. The cast through
            // object reaches the proxy's values field.
            T info = Create<T, Info<T>>();
            ((Info<T>)(object)info!).values = values;
            return info;
        }
    }

    [AvaloniaTheory]
    [InlineData("ATOS 5.3", "e-Card G4", SlotDataEx.TokenType.ECARDG04)]
    [InlineData("Starcos SPK 3.1", "e-Card G2", SlotDataEx.TokenType.ECARDG02)]
    public void CardList_ECardIsKnownByItsTokenLabel(string model, string label, SlotDataEx.TokenType type)
    {
        // The test takes the view model's private p11 field and calls getSlotEx with the two
        // proxies and null for its last two arguments.
        var p11 = typeof(MainViewModel).GetField("p11", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Vm);
        var slotInfo = Info<ISlotInfo>.With(new() { ["SlotId"] = 7UL, ["SlotDescription"] = "Reader 0" });
        // The token label is the same for both rows; only the model decides the type. "ATOS 5.3"
        // gives an e-Card G4 and "Starcos SPK 3.1" a G2, and each has an infobox.
        var tokenInfo = Info<ITokenInfo>.With(new() { ["Label"] = "a.sign premium e-card", ["Model"] = model, ["SerialNumber"] = "1234567890123456" });
        var slot = (SlotDataEx)typeof(P11Helper).GetMethod("getSlotEx", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(p11, new object?[] { slotInfo, tokenInfo, null, null })!;
        Assert.Equal((type, label, true), (slot.tokenType, slot.label, slot.hasInfobox));
    }

    [AvaloniaTheory]
    [InlineData(0, "Mustermann")]
    [InlineData(1, "Musterfrau")]
    public void Certificates_OfTheSelectedCard(int index, string surname)
    {
        Open(Vm);
        Assert.True(Vm.getSigCert(index, out var sig));
        Assert.True(Vm.getEncCert(index, out var enc));
        Assert.Contains(surname, sig!.Subject);
        Assert.Contains("CN=a-sign-Premium-Sig-05", sig.Issuer);
        Assert.Contains(surname, enc!.Subject);
        Assert.Contains("CN=a-sign-Premium-Enc-05", enc.Issuer);
    }

    [AvaloniaTheory]
    [InlineData(0)]
    [InlineData(1)]
    public void TestSignature_VerifiesWithTheSelectedCardsPublicKey(int index)
    {
        var window = Open(Vm);
        // The selection decides which card the test button works on; the later direct calls use
        // Vm.cardIndex.
        window.lstCards.SelectedIndex = index;
        Click(window.btnTestSig);
        Assert.Equal("Test signature: signature created and verified.", Reported(window));
        Assert.True(Vm.signSig("data", CKM.CKM_SHA256, out string sig));
        Assert.False(Vm.verifySig("other data", CKM.CKM_SHA256, CKM.CKM_ECDSA, Convert.FromBase64String(sig)));
        // Switching 0↔1 checks that the signature fails with the other card's public key.
        Vm.cardIndex = 1 - index;
        Assert.False(Vm.verifySig("data", CKM.CKM_SHA256, CKM.CKM_ECDSA, Convert.FromBase64String(sig)));
    }

    [AvaloniaFact]
    public void TestEncryptionKey_VerifiesWithItsPublicKey()
    {
        var window = Open(Vm);
        window.lstCards.SelectedIndex = 1;
        Click(window.btnTestEnc);
        Assert.Equal("Test encryption key: signature created and verified.", Reported(window));
        // The encryption key signs a SHA-256 hash with plain CKM_RSA_PKCS, while the signature key
        // above is checked as ECDSA.
        Assert.True(Vm.signEnc("data", CKM.CKM_SHA256, CKM.CKM_RSA_PKCS, out string sig));
        Assert.False(Vm.verifyEnc("other data", CKM.CKM_SHA256, CKM.CKM_RSA_PKCS, Convert.FromBase64String(sig)));
    }

    [AvaloniaFact]
    public void TestEncryptionKey_HashAndSignMechanismVerifies()
    {
        Open(Vm);
        // Here the card is chosen through cardIndex without a selection in the list.
        Vm.cardIndex = 1;
        // CKM_SHA256_RSA_PKCS hashes on the token, and the same mechanism pair is used to verify.
        Assert.True(Vm.signEnc("data", CKM.CKM_SHA256, CKM.CKM_SHA256_RSA_PKCS, out string sig));
        Assert.True(Vm.verifyEnc("data", CKM.CKM_SHA256, CKM.CKM_SHA256_RSA_PKCS, Convert.FromBase64String(sig)));
        Assert.False(Vm.verifyEnc("other data", CKM.CKM_SHA256, CKM.CKM_SHA256_RSA_PKCS, Convert.FromBase64String(sig)));
    }

    [AvaloniaTheory]
    [InlineData(Card.CARD_APPL.SIG, true)]
    [InlineData(Card.CARD_APPL.ENC, true)]
    [InlineData(Card.CARD_APPL.INFOBOX, false)] // the card has no key SK.CH.INFOBOX
    public void ChangeAndUnblockPin_ReachTheKeyOnTheToken(Card.CARD_APPL appl, bool found)
    {
        Open(Vm);
        // Both calls use card 1; each returns whether the key for the application was found on the
        // token.
        Assert.Equal(found, Vm.changePin(1, appl));
        Assert.Equal(found, Vm.unblockPin(1, appl));
    }

    [AvaloniaFact]
    public void Infobox_ShowsSurnameGivenNameAndDateOfBirth()
    {
        var window = Open(Vm);
        window.lstCards.SelectedIndex = 1;
        Click(window.btnInfobox);
        // The infobox text separates its lines with \r.
        Assert.Contains("Given name: Erika\rSurname: Musterfrau\rDate of birth: 1980-02-02\r", window.txtInfobox.Text);
        // Tag 7F cannot be decrypted.
        window.txtTag.Text = "7F";
        Click(window.btnDecryptTag);
        Assert.Equal("The tag could not be decrypted.", Reported(window));
        // Saving tag 01 encrypted and then decrypting it shows the identity link again as a hex
        // dump, so this test writes to card 1.
        window.txtTag.Text = "01";
        window.chkEncrypt.IsChecked = true;
        Click(window.btnSaveInfobox);
        Assert.Equal("Saved.", Reported(window));
        Click(window.btnDecryptTag);
        Assert.StartsWith("30 81 FE 02 01 01 ", window.txtInfobox.Text); // the identity link, version 1
    }

    [AvaloniaFact]
    public void NoCard_ListIsEmptyAndCardButtonsReportIt()
    {
        // A fresh view model that is never refreshed has no cards, so the list stays empty.
        var vm = new MainViewModel();
        Kept.Add(vm);
        var window = Open(vm, false);
        Assert.Empty(window.lstCards.Items);
        // Every card button reports the same message; the certificate button has its own wording.
        foreach (var button in new[] { window.btnTestSig, window.btnTestEnc, window.btnChangeSigPin, window.btnUnblockEncPin, window.btnInfobox, window.btnDecryptTag, window.btnSaveInfobox })
        {
            Click(button);
            Assert.Equal("No card selected or no card inserted.", Reported(window));
        }
        Click(window.btnShowSigCert);
        Assert.Equal("No card selected or no certificate on the card.", Reported(window));
    }
}
