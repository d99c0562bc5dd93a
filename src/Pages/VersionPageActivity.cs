/*
 * Shows the app name and a version line under a toolbar whose up arrow closes the page. The
 * version line fills the PageVersion_Format resource with the version name as argument 0 and the
 * build as argument 1. Any setup failure is only logged.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using CoreDroid;
using System;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace QzDroid.Pages
{
    /// <summary>
    /// Shows the app name, its version name and build
    /// </summary>
    [Activity(Label = "@string/PageVersion_Title", Theme = "@style/AppTheme")]
    public class VersionPageActivity : AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            try
            {
                SetContentView(Resource.Layout.activity_version);

                SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbarVersion));
                // SupportActionBar is set only by the SetSupportActionBar call just before, so
                // this order is needed.
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                FindViewById<TextView>(Resource.Id.textVersionAppName).Text = GetString(Resource.String.AppName);
                FindViewById<TextView>(Resource.Id.textVersion).Text =
                    string.Format(GetString(Resource.String.PageVersion_Format), Tools.GetVersionName(this), Tools.GetBuildVersion(this));
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Only the up arrow is handled here; every other item goes to the base class.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }
    }
}
