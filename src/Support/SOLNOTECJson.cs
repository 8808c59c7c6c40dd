/*
 * Reads JSON values leniently: a missing or mismatched value gives the fallback, or throws when
 * raise is set.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECJson
    {
        public static string text(JToken token, string otherwise, bool raise)
        {
            // The conversion uses the invariant culture, so 1.5 gives "1.5" and true gives "True".
            // A null token, a JSON null, an object or an array gives the fallback, or throws when
            // raise is set.
            if (token is JValue value && value.Value != null) return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            if (raise) throw new FormatException("text expected: " + token);

            return otherwise;
        }

        public static double? number(JToken token, bool raise)
        {
            // A string that parses counts as a number too: "12.5" gives 12.5. A boolean becomes
            // "True", which does not parse, so it gives null.
            if (token is JValue value && value.Value != null
                && double.TryParse(Convert.ToString(value.Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            if (raise) throw new FormatException("number expected: " + token);

            return null;
        }
    }
}
