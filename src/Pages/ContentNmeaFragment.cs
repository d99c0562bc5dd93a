/*
 * Keeps the last MaxLines NMEA sentences, newest first, and shows them in one text view. The
 * handler is added when the view is created and removed when it is destroyed, through two virtual
 * methods a subclass overrides to choose another NMEA source. Both calls pass an equal delegate,
 * which is what lets the removal match.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using CoreDroid;
using System;
using System.Collections.Generic;

namespace QzDroid.Pages
{
    /// <summary>
    /// Shows the newest NMEA sentences from the QZNEO, the newest on top
    /// </summary>
    public class ContentNmeaFragment : ContentFragmentBase
    {
        private const int MaxLines = 100;

        /// <summary>
        /// Touched only on the UI thread, so it needs no lock.
        /// </summary>
        private readonly LinkedList<string> lines = new LinkedList<string>();
        private TextView textNmea;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            try
            {
                return inflater.Inflate(Resource.Layout.content_nmea, null);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
                return null;
            }
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            try
            {
                base.OnViewCreated(view, savedInstanceState);
                textNmea = view.FindViewById<TextView>(Resource.Id.textNmea);
                AddNmeaHandler(Nmea_Received);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        public override void OnDestroyView()
        {
            try
            {
                // Unsubscribing here stops the source from calling a fragment whose view is gone.
                RemoveNmeaHandler(Nmea_Received);
                base.OnDestroyView();
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        /// <summary>
        /// Subscribes to the NMEA source of the page
        /// </summary>
        protected virtual void AddNmeaHandler(EventHandler<string> handler)
        {
            MainActivity.Instance.QzNeoLocation.NmeaReceived += handler;
        }

        protected virtual void RemoveNmeaHandler(EventHandler<string> handler)
        {
            MainActivity.Instance.QzNeoLocation.NmeaReceived -= handler;
        }

        private void Nmea_Received(object sender, string nmea)
        {
            // The source may raise from any thread; with no activity the sentence is dropped.
            Activity?.RunOnUiThread(() =>
            {
                try
                {
                    // Line endings are cut so each sentence is one row.
                    lines.AddFirst(nmea.TrimEnd('\r', '\n'));
                    // Past 100 lines the oldest fall off the end.
                    while (lines.Count > MaxLines)
                    {
                        lines.RemoveLast();
                    }
                    // The whole text is rebuilt for every sentence.
                    textNmea.Text = string.Join("\n", lines);
                }
                catch (Exception ex)
                {
                    Log.Message(ex);
                }
            });
        }
    }
}
