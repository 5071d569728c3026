/*
 * Adds typed reading of a configuration row's text Value through Convert.ChangeType with the
 * invariant culture.
 */
using System.Globalization;
using Mirero.SaasCore.ProcessConfs;

namespace Mirero.Framework.InnerData
{
    public class MgConfigureDo : WeltenexConfigureEntity
    {
        /// <summary>
        /// Parses Value as T; false when it does not parse.
        /// </summary>
        public bool TryToValue<T>(out T value)
        {
            try
            {
                // The invariant culture keeps "1.5" parsing as one and a half whatever the
                // server's locale.
                value = (T)Convert.ChangeType(Value, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                // Only format, cast and overflow failures are caught; for T = int, "abc" and
                // "99999999999" both end here with value 0, while other exceptions reach the
                // caller.
                value = default;
                return false;
            }
        }
    }
}
