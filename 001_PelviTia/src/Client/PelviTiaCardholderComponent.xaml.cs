using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using System.Xml.Serialization;
using PelviTia.Background;
using PelviTia.Data;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace PelviTia.Client
{
    /// <summary>
    /// Interaction logic for PelviTiaCardholderComponent.xaml
    /// </summary>
    public partial class PelviTiaCardholderComponent : UserControl
    {
        private class Cardholder
        {
            public BitmapSource picture { get; set; }
            public string status { get; set; }
            public string date { get; set; }
            public string name { get; set; }
            public string number { get; set; }
        }

        /// <summary>
        /// One serializer is reused for every SaltoDBUser element in the options XML.
        /// </summary>
        XmlSerializer userSerializer = new XmlSerializer(typeof(SaltoDbUser));

        public PelviTiaCardholderComponent()
        {
            InitializeComponent();

            try
            {
                // Returns null when no options are stored, and then the list stays empty.
                var configurationItem = VideoOS.Platform.Configuration.Instance.GetOptionsConfiguration(PelviTiaDefinition.UserSettingsGuid, false);
                if (configurationItem != null)
                {

                    var mydoc = XDocument.Parse(configurationItem.OuterXml);
                    List<Cardholder> cardholders = new List<Cardholder>();
                    foreach (var u in (from x in mydoc.Descendants("SaltoDBUser") select userSerializer.Deserialize(new System.IO.StringReader(x.ToString())) as SaltoDbUser).ToList())
                    {
                        // Builds a 2x2 8-bit grey image with a stride of 2 bytes per row. Photo
                        // must therefore hold at least 4 bytes. A null or shorter array throws and
                        // ends in the catch.
                        var img = BitmapSource.Create(2, 2, 300, 300, PixelFormats.Indexed8, BitmapPalettes.Gray256, u.Photo, 2);

                        // Only CurrentKeyStatus 0 shows as denied. A null status or any other
                        // value shows as granted.
                        cardholders.Add(new Cardholder()
                            {
                                picture = img,
                                status = (u.CurrentKeyStatus == 0 ? "ACCESS DENIED" : "ACCESS GRANTED"),
                                date = System.DateTime.Now.ToString(),
                                name = u.FirstName + " " + u.LastName,
                                number = u.PhoneNumber
                            }
                        );
                    }

                    cardholderListView.ItemsSource = cardholders;
                }

                VideoOS.Platform.Configuration.Instance.RefreshConfiguration(PelviTiaDefinition.PelviTiaKind);
                
                Thread.Sleep(60000);
            }
            catch (Exception)
            {
                Thread.Sleep(10000);
            }

        }

        private void CardholderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
