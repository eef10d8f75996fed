using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Downloads the feed off the UI thread, then replaces the configs it gave before with
        /// the ones it gives now. A failed download or a body with no config keeps the old ones.
        /// </summary>
        private void SyncSubscription(SubscriptionItem sub)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string body = null, userInfo = null, error = null;
                try
                {
                    // .NET Framework leaves TLS 1.2 off unless asked, and most feeds need it.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sub.Url);
                    request.Timeout = 20000;
                    request.UserAgent = "GarraLio/3.0.4";
                    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        userInfo = response.Headers["Subscription-Userinfo"];
                        body = reader.ReadToEnd();
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (error != null)
                    {
                        MessageBox.Show($"Could not update '{sub.Name}': {error}", "GarraLio");
                        return;
                    }
                    ParseSubscriptionUserInfo(sub, userInfo);
                    List<VpnConfig> fresh = ConfigParser.ParseAll(body, sub.Id, sub.Name);
                    if (fresh.Count == 0)
                    {
                        SaveSubs();
                        RefreshSubsList();
                        MessageBox.Show($"'{sub.Name}' returned no readable configs, so the previous ones are kept.", "GarraLio");
                        return;
                    }

                    bool activeWent = _activeConfig != null && _activeConfig.SubscriptionId == sub.Id;
                    _configs.RemoveAll(c => c.SubscriptionId == sub.Id);
                    _configs.AddRange(fresh);
                    sub.ConfigCount = fresh.Count;
                    sub.LastUpdated = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                    // As when it is deleted, an active config that went hands over to the first.
                    if (activeWent) SetActiveConfig(_configs[0]);
                    SaveConfigs();
                    SaveSubs();
                    RefreshSubsList();
                    RefreshConfigsList();
                    AutoPingConfigs(fresh);
                }));
            });
        }
    }
}
