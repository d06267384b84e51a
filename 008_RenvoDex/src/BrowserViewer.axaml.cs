/*
 * A signing dialog. It shows the reference URLs of a BkuCmdSign and can open the http and https
 * ones in the browser. On Sign it creates one signature per Base64 input with the card's SIG key.
 * The caller reads sigList, signingCertB64 and signed after the window closes; the dialog result
 * is true only when every input was signed.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenvoDex.Cards;
using RenvoDex.Data;
using SolviDor.Logging;

namespace RenvoDex;

/// <summary>
/// Shows what is to be signed (the refUrl) and signs it with the card
/// </summary>
public partial class BrowserViewer : Window
{
    BkuCmdSign cmd;
    Smartcard smartcard;
    public List<string> sigList = new List<string>();
    public string signingCertB64 = "";
    public bool signed = false;

    public BrowserViewer(BkuCmdSign cmd, Smartcard smartcard) {
        InitializeComponent();
        this.cmd = cmd;
        this.smartcard = smartcard;
        Title = Properties.Resources.Signature;
        lblSignatureFor.Text = cmd.KeyId == (int)BKU_KEYID.SIG ? Properties.Resources.QualifiedSignatureFor : Properties.Resources.AdvancedSignatureFor;
        lstRefUrl.ItemsSource = cmd.RefUrl;
        btnShowInBrowser.Content = Properties.Resources.ShowInBrowser;
        btnSign.Content = Properties.Resources.Sign;
    }

    async void ShowInBrowserClickHandler(object? sender, RoutedEventArgs e) {
      try {
        foreach (string url in cmd.RefUrl) {
          Uri uri = new Uri(url);
          // Other schemes are skipped. An exception, such as from an unparsable URL, ends the loop
          // for the remaining ones.
          if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) {
            await Launcher.LaunchUriAsync(uri);
          }
        }
      } catch (Exception ex) {
        MetaLogging.Instance().LogError("Exception opening refUrl", ex);
      }
    }

    void SignClickHandler(object? sender, RoutedEventArgs e) {
      sigList.Clear();
      foreach (string toBeSignedB64 in cmd.ToBeSignedB64) {
        // Any key id other than SIG fails at once. One failed signature discards all earlier ones,
        // so no partial list is returned.
        if (cmd.KeyId != (int)BKU_KEYID.SIG || !smartcard.signSig(toBeSignedB64, out string sigB64)) {
          MetaLogging.Instance().LogError("Signing failed");
          sigList.Clear();
          Close(false);
          return;
        }
        sigList.Add(sigB64);
      }
      smartcard.getCertificate(BKU_KEYID.SIG, out signingCertB64);
      signed = true;
      Close(true);
    }
}
