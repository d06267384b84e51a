/*
 * Main window code-behind. Each button handler takes the selected row of lstCards, asks the
 * MainViewModel to do the card work (showing or exporting certificates, test signatures, changing
 * or unblocking PINs, the infobox) and reports the outcome in a modal MessageDialog. The view
 * model is shared through DataContext and the model field. Operations either use SelectedIndex
 * directly or run after SelectCard has copied it into model.cardIndex. Failures are reported as
 * messages, not thrown.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ASignClientAvalonia.Classes;
using ASignClientAvalonia.ViewModels;
using Net.Pkcs11Interop.Common;

namespace ASignClientAvalonia.Views;

public partial class MainWindow : Window
{
    private const string TestData = "a.sign Client test";
    private MainViewModel model;

    /// <summary>
    /// Leaves model null, so the handlers work only on a window built with the MainViewModel
    /// constructor.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        this.model = null!;
    }

    public MainWindow(MainViewModel model)
    {
        InitializeComponent();
        this.model = model;
        this.DataContext = model;
    }

    public void RefreshHandler(object sender, RoutedEventArgs args)
    {
        model.refresh();
    }

    public async void SettingsHandler(object sender, RoutedEventArgs args)
    {
        await new SettingsDialog(model.p11Version).ShowDialog(this);
    }

    private async Task Show(string title, string text)
    {
        await new MessageDialog(title, text).ShowDialog(this);
    }

    /// <summary>
    /// Copies the list selection into model.cardIndex, then asks the model for the active card. If
    /// none is found, it shows a message and returns false, so callers stop before any card
    /// operation.
    /// </summary>
    private async Task<bool> SelectCard(string title)
    {
        model.cardIndex = lstCards.SelectedIndex;
        if (model.getActiveCard() == null)
        {
            await Show(title, "No card selected or no card inserted.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// sig picks the signature or the encryption certificate. cert is read only when the getter
    /// reported success, and ToString(true) gives the verbose multi-line dump.
    /// </summary>
    private async void ShowCert(string title, bool sig)
    {
        X509Certificate2? cert;
        bool ok = sig ? model.getSigCert(lstCards.SelectedIndex, out cert) : model.getEncCert(lstCards.SelectedIndex, out cert);
        await Show(title, ok ? cert!.ToString(true) : "No card selected or no certificate on the card.");
    }

    /// <summary>
    /// Exports the certificate in DER form (X509ContentType.Cert) to the path the user chooses,
    /// after first checking that the selected card has one.
    /// </summary>
    private async void ExportCert(string title, bool sig, string fileName)
    {
        X509Certificate2? cert;
        bool ok = sig ? model.getSigCert(lstCards.SelectedIndex, out cert) : model.getEncCert(lstCards.SelectedIndex, out cert);
        if (!ok)
        {
            await Show(title, "No card selected or no certificate on the card.");
            return;
        }
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = fileName,
            FileTypeChoices = new[] { new FilePickerFileType("Certificate") { Patterns = new[] { "*.cer" } } }
        });
        // A cancelled picker gives null, so nothing is written or shown.
        if (file != null)
        {
            File.WriteAllBytes(file.Path.LocalPath, cert!.Export(X509ContentType.Cert));
            await Show(title, "Saved as " + file.Path.LocalPath);
        }
    }

    public void ShowSigCertHandler(object sender, RoutedEventArgs args) => ShowCert("Signature certificate", true);

    public void ShowEncCertHandler(object sender, RoutedEventArgs args) => ShowCert("Encryption certificate", false);

    public void ExportSigCertHandler(object sender, RoutedEventArgs args) => ExportCert("Export signature certificate", true, "sig.cer");

    public void ExportEncCertHandler(object sender, RoutedEventArgs args) => ExportCert("Export encryption certificate", false, "enc.cer");

    public async void TestSigHandler(object sender, RoutedEventArgs args)
    {
        if (!await SelectCard("Test signature")) return;
        // Because of the &&, verification runs only if signing succeeded. The Base64 signature
        // from signSig is decoded back to bytes for verifySig, which checks it as ECDSA over
        // SHA-256.
        bool ok = model.signSig(TestData, CKM.CKM_SHA256, out string sigB64)
                  && model.verifySig(TestData, CKM.CKM_SHA256, CKM.CKM_ECDSA, Convert.FromBase64String(sigB64));
        await Show("Test signature", ok ? "Test signature: signature created and verified." : "Test signature: failed.");
    }

    public async void TestEncHandler(object sender, RoutedEventArgs args)
    {
        if (!await SelectCard("Test encryption key")) return;
        // The first mechanism in model.SignMech is used for both signing and verifying with the
        // encryption key. First throws if that list is empty.
        CKM signMech = model.SignMech.First().Mechanism;
        bool ok = model.signEnc(TestData, CKM.CKM_SHA256, signMech, out string sigB64)
                  && model.verifyEnc(TestData, CKM.CKM_SHA256, signMech, Convert.FromBase64String(sigB64));
        await Show("Test encryption key", ok ? "Test encryption key: signature created and verified." : "Test encryption key: failed.");
    }

    /// <summary>
    /// unblock chooses unblockPin over changePin, and appl picks the SIG or ENC application of the
    /// selected card.
    /// </summary>
    private async void PinCommand(string title, bool unblock, Card.CARD_APPL appl)
    {
        if (!await SelectCard(title)) return;
        bool ok = unblock ? model.unblockPin(lstCards.SelectedIndex, appl) : model.changePin(lstCards.SelectedIndex, appl);
        await Show(title, title + (ok ? ": done." : ": failed."));
    }

    public void ChangeSigPinHandler(object sender, RoutedEventArgs args) => PinCommand("Change PIN (SIG)", false, Card.CARD_APPL.SIG);

    public void ChangeEncPinHandler(object sender, RoutedEventArgs args) => PinCommand("Change PIN (ENC)", false, Card.CARD_APPL.ENC);

    public void UnblockSigPinHandler(object sender, RoutedEventArgs args) => PinCommand("Unblock PIN (SIG)", true, Card.CARD_APPL.SIG);

    public void UnblockEncPinHandler(object sender, RoutedEventArgs args) => PinCommand("Unblock PIN (ENC)", true, Card.CARD_APPL.ENC);

    public async void InfoboxHandler(object sender, RoutedEventArgs args)
    {
        if (!await SelectCard("Infobox")) return;
        txtInfobox.Text = "";
        // The text shown is the content of the tag found for the label PERSONENBINDUNG. The box is
        // cleared first, so a failed read leaves it empty instead of showing the previous card's
        // data.
        if (!model.getInfobox(out InfoboxParser parser) || !parser.GetContentText(parser.LabelToTag("PERSONENBINDUNG").ToString(), out string text))
        {
            await Show("Infobox", "The infobox could not be read.");
            return;
        }
        txtInfobox.Text = text;
    }

    public async void DecryptTagHandler(object sender, RoutedEventArgs args)
    {
        if (!await SelectCard("Decrypt tag")) return;
        // An empty tag box is passed as an empty string, not null.
        if (!model.decryptInfoboxTag(txtTag.Text ?? "", out byte[] data) || data == null)
        {
            await Show("Decrypt tag", "The tag could not be decrypted.");
            return;
        }
        // Shows whatever text GetBinaryText produced from the decrypted bytes.
        new InfoboxParser().GetBinaryText(data, out string text);
        txtInfobox.Text = text;
    }

    public async void SaveInfoboxHandler(object sender, RoutedEventArgs args)
    {
        if (!await SelectCard("Save infobox")) return;
        // Only a true IsChecked counts as encrypt; unchecked or undetermined both save
        // unencrypted.
        bool ok = model.saveInfobox(txtTag.Text ?? "", chkEncrypt.IsChecked == true);
        await Show("Save infobox", ok ? "Saved." : "The infobox could not be saved.");
    }
}
