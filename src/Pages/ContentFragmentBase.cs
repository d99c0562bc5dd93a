/*
 * Base fragment for content pages: the lifecycle overrides only call the base class, OnShow and
 * OnHide are empty hooks for subclasses, and the two properties read the GPS manager and location
 * info from MainActivity.Instance on every access instead of caching them.
 */
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using QzDroid.Sensors;

namespace QzDroid.Pages
{
    public class ContentFragmentBase : Fragment
    {
        public override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View? OnCreateView(LayoutInflater? inflater, ViewGroup? container, Bundle? savedInstanceState)
        {
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        public virtual void OnShow()
        {
        }

        public virtual void OnHide()
        {
        }

        protected GpsLocationManager GpsLocation
        {
            get
            {
                return MainActivity.Instance.GpsLocation;
            }
        }

        protected QzNeoLocationInfo QzNeoLocation
        {
            get
            {
                return MainActivity.Instance.QzNeoLocation.LocationInfo;
            }
        }
    }
}
