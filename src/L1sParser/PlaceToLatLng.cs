/*
 * Looks up a place name in the places.csv resource embedded in the assembly and returns its
 * coordinates. The resource is re-read on every call.
 */
using Android.Gms.Maps.Model;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace QzDroid.L1sParser
{
    public static class PlaceToLatLng
    {
        private const string ResourceName = "QzDroid.L1sParser.Configs.places.csv";

        public static LatLng? Find(string PlaceName)
        {
            using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)!;
            using StreamReader sr = new(s, Encoding.UTF8);

            string? line;
            char[] sp = new[] { ',' };
            while((line = sr.ReadLine()) != null)
            {
                // Each line has the form latitude,longitude,name. The split limit of 3 keeps
                // commas inside the name, so "35.5,139.7,A, B" gives the name "A, B".
                string[] cols = line.Split(sp, 3);
                if(cols.Length != 3) continue;
                if (PlaceName != cols[2]) continue;

                // The invariant culture makes '.' the decimal separator on any device locale. The
                // first line whose name matches exactly decides the result, and unparsable
                // coordinates return null without trying later lines.
                if(!double.TryParse(cols[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)) return null;
                if(!double.TryParse(cols[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon)) return null;

                return new LatLng(lat, lon);
            }

            return null;
        }
    }
}
