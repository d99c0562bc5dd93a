/*
 * Provides the settings screen and typed access to the app's default shared preferences.
 * SettingActivity places SettingFragment in its frame and gives it an up arrow that closes the
 * screen. The fragment loads the preference layout, keeps the internal-GPS and fused-location
 * boxes from both being checked, and makes the send-interval field take numbers. Settings needs
 * Initialize with a Context before any get or set, and the first read of a key writes the caller's
 * default into storage.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Preference;

namespace QzDroid
{
    [Activity(Label = "Settings",
              ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class SettingFragment : PreferenceFragmentCompat
    {
        public override void OnCreatePreferences(Bundle savedInstanceState, string rootKey)
        {
            AddPreferencesFromResource(Resource.Xml.activity_main_drawer);

            CheckBoxPreference prefUseGps = (CheckBoxPreference)FindPreference("useInternalGps");
            CheckBoxPreference prefUseFusedGps = (CheckBoxPreference)FindPreference("useFusedLocation");

            // Checking one location source unchecks the other; unchecking one leaves the other
            // alone, so both may be off but never both on from this screen.
            prefUseGps.PreferenceChange += (s, e) =>
            {
                if ((bool)e.NewValue)
                {
                    prefUseFusedGps.Checked = false;
                }
            };

            prefUseFusedGps.PreferenceChange += (s, e) =>
            {
                if ((bool)e.NewValue)
                {
                    prefUseGps.Checked = false;
                }
            };

            EditTextPreference prefSendLocationInterval = (EditTextPreference)FindPreference("sendLocationInterval");
            // Each time the edit dialog binds its text field, the keyboard is switched to numbers
            // only; the preference still stores the value as text.
            prefSendLocationInterval.BindEditText += (s, e)=>
            {
                e.P0.InputType = Android.Text.InputTypes.ClassNumber;
            };
        }

       
    }

    [Activity(Label = "@string/settings_app_settings", Theme = "@style/AppTheme.Settings")]
    public class SettingActivity : AppCompatActivity
    {
        /// <summary>
        /// The fragment goes into SettingFrame, then the toolbar from the same layout becomes the
        /// action bar and shows an up arrow.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.SettingsActivity);

            // 画面切り替え
            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.SettingFrame, new SettingFragment()).Commit();

            // ツールバー
            var toolbar = FindViewById<Toolbar>(Resource.Id.SettingsToolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
        }


        /// <summary>
        /// The up arrow arrives as Android.Resource.Id.Home; finishing the activity returns to the
        /// previous screen.
        /// </summary>
        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                this.Finish();  // 設定画面を閉じて前の画面に戻る
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

    }

    public class Settings
    {
        private ISharedPreferences preferences;


        /// <summary>
        /// Every other method uses the preferences field, so this must run first.
        /// </summary>
        public void Initialize(Context context)
        {
            preferences = PreferenceManager.GetDefaultSharedPreferences(context);
        }

        /// <summary>
        /// Checks whether the key exists before reading, because once the default comes back it
        /// looks the same as a stored value. On first use the default is also saved: GetInt("x", 5)
        /// stores 5, and a later GetInt("x", 9) returns 5.
        /// </summary>
        public int GetInt(string name, int value)
        {
            bool containsFlag = preferences.Contains(name); // 設定項目があるかどうかを取得しておく
            int settingValue = preferences.GetInt(name, value);

            if (!containsFlag)
            {
                // プロパティなどに設定された初期値で設定を初期化する
                SetInt(name, value);
            }

            return settingValue;
        }

        /// <summary>
        /// Follows the same first-use rule as GetInt: a missing key returns the given default and
        /// stores it.
        /// </summary>
        public string GetString(string name, string value)
        {
            bool containsFlag = preferences.Contains(name); // 設定項目があるかどうかを取得しておく
            string settingValue = preferences.GetString(name, value);

            if (!containsFlag)
            {
                // プロパティなどに設定された初期値で設定を初期化する
                SetString(name, value);
            }

            return settingValue;
        }

        /// <summary>
        /// Follows the same first-use rule for booleans, so the first default passed for a key is
        /// the one that sticks.
        /// </summary>
        public bool GetBoolean(string name, bool value)
        {
            bool containsFlag = preferences.Contains(name); // 設定項目があるかどうかを取得しておく
            bool settingValue = preferences.GetBoolean(name, value);

            if (!containsFlag)
            {
                // プロパティなどに設定された初期値で設定を初期化する
                SetBoolean(name, value);
            }

            return settingValue;
        }

        /// <summary>
        /// Apply starts an asynchronous write, and Commit then writes synchronously, so the value
        /// is stored when the call returns.
        /// </summary>
        public void SetInt(string name, int value)
        {
            ISharedPreferencesEditor editor = preferences.Edit();
            editor.PutInt(name, value);
            editor.Apply();
            editor.Commit();
        }

        public void SetString(string name, string value)
        {
            ISharedPreferencesEditor editor = preferences.Edit();
            editor.PutString(name, value);
            editor.Apply();
            editor.Commit();
        }

        public void SetBoolean(string name, bool value)
        {
            ISharedPreferencesEditor editor = preferences.Edit();
            editor.PutBoolean(name, value);
            editor.Apply();
            editor.Commit();
        }
    }
}
