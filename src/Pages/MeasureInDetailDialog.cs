/*
 * Averages position fixes from the shared QzNeoLocation NMEA event while a dialog is open, and
 * writes every received sentence to a timestamped file under NmeaTemp. Show must be called first:
 * it opens the writer, builds the dialog and then subscribes. Both buttons call Stop, which
 * unsubscribes and closes the file, but only OK raises OkClosed. After that, callers read
 * ResultLocation and ResultFileName. DeleteTempFiles clears the temp folder of those recordings.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using CoreDroid;
using QzDroid.LocationList;
using QzDroid.MessageParser;
using System;
using System.IO;
using System.Text;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace QzDroid.Pages
{
    /// <summary>
    /// Measures a position by averaging the QZNEO fixes received while the dialog is shown, and records their NMEA
    /// </summary>
    public class MeasureInDetailDialog
    {
        /// <summary>
        /// Folder of the kept NMEA files
        /// </summary>
        public static string NmeaDir
        {
            // The folder is created on every read, so callers can write into the returned path at
            // once.
            get
            {
                var dir = Path.Combine(MainActivity.BaseDirectory, "Nmea");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Unlike NmeaDir, this does not create the folder; Show creates it, and DeleteTempFiles
        /// checks first that it exists.
        /// </summary>
        private static string NmeaTempDir => Path.Combine(MainActivity.BaseDirectory, "NmeaTemp");

        public event EventHandler OkClosed;

        /// <summary>
        /// Average of the fixes; Quality is the negative count of the fixes
        /// </summary>
        public LocationListManager.ItemInfoDetail ResultLocation { get; private set; }

        /// <summary>
        /// NMEA recorded during the measurement
        /// </summary>
        public string ResultFileName { get; private set; }

        private AlertDialog dialog;
        private StreamWriter writer;
        private TextView textCount, textLatitude, textLongitude, textAltitude;
        private int count;
        /// <summary>
        /// Running sums over the accepted fixes; ResultLocation divides each sum by count.
        /// </summary>
        private double sumLatitude, sumLongitude, sumAltitude;
        /// <summary>
        /// Holds fields[1] of the last accepted sentence, or null when that sentence had no second
        /// field.
        /// </summary>
        private string lastFixTime;

        public void Show(Context context)
        {
            Directory.CreateDirectory(NmeaTempDir);
            // The millisecond part of the name keeps measurements started within the same second
            // in separate files.
            ResultFileName = Path.Combine(NmeaTempDir, $"{DateTime.Now:yyyyMMdd_HHmmss_fff}.nmea");
            // Overwrites any file of that name; the writer stays open until Stop.
            writer = new StreamWriter(ResultFileName, false, Encoding.ASCII);

            var view = LayoutInflater.From(context).Inflate(Resource.Layout.dialog_measure_in_detail, null);
            textCount = view.FindViewById<TextView>(Resource.Id.textMeasureCount);
            textLatitude = view.FindViewById<TextView>(Resource.Id.textMeasureLatitude);
            textLongitude = view.FindViewById<TextView>(Resource.Id.textMeasureLongitude);
            textAltitude = view.FindViewById<TextView>(Resource.Id.textMeasureAltitude);
            textCount.Text = "0";

            dialog = Tools.CreateDialog(context, false)
                .SetTitle(Resource.String.PageMeasure_Title)
                .SetView(view)
                .SetPositiveButton(Android.Resource.String.Ok, (s, e) =>
                {
                    Stop();
                    OkClosed?.Invoke(this, EventArgs.Empty);
                })
                .SetNegativeButton(Android.Resource.String.Cancel, (s, e) =>
                {
                    Stop();
                })
                .Create();
            dialog.Show();
            // GetButton works only after Show has built the dialog. OK stays disabled until the
            // first fix arrives, so ResultLocation is set whenever OkClosed fires.
            dialog.GetButton((int)DialogButtonType.Positive).Enabled = false;

            // Subscribing last means no sentence is handled before the writer and text views
            // exist.
            MainActivity.Instance.QzNeoLocation.NmeaReceived += Nmea_Received;
        }

        private void Stop()
        {
            // Unsubscribe first, then null the writer, so a call that still arrives returns at the
            // writer check.
            MainActivity.Instance.QzNeoLocation.NmeaReceived -= Nmea_Received;
            writer?.Dispose();
            writer = null;
        }

        private void Nmea_Received(object sender, string nmea)
        {
            try
            {
                if (writer == null)
                    return;

                // Every sentence is recorded, with or without a fix, ended by CR LF as NMEA lines
                // are.
                writer.Write(nmea + "\r\n");

                // GGA or GNS with a fix; both of one epoch carry the same time, so one fix is taken per epoch
                var values = new QzNmeaMessage(Encoding.ASCII.GetBytes(nmea)).Values;
                // A missing or zero quality means no fix; a fix lacking any coordinate is skipped
                // as well, though it is already in the file.
                if ((values.Quality ?? 0) <= 0 || values.Latitude == null || values.Longitude == null || values.Altitude == null)
                    return;

                var fields = nmea.Split(',');
                if (fields.Length > 1 && fields[1] == lastFixTime)
                    return;
                lastFixTime = fields.Length > 1 ? fields[1] : null;

                // Example: fixes at latitude 35.0 and 35.2 give a sum of 70.2 and count 2, so the
                // average is 35.1 and Quality is -2.
                count++;
                sumLatitude += values.Latitude.Value;
                sumLongitude += values.Longitude.Value;
                sumAltitude += values.Altitude.Value;

                ResultLocation = new LocationListManager.ItemInfoDetail()
                {
                    Latitude = sumLatitude / count,
                    Longitude = sumLongitude / count,
                    Altitude = sumAltitude / count,
                    Quality = -count,
                };

                textCount.Text = count.ToString();
                // Degrees are shown with eight decimals and altitude with three.
                textLatitude.Text = ResultLocation.Latitude.ToString("F8");
                textLongitude.Text = ResultLocation.Longitude.ToString("F8");
                textAltitude.Text = ResultLocation.Altitude.ToString("F3");
                dialog.GetButton((int)DialogButtonType.Positive).Enabled = true;
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        /// <summary>
        /// Deletes the NMEA recorded by the measurements
        /// </summary>
        public static void DeleteTempFiles()
        {
            // With no folder there is nothing to delete, and Directory.GetFiles would throw.
            if (!Directory.Exists(NmeaTempDir))
                return;

            foreach (var fileName in Directory.GetFiles(NmeaTempDir))
                File.Delete(fileName);
        }
    }
}
