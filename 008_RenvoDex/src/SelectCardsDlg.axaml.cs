/*
 * A dialog for choosing a smartcard. The constructor that takes a Smartcard fills the bound Cards
 * list from GetSelectDlgInfo and preselects the first entry, which raises SelectedIndexChanged to
 * store that card and show its contract and holder name. Select passes the chosen slot to the
 * smartcard and closes with true, or closes with false when nothing is selected. Refresh clears
 * the details and reloads the list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using RenvoDex.Cards;
using SolviDor.Logging;

namespace RenvoDex;

public partial class SelectCardsDlg : Window
{
    public ObservableCollection<CardSelectInfo> Cards { get; } = new ObservableCollection<CardSelectInfo>();

    Smartcard smartcard;
    List<CardSelectInfo> cards = new List<CardSelectInfo>();
    public CardSelectInfo? selectedCard = null;

    public SelectCardsDlg() {
        InitializeComponent();
        this.smartcard = new Smartcard();
    }

    public SelectCardsDlg(Smartcard smartcard) {
        InitializeComponent();
        this.smartcard = smartcard;
        smartcard.GetSelectDlgInfo(out cards);
        // Cards is filled before DataContext is set, so the bindings first read the loaded list.
        this.Cards = new ObservableCollection<CardSelectInfo>(cards);
        this.DataContext = this;
        lbCards.SelectedIndex = 0;
    }

    void SelectClickHandler(object sender, RoutedEventArgs e) {
      bool selected = false;
      if(selectedCard != null) {
        smartcard.selectSlot(selectedCard.slot);
        selected = true;
      }
      Close(selected);
    }

    void RefreshClickHandler(object sender, RoutedEventArgs e) {
      btnRefresh.IsEnabled = false;
      lblContract.Content = "";
      pic.IsVisible = false;
      lblIssuedTo.Content = string.Empty;
      // The existing collection is cleared and refilled because Cards can only be assigned in a
      // constructor.
      Cards.Clear();
      smartcard.GetSelectDlgInfo(out cards);
      foreach (CardSelectInfo c in cards) {
          Cards.Add(c);
      }
      lbCards.SelectedIndex = 0;
      btnRefresh.IsEnabled = true;
    }

    void SelectedIndexChanged(object? sender, SelectionChangedEventArgs e) {
        try {
          MetaLogging.Instance().LogDebug("SelectedIndexChanged");
          CardSelectInfo? item = (CardSelectInfo?)this.lbCards.SelectedItem;
          this.selectedCard = item;
          if(selectedCard != null)
          {
            this.lblContract.Content = "Contract: " + item.cinCsn;
            var name = item.commonName;
            // An empty commonName hides both the picture and the issued-to text.
            if(name != "")
            {
              pic.IsVisible = true;
              lblIssuedTo.Content = name;
            }
            else
            {
              pic.IsVisible = false;
              lblIssuedTo.Content = string.Empty;
            }
          }
        } catch {}
    }
}
