/*
 * Shows a fixed page of text under a toolbar that acts as the action bar, with an up arrow that
 * closes the page; any setup failure is only logged, so the page can open empty.
 */
using Android.App;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using CoreDroid;
using System;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace QzDroid.Pages
{
    /// <summary>
    /// Page of text about the QZNEO receiver
    /// </summary>
    [Activity(Label = "@string/PageWhatIsQzNeo_Title", Theme = "@style/AppTheme")]
    public class ContentWhatIsQzNeoActivity : AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            try
            {
                SetContentView(Resource.Layout.activity_what_is_qzneo);

                SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbarWhatIsQzNeo));
                // SupportActionBar is set only by the SetSupportActionBar call just before, so
                // these two lines must keep this order.
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The up arrow arrives as the platform Home item; Finish just closes this page, and
            // every other item goes to the base class.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }
    }
}
