using System;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;

namespace Jallavik.Client.GoogleConnector
{
    public partial class WaitForBrowserMsgBox : Form
    {
        private Func<Tuple<string,string>, System.Threading.Tasks.Task<UserCredential>> _initAsync;
        private Tuple<string,string> _clientId;
        public WaitForBrowserMsgBox()
        {
            this.StartPosition = FormStartPosition.CenterParent;

            this.InitializeComponent();
        }

        public WaitForBrowserMsgBox(Func<Tuple<string,string>, System.Threading.Tasks.Task<UserCredential>> initAsync, Tuple<string,string> clientId)
            :this()
        {
            this._initAsync = initAsync;
            this._clientId = clientId;
        }

        /// <summary>
        /// The texts are set here rather than in the designer, so the translations loaded by this
        /// point are shown.
        /// </summary>
        private void WaitForBrowserMsgBox_Shown(object sender, EventArgs e)
        {
            infolabel.Text = Translations.IDS_GOOGLEADDIN_AUTHMSGBOX;
            ID_CANCEL.Text = Translations.ID_CANCEL;

            // Sign-in runs on a pool thread, so the dialog stays responsive while the browser is
            // open. Result blocks only that worker thread until sign-in finishes, and then the
            // dialog closes on its UI thread, with OK, or with Abort when sign-in failed.
            System.Threading.Tasks.Task.Factory.StartNew(
                () =>
                {
                    var result = System.Windows.Forms.DialogResult.OK;
                    try
                    {
                        _ = _initAsync(_clientId).Result;
                    }
                    catch (AggregateException)
                    {
                        result = System.Windows.Forms.DialogResult.Abort;
                    }
                    BeginInvoke(new Action(() =>
                    {
                        DialogResult = result;
                        Close();
                    }));
                });
        }
    }
}
