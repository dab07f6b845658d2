using System;

namespace Elravex.Utils.Security
{
    /// <summary>
    /// Class ProtectHelper, used for encrypt
    /// </summary>
    public class ProtectHelper
    {
        public static void StorePin(string input)
        {
            // Writes the input unchanged into AppSetting.Instance.Password, and GetPin reads the
            // same property back.
            AppSetting.Instance.Password = input;
        }

        /// <summary>
        /// Gets the pin.
        /// </summary>
        /// <returns>System.String.</returns>
        public static string GetPin()
        {
            return AppSetting.Instance.Password;
        }

        /// <summary>
        /// Determines whether [is pin correct] [the specified input].
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns><c>true</c> if [is pin correct] [the specified input]; otherwise, <c>false</c>.</returns>
        public static bool IsPinCorrect(string input)
        {
            var pin = GetPin();
            // string.Equals compares ordinally and case-sensitively. A null input returns false.
            return pin.Equals(input);
        }
    }
}
