/*
 * Builds the cardholder list shown by this control from the plug-in's stored options XML. The
 * constructor reads the options configuration item and deserializes every SaltoDBUser element into
 * a SaltoDbUser. Each user becomes a display row with a decoded photo, access text, load time,
 * full name and phone number, and the rows are bound to cardholderListView. Any exception during
 * this work is swallowed, so the list is filled only when every user is processed without error.
 */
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
        /// <summary>
        /// Display row for one user; every value is fixed when the row is built.
        /// </summary>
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
                var configurationItem = VideoOS.Platform.Configuration.Instance.GetOptionsConfiguration(PelviTiaDefinition.UserSettingsGuid, false);
                if (configurationItem != null)
                {

                    var mydoc = XDocument.Parse(configurationItem.OuterXml);
                    List<Cardholder> cardholders = new List<Cardholder>();
                    // Each matching element, at any depth, is turned back into text and
                    // deserialized on its own with the shared serializer, so one element that
                    // fails to deserialize stops the whole loop.
                    foreach (var u in (from x in mydoc.Descendants("SaltoDBUser") select userSerializer.Deserialize(new System.IO.StringReader(x.ToString())) as SaltoDbUser).ToList())
                    {
                        // Decodes the stored photo (PNG, JPEG, ...); a user without a photo is listed without a picture.
                        BitmapSource img = u.Photo == null || u.Photo.Length == 0 ? null : BitmapFrame.Create(new MemoryStream(u.Photo), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

                        // Status is "ACCESS DENIED" only when CurrentKeyStatus equals 0. The date
                        // is the time the control was built, not a time taken from the user
                        // record. A null FirstName or LastName is joined as empty text.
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

                    // Assigned only after all users are processed; an exception earlier leaves
                    // ItemsSource unset and skips the refresh below.
                    cardholderListView.ItemsSource = cardholders;
                }

                VideoOS.Platform.Configuration.Instance.RefreshConfiguration(PelviTiaDefinition.PelviTiaKind);
            }
            catch (Exception)
            {
            }

        }

        private void CardholderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
