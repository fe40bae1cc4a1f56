using System.Windows;
using System.Windows.Controls;
using Microsoft.Windows.Controls.Ribbon;

namespace App.FeedbackServer
{
  /// <summary>
  /// Interaction logic for PulseRibbon.xaml
  /// </summary>
  public partial class PulseRibbon : Ribbon
  {
    public PulseRibbon()
    {
      // Loads the content declared in PulseRibbon.xaml; without this call the ribbon shows none of
      // its markup.
      InitializeComponent();
    }
  }
}
