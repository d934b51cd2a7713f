/*
 * Shows a URL as a clickable link and as a QR code, and lets the user print it. OpenActivity
 * stores the URL under INTENT_EXTRA_URL, OnCreate copies it into _url, and OnResume renders the
 * link together with a 250 by 250 bitmap drawn from ZXing's bit matrix. Without the extra, neither
 * is drawn. The print button hands the same URL to the event manager's print flow.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using ZXing;
using ZXing.QrCode;
using ZXing.Common;
using Android.Text;
using Android.Text.Method;
using MiniReader.Helpers;

namespace MiniReader.Activities.Event {

    [Activity (Label = "@string/fres_str_qrCode", LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    public class AQrCode : ActivityBaseClass {

        private const string TAG = "AQrCode";
        private const string INTENT_EXTRA_URL = "INTENT_EXTRA_URL";

        TextView _tv_infoLink;
        ImageView _iv_qrcode;
        Button _bt_print;

        /// <summary>
        /// Stays null when the activity was started without the extra; OnResume then leaves the
        /// link and the image empty.
        /// </summary>
        string _url;


        protected override void OnCreate (Bundle savedInstanceState) {

            MiniReader.Application.Logger.Debug (TAG, "OnCreate", "Begin");
            this.SetTheme (MiniReader.Resource.Style.appTheme);
            base.OnCreate (savedInstanceState);
            this.SetContentView (Resource.Layout.a_qr_code);

            Android.Support.V7.Widget.Toolbar toolbar = this.FindViewById<Android.Support.V7.Widget.Toolbar> (Resource.Id.toolbar);
            this.SetSupportActionBar(toolbar);
            this.SupportActionBar.SetDisplayHomeAsUpEnabled (true);
            this.SupportActionBar.SetDisplayShowHomeEnabled (true);
            this.SetActivityTitle (MiniReader.Application.Event.EventManager.EventRecord.Name);

            _tv_infoLink = FindViewById<TextView> (Resource.Id.tv_infoLink);
            _iv_qrcode = FindViewById<ImageView> (Resource.Id.iv_qrcode);
            _bt_print = FindViewById<Button> (Resource.Id.bt_print);
            _bt_print.Click += _bt_print_Click;

            // Check if Url was passed by intent
            if (this.Intent.HasExtra (INTENT_EXTRA_URL)) {
                _url = this.Intent.GetStringExtra (INTENT_EXTRA_URL);
            }

        }


        /// <summary>
        /// Rendering in OnResume redraws the link and the code each time the screen comes back into
        /// view.
        /// </summary>
        protected override void OnResume () {
            base.OnResume ();

            if (_url == null) {
                return;
            }

            _tv_infoLink.TextFormatted = AndroidHelper.GetFormattedTextLink (_url);
            _tv_infoLink.MovementMethod = LinkMovementMethod.Instance;
            this.ShowQrCode (_url);
        }


        private void ShowQrCode(string url) {

            var qrCodeWriter = new QRCodeWriter ();
            // The matrix is requested at the bitmap's own size, so cell (x, y) is painted as pixel
            // (x, y).
            int width = 250, height = 250;
            BitMatrix bitMatrix = qrCodeWriter.encode (url, BarcodeFormat.QR_CODE, width, height);

            using (var bitmap = Bitmap.CreateBitmap (width, height, Bitmap.Config.Argb8888)) {

                for (int x = 0; x < width; x++) {
                    for (int y = 0; y < height; y++) {
                        // Set cells become black modules and unset cells white background.
                        bitmap.SetPixel (x, y, bitMatrix [x, y] ? Color.Black : Color.White);
                    }
                }

                _iv_qrcode.SetImageBitmap (bitmap);
            }
        }


        public override bool OnOptionsItemSelected (IMenuItem item) {
            switch (item.ItemId) {
                case Android.Resource.Id.Home:
                    // Up in the action bar behaves like the Back button.
                    this.OnBackPressed ();
                    break;
            }

            return base.OnOptionsItemSelected (item);
        }


        public static void OpenActivity (Context context, string url) {
            using (var intent = new Intent ()) {
                intent.SetClass (context, typeof (AQrCode));
                intent.PutExtra (INTENT_EXTRA_URL, url);
                // SetFlags replaces any existing flags with SingleTop only.
                intent.SetFlags (ActivityFlags.SingleTop);

                // A null context is tolerated: the intent is built and disposed, but nothing is
                // started.
                context?.StartActivity (intent);
            }
        }


        private void _bt_print_Click (object sender, EventArgs e) {
            // Prints the same URL that is shown; it is null when the activity was opened without
            // one.
            MiniReader.Application.Event.EventManager.Activities.StartPrintQrCode (this, _url);
        }
    }
}
