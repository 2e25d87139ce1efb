/*
 * A Xamarin.Forms page that lets a user send a text message to one of a station's contacts. The
 * constructor stores the station and runs LoadScreen. LoadScreen applies the station's colours,
 * fetches contact names and addresses from a web endpoint into nameToEmail and the picker, and
 * prefills the name and email fields from the first stored user. Button_Clicked validates the
 * three fields, looks up the picked name in nameToEmail, and sends everything as query parameters
 * in a GET request. On an OK status it replaces the stored user with the entered name and email.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalleLia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Message : ContentPage
    {
        /// <summary>
        /// Maps each name shown in cmbEmailTo to its destination address. LoadScreen fills it and
        /// Button_Clicked reads it.
        /// </summary>
        private Dictionary<string, string> nameToEmail;
        private Station _station;

        public Message (Station Station)
        {
            InitializeComponent ();
            _station = Station;

            // LoadScreen is async void and is not awaited. Its colour setup and its synchronous
            // HTTP fetch run inside the constructor. The rest runs after its database await
            // completes.
            LoadScreen();
            
        }

        private async void LoadScreen()
        {

            List<string> EmailList = new List<string>();
            var col = new ColorTypeConverter();
            Color backgroundcol = Color.White;
            Color textcol = Color.Black;
            // Each colour string is parsed in its own try. If a value cannot be parsed, that group
            // keeps its earlier colours and nothing is shown. The NavigationPage cast runs after
            // the controls are coloured, so a failing cast skips only the bar.
            if (!string.IsNullOrEmpty(_station.BackgroundColor))
            {
                try
                {
                    backgroundcol = (Color)col.ConvertFromInvariantString(_station.BackgroundColor);
                    btnSend.BackgroundColor = backgroundcol;
                    txtEmail.BackgroundColor = backgroundcol;
                    txtMessage.BackgroundColor = backgroundcol;
                    txtName.BackgroundColor = backgroundcol;
                    cmbEmailTo.BackgroundColor = backgroundcol;
                    ((NavigationPage)Application.Current.MainPage).BarBackgroundColor = backgroundcol;
                }
                catch
                {
                }
            }

            if (!string.IsNullOrEmpty(_station.TextColor))
            {
                try
                {
                    textcol = (Color)col.ConvertFromInvariantString(_station.TextColor);
                    btnSend.TextColor = textcol;
                    txtEmail.PlaceholderColor = textcol;
                    txtMessage.PlaceholderColor = textcol;
                    txtName.PlaceholderColor = textcol;
                    txtEmail.TextColor = textcol;
                    txtMessage.TextColor = textcol;
                    txtName.TextColor = textcol;
                    cmbEmailTo.TextColor = textcol;
                    ((NavigationPage)Application.Current.MainPage).BarTextColor = textcol;
                }
                catch
                {
                }
            }

            if (!string.IsNullOrEmpty(_station.MainBackgroundColor))
            {
                try
                {
                    backgroundcol = (Color)col.ConvertFromInvariantString(_station.MainBackgroundColor);
                    MessageContentPage.BackgroundColor = backgroundcol;
                }
                catch
                {
                }
            }

            if (!string.IsNullOrEmpty(_station.MainTextColor))
            {
                try
                {
                    textcol = (Color)col.ConvertFromInvariantString(_station.MainTextColor);
                    labSending.TextColor = textcol;
                }
                catch
                {
                }
            }

            nameToEmail = new Dictionary<string, string>();
            string URL = "https://stations.example/api/GetEmails.php";

            try
            {
                var client = new RestClient(new Uri(URL));

                var request = new RestRequest();
                request.AddParameter("accesstoken", _station.accessToken);
                // Sends the current local time in DateTime.ToBinary form, a value that differs on
                // each call.
                request.AddParameter("refreshtime", DateTime.Now.ToBinary());

                // client.Get blocks until the response arrives. A non-OK status skips the list. A
                // thrown exception from the network, the JSON or the loop is swallowed, and any
                // entries already added are kept.
                var response = client.Get(request);

                //response
                if (response != null && response.StatusCode == HttpStatusCode.OK)
                {
                    var str = response.Content;
                    var searchRetList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StationEmail>>(str);

                    foreach (StationEmail stat in searchRetList)
                    {
                        // Duplicate names keep their first address. For example, two entries named
                        // "News" with different emails give one picker item mapped to the first
                        // email. This check also stops Dictionary.Add from throwing on a repeated
                        // key.
                        if (!EmailList.Contains(stat.Name))
                        {
                            nameToEmail.Add(stat.Name, stat.Email);
                            EmailList.Add(stat.Name);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            // If nothing was loaded, a single "Studio" entry pointing at the station's own Email
            // is used, so the picker always has a choice.
            if (nameToEmail.Count == 0)
            {
                nameToEmail.Add("Studio", _station.Email);
                EmailList.Add("Studio");
                
            }
            cmbEmailTo.Title="Who to Message?";

            try
            {
                // Only the first stored user is read. Button_Clicked deletes all users before
                // saving one.
                List<User> existingUser = await App.Database.GetUserAsync();
                if (existingUser != null  && existingUser.Count > 0)
                {
                    User UserData = existingUser.FirstOrDefault();
                    if (UserData != null)
                    {
                        if (!string.IsNullOrEmpty(UserData.Name))
                        {
                            txtName.Text = UserData.Name;
                        }
                        if (!string.IsNullOrEmpty(UserData.Email))
                        {
                            txtEmail.Text = UserData.Email;
                        }
                    }

                }
            }
            catch (Exception)
            {

            }

            // ItemsSource is set only after the user lookup finishes or fails, so the picker has
            // no items until then.
            cmbEmailTo.ItemsSource = EmailList;
        }

        public bool IsValidEmail(string emailaddress)
        {
            try
            {
                MailAddress m = new MailAddress(emailaddress);
                string[] hostparts = m.Host.Split('.');

                if (hostparts.Count() == 1)
                    return false;
                else
                    return hostparts.Last().Length >= 2;
            }
            catch (Exception) { }
            return false;
        }

        private async void Button_Clicked(object sender, EventArgs e)
        {
            
            // The checks run in order: email, then name, then message. The first failing field is
            // painted red with white text and the method returns, so one tap flags at most one
            // field.
            if (string.IsNullOrEmpty(txtEmail.Text) || !IsValidEmail(txtEmail.Text))

            {
                txtEmail.BackgroundColor = Color.Red;
                txtEmail.TextColor = Color.White;
                return;
            }

            if (string.IsNullOrEmpty(txtName.Text))
            {
                txtName.BackgroundColor = Color.Red;
                txtName.TextColor = Color.White;
                return;
            }

            if (string.IsNullOrEmpty(txtMessage.Text))
            {
                txtMessage.BackgroundColor = Color.Red;
                txtMessage.TextColor = Color.White;
                return;
            }

            string destemail = string.Empty;

            try
            {
                // SelectedIndex is -1 when nothing is picked, so Items throws and the catch falls
                // back to the station Email. A name missing from nameToEmail falls back the same
                // way.
                string selectedname = cmbEmailTo.Items[cmbEmailTo.SelectedIndex];
                 destemail = nameToEmail[selectedname];

            }
            catch (Exception)
            {
                destemail = _station.Email;
            }

            // The sender's email travels as phone and the sender's name as smscenter. Text fields
            // and the destination are escaped with EscapeDataString.
            string URL = "https://stations.example/api/AddCommunityText.php" +
                "?phone=" + Uri.EscapeDataString(txtEmail.Text) +
                "&smscenter=" + Uri.EscapeDataString(txtName.Text) +
                "&text=" + Uri.EscapeDataString(txtMessage.Text) +
                "&station=" + _station.accessToken +
                "&destination=" + Uri.EscapeDataString(destemail ?? string.Empty);

            // Without Internet access, only the alert is shown and the typed message stays in
            // place.
            if (Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
            {
                try
                {
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(URL);
                    // GetResponse blocks the UI thread. HttpWebRequest throws a WebException for
                    // error statuses, which lands in the catch with the same error alert.
                    HttpWebResponse myHttpWebResponse = (HttpWebResponse)webRequest.GetResponse();

                    if (myHttpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        await DisplayAlert("Message", "Your Message Has Been Sent", "OK");
                    }
                    else
                    {
                        await DisplayAlert("Message", "Error Sending Message", "OK");
                        myHttpWebResponse.Close();
                        return;
                    }

                    myHttpWebResponse.Close();
                    // After a successful send, stored users are cleared and replaced by one record
                    // with id 0 holding the entered name and email. LoadScreen reads this record
                    // to prefill the fields next time.
                    await App.Database.DeleteAllUserAsync();
                    User newuser = new User();
                    newuser.id = 0;
                    newuser.Name = txtName.Text;
                    newuser.Email = txtEmail.Text;
                    await App.Database.SaveUserAsync(newuser);


                }
                catch (Exception)
                {
                    await DisplayAlert("Message", "Error Sending Message", "OK");
                    return;
                }
                // The message box is cleared only on success. Error paths return earlier and keep
                // the text for a retry.
                txtMessage.Text = "";
            }
            else
            {
                await DisplayAlert("No Connection", "Lost Connection, please check internet and try again", "Ok");
            }
        }

    }
}
